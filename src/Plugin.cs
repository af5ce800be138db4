/*
 * Runs timed visits of the figure during playable levels. The host, or the player in
 * single-player, drives a Pursuit through Hidden, Hunt and Scare stages in HostTick and broadcasts
 * numbered snapshots over a networked event; other clients validate these in Receive and copy
 * stage, position and timing from them. Update resets all visit state through Leave whenever the
 * level instance, room, master client or game mode changes, then places and poses the Appearance
 * each frame. Sound decides whether the local player is the target and should see the close-up.
 */
namespace Shepot;

using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

[BepInPlugin("shepot.repo.whisper", "Shepot", "0.1.0")]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Sent as the first element of every message; messages without it are ignored on receipt.
    /// </summary>
    private const string Signature = "shepot.v1";
    private static readonly BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// Read by reflection and may be null, in which case the level number defaults to 0.
    /// </summary>
    private static readonly FieldInfo? CompletedLevels = typeof(RunManager).GetField("levelsCompleted", AllInstance);
    /// <summary>
    /// Only other clients receive snapshots; the sender never handles its own.
    /// </summary>
    private readonly RaiseEventOptions others = new() { Receivers = ReceiverGroup.Others };
    private Pursuit? ai;
    private Appearance? art;
    private NetworkedEvent? channel;
    private ConfigEntry<float>? firstDelay;
    private ConfigEntry<float>? returnDelay;
    private ConfigEntry<float>? voiceVolume;
    private ConfigEntry<bool>? faceScare;
    private Photon.Realtime.Room? room;
    private int world, level, master, enteredAt, sequence, lastSequence, encounter = 0, heardEncounter;
    private float nextVisit, nextSend, stageStart, lastHeard;
    private Vector3 position;
    private float facing;
    private VisitStage stage = VisitStage.Hidden;
    private bool multiplayer, authority, inLevel;

    private void Awake()
    {
        firstDelay = Config.Bind("Encounter", "FirstVisitSeconds", 25f,
            "Seconds after a playable level is ready.");
        returnDelay = Config.Bind("Encounter", "ReturnSeconds", 55f,
            "Minimum wait between completed visits (host setting).");
        voiceVolume = Config.Bind("Audio", "VoiceVolume", .82f, "Local voice gain, from 0 to 1.");
        faceScare = Config.Bind("Visual", "CloseUp", true, "Show a brief close-up for the pursued player.");
        try
        {
            // voice.wav is expected in the directory holding the plugin assembly; any load failure
            // disables this component, so Update and OnGUI no longer run.
            art = new(transform, Path.GetDirectoryName(Info.Location)!);
            ai = new();
            channel = new("shepot.repo.whisper/pose-v1", Receive);
            Logger.LogInfo("Shepot loaded with model and Russian voice.");
        }
        catch (Exception error)
        {
            Logger.LogError(error);
            enabled = false;
        }
    }

    private static bool Ready() =>
        RunManager.instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel();

    private void Update()
    {
        if (!Ready())
        {
            if (inLevel)
                Leave();
            return;
        }
        bool network = SemiFunc.IsMultiplayer();
        // In multiplayer a missing room or master client means no one can drive or follow a visit,
        // so everything resets.
        if (network && (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient is null))
        {
            if (inLevel)
                Leave();
            return;
        }
        var nextRoom = network ? PhotonNetwork.CurrentRoom : null;
        int nextMaster = network ? PhotonNetwork.MasterClient!.ActorNumber : 0;
        int instance = LevelGenerator.Instance!.GetInstanceID();
        // Any change of generated level, room, master client or game mode starts fresh; for
        // example, when the master changes, authority is recomputed and the first-visit timer
        // restarts.
        if (!inLevel || world != instance || room != nextRoom || master != nextMaster || network != multiplayer)
        {
            Leave();
            inLevel = true;
            world = instance;
            room = nextRoom;
            master = nextMaster;
            multiplayer = network;
            authority = !network || PhotonNetwork.IsMasterClient;
            level = CompletedLevels?.GetValue(RunManager.instance) is int value ? value : 0;
            enteredAt = network ? PhotonNetwork.ServerTimestamp : 0;
            // The first visit waits the configured delay, clamped to between 1 and 600 seconds.
            nextVisit = Time.time + Mathf.Clamp(firstDelay!.Value, 1f, 600f);
        }
        float now = Time.time;
        if (authority)
            HostTick(now);
        else if (stage != VisitStage.Hidden && Time.unscaledTime - lastHeard > 2.6f)
            SetHidden();
        if (stage is VisitStage.Hidden)
            return;
        // The authority passes snap, so its figure sits exactly at the Pursuit position, while
        // clients ease between received positions.
        art!.Place(position, facing, authority);
        art.Pose(now, stage == VisitStage.Scare, now - stageStart);
    }

    private void HostTick(float now)
    {
        if (stage is VisitStage.Hidden)
        {
            if (now < nextVisit)
                return;
            if (!ai!.Begin(now))
            {
                // When Begin refuses, the host retries in 2.5 seconds instead of waiting the full
                // delay.
                nextVisit = now + 2.5f;
                return;
            }
            encounter++;
            stage = VisitStage.Hunt;
            stageStart = now;
            position = ai.Position;
            facing = ai.Facing;
            Send(true);
        }
        else if (stage is VisitStage.Hunt)
        {
            // A hunt ends early when Tick returns false or after 100 seconds, and is then counted
            // as not completed.
            if (!ai!.Tick(now, Time.deltaTime) || now - stageStart > 100f)
            {
                Finish(now, false);
                return;
            }
            position = ai.Position;
            facing = ai.Facing;
            if (ai.CanScare)
            {
                stage = VisitStage.Scare;
                stageStart = now;
                art!.Place(position, facing, true);
                Sound(ai.TargetId);
                Send(true);
            }
        }
        else
        {
            // This branch is the Scare stage, which ends after Visit.ScareSeconds.
            if (now - stageStart >= Visit.ScareSeconds)
            {
                Finish(now, true);
                return;
            }
        }
        // Between reliable stage changes, unreliable snapshots go out every 0.16 seconds.
        if (multiplayer && now >= nextSend)
            Send(false);
    }

    private void Finish(float now, bool completed)
    {
        SetHidden();
        stageStart = now;
        // A completed scare waits the return delay clamped to between 5 and 600 seconds; an
        // abandoned hunt retries after 5.
        nextVisit = now + (completed ? Mathf.Clamp(returnDelay!.Value, 5f, 600f) : 5f);
        Send(true);
    }

    private void Send(bool reliable)
    {
        if (!multiplayer)
            return;
        nextSend = Time.time + .16f;
        // Ten elements whose order must match the indexes checked in Receive; the last one is
        // seconds since the current stage began.
        object[] message = { Signature, level, ++sequence, PhotonNetwork.ServerTimestamp,
            encounter, (int)stage, position, facing, ai!.TargetId, Mathf.Max(0f, Time.time - stageStart) };
        channel!.RaiseEvent(message, others, new SendOptions { Reliability = reliable });
    }

    private void Receive(EventData message)
    {
        // Drops anything not from the current master in the current room, and any message that is
        // not exactly ten elements with the expected types and a stage from 0 to 2.
        if (!inLevel || !this || !isActiveAndEnabled || !multiplayer || authority || room != PhotonNetwork.CurrentRoom ||
            PhotonNetwork.MasterClient is null || message.Sender != PhotonNetwork.MasterClient.ActorNumber ||
            message.CustomData is not object[] { Length: 10 } data || data[0] as string != Signature ||
            data[1] is not int packetLevel || data[2] is not int packetSequence ||
            data[3] is not int sentAt || data[4] is not int packetEncounter ||
            data[5] is not int packetStage || packetStage is < 0 or > 2 ||
            data[6] is not Vector3 packetPosition || data[7] is not float packetFacing ||
            data[8] is not int victim || data[9] is not float elapsedInput)
            return;
        int serverNow = PhotonNetwork.ServerTimestamp;
        // Visit.AcceptSnapshot decides from sender, level, timestamps and sequence numbers whether
        // the snapshot is taken; rejected ones leave all state unchanged.
        if (!Visit.AcceptSnapshot(message.Sender, master, packetLevel, level, sentAt, serverNow, enteredAt,
            packetSequence, lastSequence))
            return;
        // Non-finite or negative values would corrupt placement and timing, so such snapshots are
        // dropped.
        if (!Finite(packetPosition.x) || !Finite(packetPosition.y) || !Finite(packetPosition.z) ||
            !Finite(packetFacing) || !Finite(elapsedInput) || elapsedInput < 0f)
            return;
        lastSequence = packetSequence;
        lastHeard = Time.unscaledTime;
        if (packetStage is 0)
        {
            SetHidden();
            return;
        }
        // A new encounter, or a reveal from hidden, snaps the figure instead of easing from its
        // old spot.
        bool changed = encounter != packetEncounter || stage is VisitStage.Hidden;
        encounter = packetEncounter;
        stage = (VisitStage)packetStage;
        position = packetPosition;
        facing = packetFacing;
        // Client time and network latency advance after the server wrote this sample.
        float elapsed = elapsedInput + Mathf.Max(0, serverNow - sentAt) * .001f;
        stageStart = Time.time - elapsed;
        if (changed)
            art!.Place(position, facing, true);
        if (stage == VisitStage.Scare && heardEncounter != encounter)
        {
            // The voice plays only if the scare is heard within 0.7 seconds of its start; later
            // snapshots just mark the encounter as heard, so a delayed packet cannot start the
            // sound late. heardEncounter keeps it to one play per encounter.
            if (elapsed < 0.7f)
            {
                art!.Place(position, facing, true);
                Sound(victim);
            }
            else
                heardEncounter = encounter;
        }
    }

    private static bool Finite(float n) => !(float.IsNaN(n) || float.IsInfinity(n));

    private void Sound(int victim)
    {
        heardEncounter = encounter;
        // In single-player the local player is always the target; in multiplayer it is only when
        // the local PhotonView ID equals the received target ID, and false when there is no local
        // player.
        bool me = !multiplayer;
        var local = SemiFunc.PlayerGetLocal();
        if (multiplayer && local)
        {
            var view = local.GetComponent<PhotonView>();
            me = view && view!.ViewID == victim;
        }
        art!.Scare(voiceVolume!.Value, me && faceScare!.Value);
    }

    private void SetHidden()
    {
        stage = VisitStage.Hidden;
        art?.Hide();
    }

    private void Leave()
    {
        inLevel = false;
        room = null;
        SetHidden();
        ai?.Reset();
        lastSequence = 0;
        sequence = 0;
        encounter = 0;
        // -1 matches no encounter number, so the next encounter can sound even if it reuses a
        // number from before the reset.
        heardEncounter = -1;
        nextSend = 0;
    }

    private void OnGUI()
    {
        art?.DrawMask();
    }

    private void OnDestroy()
    {
        inLevel = false;
        // Destroys the figure and all runtime assets when the plugin object goes away.
        art?.Dispose();
    }
}
