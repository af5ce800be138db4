// The host's part, on the stand-ins in stubs/: a run with a generated level and players standing
// on its floor, one Plugin per client added as BepInEx adds it, and the engine's frames at 60 per
// second. What each client shows is read from the objects that its plug-in made.
namespace Shepot.Example;

using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// One note from a client's watch: At is Time.time when it was noted, Client the client's 1-based
/// number, What a key ("shown", "closing", "hidden", "voice", "close-up", "destroyed"), Value that
/// key's number (a distance, a volume, a height in pixels or a count) and Text a readable line.
/// </summary>
public sealed record Sight(float At, int Client, string What, float Value, string Text);

/// <summary>
/// One simulated player with its avatar and the Plugin added for it; the internal fields keep what
/// Watch saw on the previous frame, so that only changes are noted.
/// </summary>
public sealed class Client
{
    internal Client(int number, Player? player, PlayerAvatar avatar) => (Number, Player, Avatar) = (number, player, avatar);

    public int Number { get; }
    public Player? Player { get; }
    public PlayerAvatar Avatar { get; }
    public Plugin Plugin { get; internal set; } = null!;
    // Every object that adding the plug-in created.
    public Object[] Made { get; internal set; } = Array.Empty<Object>();
    // A frozen client runs no more frames.
    public bool Frozen { get; set; }
    /// <summary>
    /// The figure is looked up by name among the plug-in object's direct children; it is null once
    /// the plug-in is destroyed (its bool test fails) or when no child has that name.
    /// </summary>
    public Transform? Root => Plugin ? Plugin.transform.Find("Shepot | Шёпот") : null;
    public AudioSource? Voice => Root?.Find("Voice")?.GetComponent<AudioSource>();

    /// <summary>
    /// Last frame's state: whether the figure was active, whether the voice was playing, and
    /// whether a close-up rectangle was drawn.
    /// </summary>
    internal bool shown, playing, drawing;
    /// <summary>
    /// voiceTime is the voice's play position on the last frame, so a smaller position now means a
    /// restart; nextClosing is when the next "closing" note is due.
    /// </summary>
    internal float voiceTime, nextClosing;
}

public sealed class Game : IDisposable
{
    /// <summary>
    /// One frame of the fixed 60-per-second clock, about 0.0167 s.
    /// </summary>
    public const float Frame = 1 / 60f;
    private readonly GameObject run;
    private GameObject? level;
    /// <summary>
    /// Steps taken so far; the clock is set from this count each frame rather than summed, so it
    /// stays an exact multiple of Frame.
    /// </summary>
    private int frames;

    /// <summary>
    /// The clock, room, run and level are all set up before any plug-in is added. Players stand 40
    /// m apart on x: player 3 is at (80, 0, 0) with view ID 3001 and, online, Photon player 3.
    /// Offline every Player, and so MasterClient, is null.
    /// </summary>
    public Game(int players, bool online)
    {
        Time.time = Time.unscaledTime = 0;
        Time.deltaTime = Frame;
        PhotonNetwork.CurrentRoom = online ? new Room("Shepot example") : null;
        run = new GameObject("Run");
        run.AddComponent<RunManager>().multiplayer = online;
        NewLevel();
        for (int i = 0; i < players; i++)
        {
            var player = online ? new Player(i + 1) : null;
            var body = new GameObject($"Player {i + 1}");
            body.transform.position = new Vector3(40f * i, 0, 0);
            var view = body.AddComponent<PhotonView>();
            view.ViewID = (i + 1) * 1000 + 1;
            view.Owner = player;
            Clients.Add(new Client(i + 1, player, body.AddComponent<PlayerAvatar>()));
        }
        PhotonNetwork.MasterClient = Clients[0].Player;
        foreach (var client in Clients)
        {
            // Each plug-in is added while LocalPlayer is its own client's player.
            PhotonNetwork.LocalPlayer = client.Player;
            var manager = new GameObject("BepInEx_Manager");
            // Snapshot of all live objects. Whatever is new after AddComponent is kept in Made,
            // including the Plugin itself and everything created during its Awake.
            var before = new HashSet<Object>(Resources.FindObjectsOfTypeAll<Object>());
            client.Plugin = manager.AddComponent<Plugin>();
            client.Made = Resources.FindObjectsOfTypeAll<Object>().Where(item => !before.Contains(item)).ToArray();
        }
    }

    public List<Client> Clients { get; } = new();
    public List<Sight> Seen { get; } = new();
    public Action<Sight>? Report { get; set; }
    public float Now => Time.time;

    public void LeaveLevel()
    {
        // A null or already destroyed level is skipped, so calling this twice does no harm.
        if (level)
            Object.Destroy(level!);
        level = null;
    }

    public void NewLevel()
    {
        // A completed level is counted only when one existed, so the constructor's first call
        // leaves levelsCompleted unchanged.
        if (level)
            RunManager.instance.levelsCompleted++;
        LeaveLevel();
        level = new GameObject("Level");
        level.AddComponent<LevelGenerator>().Generated = true;
    }

