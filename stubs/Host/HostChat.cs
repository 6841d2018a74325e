// Stand-in for the game engine's host: chat commands (sub-commands, argument parsers, privileges, preconditions) run for a player, with the result's message sent back to the caller; the game's own /kill.
namespace GameHost
{
	/// <summary>A one-word argument.</summary>
	public class WordArgParser : ICommandArgumentParser
	{
		public string ArgName { get; }
		public WordArgParser(string argName) { ArgName = argName; }
		public bool TryParse(Queue<string> words, out object value)
		{
			value = words.Count > 0 ? words.Dequeue() : null;
			return value != null;
		}
	}

	/// <summary>The server's chat commands by name.</summary>
	public class HostChatCommands : IChatCommandApi
	{
		readonly ServerApi api;
		public Dictionary<string, HostChatCommand> Commands { get; } = new();
		public CommandArgumentParsers Parsers { get; } = new();
		internal HostChatCommands(ServerApi api)
		{
			this.api = api;
			// The game's own /kill: the caller dies.
			Create("kill").WithDescription("Kills yourself").RequiresPlayer().HandleWith(args =>
			{
				var e = args.Caller.Entity;
				if (e == null || !e.Alive) return TextCommandResult.Error("You are not alive");
				e.Die(EnumDespawnReason.Death, new DamageSource { SourceEntity = e });
				return TextCommandResult.Success();
			});
		}

		public IChatCommand Create(string name) => Commands[name.ToLowerInvariant()] = new HostChatCommand(name, null);
		public IChatCommand Get(string name) => Commands.TryGetValue(name.ToLowerInvariant(), out var c) ? c : null;

		/// <summary>Runs a typed command line ("/name sub args") for the player and returns the result (null when there is no such command).</summary>
		internal TextCommandResult Execute(HostPlayer player, string line)
		{
			var words = new Queue<string>(line.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries));
			if (words.Count == 0 || !Commands.TryGetValue(words.Dequeue().ToLowerInvariant(), out var cmd)) return null;
			var args = new TextCommandCallingArgs { Caller = new Caller { Player = player, Entity = player.Entity } };
			TextCommandResult result = null;
			if (!api.Guard("Command /" + cmd.Name, () => result = cmd.Run(player, words, args)))
				result = TextCommandResult.Error("Command failed: see the server log");
			return result;
		}
	}

	/// <summary>A command or sub-command: its privilege, argument parsers, preconditions, handler and sub-commands.</summary>
	public class HostChatCommand : IChatCommand
	{
		public string Name { get; }
		public string Description { get; private set; }
		public string Privilege { get; private set; }
		public bool PlayerRequired { get; private set; }
		public HostChatCommand Parent { get; }
		public Dictionary<string, HostChatCommand> SubCommands { get; } = new();
		readonly List<ICommandArgumentParser> parsers = new();
		readonly List<Func<TextCommandCallingArgs, TextCommandResult>> preconditions = new();
		Func<TextCommandCallingArgs, TextCommandResult> handler;

		internal HostChatCommand(string name, HostChatCommand parent) { Name = name; Parent = parent; }

		public IChatCommand BeginSubCommand(string name) => SubCommands[name.ToLowerInvariant()] = new HostChatCommand(name, this);
		public IChatCommand EndSubCommand() => Parent;
		public IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler) { this.handler = handler; return this; }
		public IChatCommand RequiresPlayer() { PlayerRequired = true; return this; }
		public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
		public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { this.parsers.AddRange(parsers); return this; }
		public IChatCommand WithDescription(string description) { Description = description; return this; }
		public IChatCommand WithPreCondition(Func<TextCommandCallingArgs, TextCommandResult> precond) { preconditions.Add(precond); return this; }

		string RequiredPrivilege => Privilege ?? Parent?.RequiredPrivilege;

		internal TextCommandResult Run(HostPlayer player, Queue<string> words, TextCommandCallingArgs args)
		{
			string priv = RequiredPrivilege;
			if (priv != null && (player == null || !player.HasPrivilege(priv))) return TextCommandResult.Error("Sorry, you don't have the privilege to use this command", "noprivilege");
			if (PlayerRequired && player == null) return TextCommandResult.Error("This command can only be run by a player", "requiresplayer");
			foreach (var pre in preconditions)
			{
				var r = pre(args);
				if (r != null && r.Status != EnumCommandStatus.Success) return r;
			}
			if (words.Count > 0 && SubCommands.TryGetValue(words.Peek().ToLowerInvariant(), out var sub)) { words.Dequeue(); return sub.Run(player, words, args); }
			if (handler == null)
				return TextCommandResult.Error(SubCommands.Count > 0 ? "Choose a subcommand: " + string.Join(", ", SubCommands.Values.Select(s => s.Name)) : "This command does nothing", "nosubcommand");
			for (int i = 0; i < parsers.Count; i++)
			{
				// The engine's Parsers.Word gives its own parser, read here as the host's.
				var p = parsers[i] is Vintagestory.API.Common.WordArgParser w ? new WordArgParser(w.ArgName) : parsers[i] as WordArgParser;
				if (p == null) return TextCommandResult.Error("Unsupported argument parser " + parsers[i]?.GetType().Name);
				if (!p.TryParse(words, out object value)) return TextCommandResult.Error("Missing argument: " + p.ArgName, "missingarg");
				args[i] = value;
			}
			return handler(args);
		}
	}
}
