// Runs the plug-in as the game would: `dotnet run --project example` plays solo,
// `dotnet run --project example -- online` a room of two clients, the first the master.
using Shepot.Example;
using System;
using System.Linq;

bool online = args.Contains("online");
using var game = new Game(online ? 2 : 1, online)
{
    Report = sight => Console.WriteLine($"{sight.At,7:F2} s  client {sight.Client}: {sight.Text}"),
};
void Say(string text) => Console.WriteLine($"{game.Now,7:F2} s  {text}");

Say(online ? "a room with two players; client 1 is the master" : "a level with one player");
if (online)
{
    // The host's first visit, the start of its next one, then the host's client stops running.
    game.RunUntil("hidden", 1);
    game.RunUntil("shown", 1);
    game.Run(2);
    Say("client 1 freezes");
    game.Clients[0].Frozen = true;
    game.Run(5);
}
else
    game.Run(125);
Say("the level is left");
game.LeaveLevel();
game.Run(1);
game.DestroyPlugins();