    public void Run(float seconds)
    {
        // Seconds are rounded to whole frames: Run(1) takes 60 steps, and Run(0.02) rounds 1.2 to
        // 1 step; zero or negative seconds take none.
        for (int i = (int)MathF.Round(seconds / Frame); i > 0; i--)
            Step();
    }

    // Runs until a client reports what, or gives null after limit seconds.
    public Sight? RunUntil(string what, int? client = null, float limit = 300f)
    {
        for (int left = (int)(limit / Frame); left > 0; left--)
        {
            // Only notes added during this step are searched, so an older match never ends the
            // wait; the first match within the frame wins.
            int seen = Seen.Count;
            Step();
            if (Seen.Skip(seen).FirstOrDefault(sight => sight.What == what && (client is null || sight.Client == client)) is { } found)
                return found;
        }
        return null;
    }

    public void Step()
    {
        frames++;
        Time.time = Time.unscaledTime = frames * Frame;
        // The unfrozen clients are fixed once per step, and every Update runs before any OnGUI.
        var running = Clients.Where(client => !client.Frozen).ToArray();
        foreach (var client in running)
            Send(client, "Update");
        foreach (var client in running)
        {
            // drawn is cleared before each client's OnGUI, so Watch sees only that client's
            // rectangle; each client gets one Repaint event per frame.
            GUI.drawn = null;
            Event.current.type = EventType.Repaint;
            Send(client, "OnGUI");
            Watch(client);
        }
    }

    // The engine sends its messages to enabled behaviours only.
    private static void Send(Client client, string message)
    {
        PhotonNetwork.LocalPlayer = client.Player;
        if (client.Plugin && client.Plugin.isActiveAndEnabled)
            client.Plugin.gameObject.SendMessage(message);
    }

    private void Watch(Client client)
    {
        var root = client.Root;
        // Only the root's own active flag counts, not its parents'.
        bool shown = root && root!.gameObject.activeSelf;
        // Reported when it appears, then once a second.
        if (shown && (!client.shown || Now >= client.nextClosing))
        {
            // The pursued player is the one the figure faces most.
            var pursued = Clients.OrderByDescending(other =>
                Vector3.Dot(root!.forward, (other.Avatar.transform.position - root.position).normalized)).First();
            // Every client's avatar is a candidate, including this client's own.
            float distance = Vector3.Distance(root!.position, pursued.Avatar.transform.position);
            if (!client.shown)
                Note(client, "shown", distance, $"figure shown at {root.position}, {distance:F1} m from player {pursued.Number}");
            else
                Note(client, "closing", distance, $"closing in: {distance:F1} m from player {pursued.Number}");
            // Set after both notes, so the first "closing" follows "shown" by one second.
            client.nextClosing = Now + 1f;
        }
        else if (!shown && client.shown)
            Note(client, "hidden", 0, "figure hidden");
        client.shown = shown;

        var voice = client.Voice;
        bool playing = voice && voice!.isPlaying;
        // Noted when playback starts, or when the position went back without a silent frame
        // between, as in 2.50 s last frame and 0.02 s now.
        if (playing && (!client.playing || voice!.time < client.voiceTime))
            Note(client, "voice", voice!.volume, $"voice played: \"{voice.clip!.name}\" at volume {voice.volume:F2}");
        client.playing = playing;
        client.voiceTime = playing ? voice!.time : 0;

        // Noted only on the first of a run of frames that drew a rectangle.
        if (GUI.drawn is { } drawn && !client.drawing)
            Note(client, "close-up", drawn.height, $"close-up drawn: {drawn.width:F0} x {drawn.height:F0} px");
        client.drawing = GUI.drawn is not null;
    }

    public void DestroyPlugins()
    {
        foreach (var client in Clients)
        {
            // Only the Plugin component is destroyed, not its object; Made includes the Plugin, so
            // the count of gone objects is at least one.
            Object.Destroy(client.Plugin);
            int gone = client.Made.Count(item => !item);
            Note(client, "destroyed", gone, $"plug-in destroyed: {gone} of the {client.Made.Length} objects it made are gone");
        }
    }

    private void Note(Client client, string what, float value, string text)
    {
        var sight = new Sight(Now, client.Number, what, value, text);
        // Kept in Seen so that RunUntil can find it, and then passed to Report if one is set.
        Seen.Add(sight);
        Report?.Invoke(sight);
    }

    public void Dispose()
    {
        foreach (var client in Clients)
        {
            Object.Destroy(client.Plugin.gameObject);
            Object.Destroy(client.Avatar.gameObject);
        }
        LeaveLevel();
        Object.Destroy(run);
        // The Photon statics are cleared so that a later Game does not inherit this one's room or
        // players.
        PhotonNetwork.CurrentRoom = null;
        PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer = null;
    }
}
