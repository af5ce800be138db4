using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace Shepot;

internal sealed class Pursuit
{
    private readonly System.Random random = new();

    // Reused so routing does not allocate on every update.
    private readonly NavMeshPath path = new();
    private NavMeshQueryFilter filter;
    private Vector3[] corners = Array.Empty<Vector3>();
    private int nextCorner;
    private float nextRoute;
    private float withoutRoute;
    private PlayerAvatar target;
    private PlayerAvatar previous;

    // The floor point under the chosen player where the current route ends.
    private Vector3 floorGoal;

    internal Vector3 Position { get; private set; }
    internal float Facing { get; private set; }
    internal int TargetId { get; private set; }

    // True when the target is within scare range and in clear sight.
    internal bool CanScare { get; private set; }

    /// <summary>
    /// If the field is not found, Disabled is null and Alive is false for every player.
    /// </summary>
    private static readonly FieldInfo Disabled = typeof(PlayerAvatar).GetField("isDisabled",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static bool Alive(PlayerAvatar p)
        => p && p.isActiveAndEnabled && Disabled?.GetValue(p) is bool d && !d;

    // Picks a living player, preferring someone other than the last target, and
    // a starting point on the NavMesh behind them.
    internal bool Begin(float now)
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        if (players == null || players.Count == 0) return false;
        // The random starting index keeps the first list entry from always being preferred.
        int start = random.Next(players.Count);
        for (int pass = 0; pass < 2; pass++)
        {
            for (int offset = 0; offset < players.Count; offset++)
            {
                PlayerAvatar candidate = players[(start + offset) % players.Count];
                // Pass 0 takes only players other than the previous target, and pass 1 only the
                // previous one, so the last target is picked again only when nobody else
                // qualifies.
                if (!Alive(candidate) || (candidate == previous) != (pass == 1)) continue;
                if (!FindStart(candidate)) continue;
                (target, previous) = (candidate, candidate);
                PhotonView view = candidate.GetComponent<PhotonView>();
                TargetId = view ? view.ViewID : 0;
                Vector3 direction = candidate.transform.position - Position;
                Facing = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
                CanScare = false;
                withoutRoute = 0f;
                nextRoute = now + 0.28f;
                return true;
            }
        }
        return false;
    }

