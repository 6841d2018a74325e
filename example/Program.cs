// The start: the mod in the stand-in host as server and clients; each stdin line is typed into chat by the first player, and everything the players are told is printed.
using System.Reflection;
using GameHost;

string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
if (!Directory.Exists(Path.Combine(root, "assets"))) root = Directory.GetCurrentDirectory();
if (args.Length == 0) { Console.Error.WriteLine("usage: dotnet run --project example -- Admin [Player ...] < commands.txt"); return 1; }

// The mod is loaded from its built file, as the game loads it.
var mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "elbevan.dll"));
using var host = new GameHost.GameHost(root, mod);
host.OnTold = (p, line) => Console.WriteLine($"[{p.PlayerName}] {line}");
host.Start();
var players = args.Select((name, i) => host.Join(name, admin: i == 0)).ToList();
host.Run(1000);

string input;
while ((input = Console.ReadLine()) != null)
{
	Console.WriteLine($"> {players[0].PlayerName}: {input}");
	host.Chat(players[0], input);
	host.Run(1000);
}
foreach (var line in host.LogLines.Where(l => l.Contains(" Error] "))) Console.Error.WriteLine(line.Split('\n')[0]);
return 0;
