/*
 * Drives whole visits through the Game harness and checks the logged sights with their times and
 * values. The first test follows a solo visit from appearing to hiding and returning. The others
 * check that a visit waits for a reachable player and ends when its target or route is lost, that
 * guests mirror the master's visits and drop bad snapshots, and that a new level, master or room
 * resets the visit. Destroying the plugins must destroy everything they made.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Shepot.Tests;

public class VisitJobTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_solo_visit_appears_behind_closes_in_scares_hides_and_returns(bool closeUp)
    {
        using var game = Host.Start(1, false,
            $"[Encounter]\nFirstVisitSeconds = 2\nReturnSeconds = 7\n[Audio]\nVoiceVolume = 0.5\n[Visual]\nCloseUp = {closeUp}\n");
        // The first visit appears just after FirstVisitSeconds, 6 to 12 units away, and each
        // logged distance must shrink until the voice.
        var shown = game.RunUntil("shown")!;
        Assert.InRange(shown.At, 2f, 2.05f);
        Assert.InRange(shown.Value, 6f, 12f);
        var voice = game.RunUntil("voice")!;
        var distances = game.Seen.Where(sight => sight.What is "shown" or "closing").Select(sight => sight.Value).ToArray();
        Assert.True(distances.Length > 2 && distances.Zip(distances.Skip(1)).All(pair => pair.Second < pair.First));
        // The voice sight carries VoiceVolume, and the close-up fires on the voice's own frame
        // only when enabled.
        Assert.Equal(.5f, voice.Value);
        Assert.Equal(closeUp, game.Seen.Any(sight => sight.What == "close-up" && sight.At == voice.At));
        var hidden = game.RunUntil("hidden")!;
        // The figure hides about 1.73 s after the voice and returns ReturnSeconds after hiding.
        Assert.InRange(hidden.At - voice.At, 1.72f, 1.74f);
        Assert.InRange(game.RunUntil("shown")!.At - hidden.At, 7f, 7.05f);
    }

    [Fact]
    public void A_visit_waits_for_a_start_and_ends_when_the_target_or_route_is_lost()
    {
        using var game = Host.Start(1, false, "[Encounter]\nFirstVisitSeconds = 2\n");
        var player = game.Clients[0].Avatar;
        player.transform.position = new Vector3(0, 10, 0);
        // With the player raised to 10, no visit starts within 6 s; back at the ground, one shows
        // within 2.6 s.
        Assert.Null(game.RunUntil("shown", limit: 6));
        player.transform.position = Vector3.zero;
        Assert.NotNull(game.RunUntil("shown", limit: 2.6f));

        player.isDisabled = true;
        // A disabled target ends the visit within a single 0.02 s step; with ReturnSeconds unset,
        // the next visit comes 5 s after hiding.
        var hidden = game.RunUntil("hidden", limit: .02f)!;
        player.isDisabled = false;
        Assert.InRange(game.RunUntil("shown")!.At - hidden.At, 4.99f, 5.05f);

        float lifted = game.Now;
        player.transform.position = new Vector3(0, 5, 0);
        // Raising the player 5 units ends the visit 5.5 to 6.2 s later.
        Assert.InRange(game.RunUntil("hidden")!.At - lifted, 5.5f, 6.2f);
    }

    [Fact]
    public void Guests_render_the_hosts_visits_and_ignore_bad_snapshots()
    {
        using var game = Host.Start(2, true, "[Encounter]\nFirstVisitSeconds = 2\nReturnSeconds = 5\n");
        var (host, guest) = (game.Clients[0], game.Clients[1]);
        game.NewLevel();
        var shown = game.RunUntil("shown", 1)!;
        // The guest shows the figure on the same step as the host, and at the same position.
        Assert.Contains(game.Seen, sight => sight.What == "shown" && sight.Client == 2 && sight.At == shown.At);
        Assert.Equal(host.Root!.position, guest.Root!.position);
        game.Run(1);
        // Between snapshots the guest smooths its figure toward the host's.
        Assert.True(Vector3.Distance(host.Root.position, guest.Root.position) < .6f);
        game.RunUntil("voice", 1);
        var pursued = game.Clients.OrderBy(client => Vector3.Distance(client.Avatar.transform.position, host.Root.position)).First();
        game.RunUntil("hidden", 1);
        // Both clients hear the voice, but only the client nearest the figure at that moment gets
        // the close-up.
        Assert.Equal(new[] { 1, 2 }, game.Seen.Where(sight => sight.What == "voice").Select(sight => sight.Client));
        Assert.Equal(new[] { pursued.Number }, game.Seen.Where(sight => sight.What == "close-up").Select(sight => sight.Client));

        game.RunUntil("shown", 2);
        game.Run(1);
        host.Frozen = true;
        float frozen = game.Now;
        // Once the host stops sending, the guest hides its figure on its own 2.4 to 2.65 s later.
        Assert.InRange(game.RunUntil("hidden", 2)!.At - frozen, 2.4f, 2.65f);

        // Snapshots as the host sends them: the signature, level, sequence, time, visit, stage,
        // position, facing, target and time in the stage.
        PhotonNetwork.LocalPlayer = host.Player;
        var channel = new NetworkedEvent("shepot.repo.whisper/pose-v1", _ => { });
        void Send(Player from, int level, int sequence, float x)
        {
            // Setting LocalPlayer makes the event appear to come from that player, and the step
            // after it delivers the event.
            PhotonNetwork.LocalPlayer = from;
            channel.RaiseEvent(new object[] { "shepot.v1", level, sequence, PhotonNetwork.ServerTimestamp, 9, 1, new Vector3(x, 0, 0), 0f, 0, 0f },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, new SendOptions());
            game.Step();
        }
        // The first four sends must each leave the figure hidden: a non-master sender, an old
        // sequence, level 0, and a NaN position. Only the valid last one shows it at x = 7.
        Send(new Player(3), 1, 1000, 1);
        Send(host.Player!, 1, 1, 1);
        Send(host.Player!, 0, 1000, 1);
        Send(host.Player!, 1, 1000, float.NaN);
        Assert.False(guest.Root.gameObject.activeSelf);
        Send(host.Player!, 1, 1000, 7);
        Assert.True(guest.Root.gameObject.activeSelf);
        Assert.Equal(7f, guest.Root.position.x);
    }

    [Fact]
    public void Leaving_the_level_a_new_master_or_leaving_the_room_resets_and_destroying_the_plugin_destroys_its_objects()
    {
        using var game = Host.Start(2, true, "[Encounter]\nFirstVisitSeconds = 2\n");
        game.RunUntil("shown", 1);
        game.NewLevel();
        // A new level hides the visit within one step and restarts the 2 s wait before the first
        // visit.
        var hidden = game.RunUntil("hidden", 1, .02f)!;
        Assert.InRange(game.RunUntil("shown", 1)!.At - hidden.At, 1.99f, 2.05f);

        game.Clients[0].Frozen = true;
        PhotonNetwork.MasterClient = game.Clients[1].Player;
        float handed = game.Now;
        // With the old host frozen, the new master starts its own visit 2 s after taking over.
        Assert.InRange(game.RunUntil("shown", 2)!.At - handed, 1.99f, 2.05f);
        PhotonNetwork.CurrentRoom = null;
        Assert.NotNull(game.RunUntil("hidden", 2, .02f));

        game.DestroyPlugins();
        // Destroyed Unity objects convert to false, so no item in any client's Made list may still
        // be alive.
        Assert.All(game.Clients, client => Assert.DoesNotContain(client.Made, item => item));
    }
}