    // Looks for a reachable point behind and away from the chosen player.
    private bool FindStart(PlayerAvatar player)
    {
        Vector3 anchor = player.transform.position;
        for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
        {
            filter = new NavMeshQueryFilter { agentTypeID = NavMesh.GetSettingsByIndex(i).agentTypeID, areaMask = NavMesh.AllAreas };
            if (!NavMesh.SamplePosition(anchor, out NavMeshHit floor, 3.2f, filter)) continue;
            var away = -player.transform.forward;
            away.y = 0f;
            // A player facing straight up or down has no horizontal facing, so a fixed direction
            // is used.
            if (away.sqrMagnitude < 0.01f) away = Vector3.back;
            away.Normalize();
            float spin = (float)random.NextDouble() * 65f - 32.5f;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Attempts 0 to 12 try 9 to 12 m away, and the last seven fall back to 6 m.
                float distance = attempt < 13 ? 9f + 3f * (float)random.NextDouble() : 6f;
                // Stepping 137.5 degrees per attempt spreads the tries around the circle instead
                // of clustering them, and the random spin of ±32.5 degrees varies the pattern
                // between visits.
                var direction = Quaternion.Euler(0f, spin + attempt * 137.5f, 0f) * away;
                if (!NavMesh.SamplePosition(floor.position + direction * distance, out NavMeshHit chosen, 3.5f, filter)) continue;
                // Rejects starts closer than about 4.9 m (24 = 4.9²) to the player.
                if ((chosen.position - anchor).sqrMagnitude < 24f) continue;
                if (Mathf.Abs(chosen.position.y - floor.position.y) > 3.1f) continue;
                // The start is kept only if a complete route to the player's floor point exists,
                // and that route becomes the first one followed.
                if (!BuildRoute(chosen.position, floor.position)) continue;
                Position = chosen.position;
                return true;
            }
        }
        return false;
    }

    private bool BuildRoute(Vector3 from, Vector3 to)
    {
        if (!NavMesh.CalculatePath(from, to, filter, path) || path.status != NavMeshPathStatus.PathComplete) return false;
        Vector3[] route = path.corners;
        if (route.Length == 0) return false;
        floorGoal = to;
        corners = route;
        nextCorner = 0;
        return true;
    }

    internal bool Tick(float now, float dt)
    {
        if (!Alive(target)) return false;

        Vector3 goal = target.transform.position;
        if (now >= nextRoute)
        {
            nextRoute = now + 0.38f; // re-plan the route a few times a second
            if (NavMesh.SamplePosition(goal, out NavMeshHit floor, 2.9f, filter) && BuildRoute(Position, floor.position))
                withoutRoute = 0f;
            else
            {
                // This holds the time of the first failed re-plan, and 0 means the route is
                // current.
                if (withoutRoute == 0f) withoutRoute = now;
                if (now - withoutRoute > 5.5f) return false; // no route for too long
            }
        }

        Vector3 toPlayer = goal - Position;

        // Walk along the route: slower while far away, faster once close.
        float travel = Visit.ChaseSpeed(toPlayer.magnitude) * Mathf.Min(dt, 0.15f);
        Vector3 before = Position;
        // Leftover distance carries past reached corners, so one tick can cover several corners.
        while (travel > 0.0001f && nextCorner < corners.Length)
        {
            var step = corners[nextCorner] - Position;
            float length = step.magnitude;
            if (length <= travel) { Position = corners[nextCorner++]; travel -= length; }
            else { Position += step * (travel / length); break; }
        }
        // Close to the player face the player; otherwise face the direction of travel.
        Vector3 heading = toPlayer.sqrMagnitude < 8f ? toPlayer : Position - before;
        // Only horizontal motion counts, which avoids turning toward a zero or purely vertical
        // vector.
        if (heading.x * heading.x + heading.z * heading.z > 1e-5f)
            Facing = Mathf.MoveTowardsAngle(Facing, Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg, 360f * dt);

        Vector3 toFloor = floorGoal - Position;
        CanScare = withoutRoute == 0f
            && Mathf.Abs(goal.y - floorGoal.y) < 2.2f
            && Visit.WithinScare(toPlayer.x, toFloor.y, toPlayer.z)
            && ClearSight(target, floorGoal);
        return true;
    }

    // A player can be within range but on another floor or behind an obstacle,
    // so a line from eye height to the player's waist must be clear.
    private bool ClearSight(PlayerAvatar player, Vector3 floor)
    {
        Vector3 from = Position + Vector3.up * 1.52f;
        Vector3 to = new(player.transform.position.x, floor.y + 1.1f, player.transform.position.z);
        if (!Physics.Linecast(from, to, out RaycastHit hit, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            return true;
        // A hit on the player's own colliders still counts as clear sight.
        return hit.transform == player.transform || hit.transform.IsChildOf(player.transform);
    }

    internal void Reset()
    {
        target = null;
        // Clearing previous drops the preference on the next Begin.
        previous = null;
        corners = Array.Empty<Vector3>();
        CanScare = false;
    }
}

// Timing, range and speed rules for the pursuing presence.
internal static class Visit
{
    internal const float ScareSeconds = 1.72f;
    internal const float ScareRadius = 1.65f;
    internal static bool WithinScare(float dx, float dy, float dz)
        => dy > -1.6f && dy < 1.6f && dx * dx + dz * dz <= ScareRadius * ScareRadius;

    // Faster once close to the player, slower while far away.
    internal static float ChaseSpeed(float distance) => distance < 4.5f ? 3.8f : 1.85f;

    // Accepts a snapshot only from the master client, for the expected level, newer than
    // the last one, sent recently and not before the level was entered.
    internal static bool AcceptSnapshot(int sender, int master, int level, int expectedLevel, int sent, int now, int levelEntered, int serial, int lastSerial)
    {
        // Example: sent 1000 and now 3200 gives age 2200, which is accepted, while now 3400 is
        // rejected. Up to 250 in the future is tolerated.
        int age = now - sent;
        return sender == master
            && level == expectedLevel
            && serial > lastSerial
            && age is >= -250 and <= 2300
            && sent - levelEntered >= -100;
    }
}

internal enum VisitStage
{
    Hidden = 0,
    Hunt = 1,
    Scare = 2,
}
