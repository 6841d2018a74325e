/*
 * On-screen notices. The server sends a lang key with its arguments (or a finished text) to one
 * player over the "lhnotice" channel; that player's client translates the key in its own language
 * and shows the text through the engine's in-game error line, keyed by the notice code.
 */
using System;
using System.Globalization;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace LHCore.Ui
{
	/// <summary>A notice for one player: a lang key with arguments, or a finished text.</summary>
	[ProtoContract]
	public class LHNoticeMsg
	{
		[ProtoMember(1)] public string Code;
		[ProtoMember(2)] public string LangKey;
		[ProtoMember(3)] public string[] Args;
		[ProtoMember(4)] public string Text;
	}

	/// <summary>Shows short notices to a player; a null player or client does nothing.</summary>
	public static class LHNotice
	{
		/// <summary>Sender passed to the engine when the caller gives none.</summary>
		static readonly object Sender = new object();

		/// <summary>Server: the key is translated on the receiver's client, in its language.</summary>
		public static void Send(IServerPlayer player, string code, string langKey, params object[] args)
		{
			if (player == null || string.IsNullOrEmpty(langKey)) return;
			LHNoticeSystem.SendTo(player, new LHNoticeMsg
			{
				Code = code,
				LangKey = langKey,
				Args = args?.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "").ToArray(),
			});
		}

		/// <summary>Server: a text that is already in the receiver's language.</summary>
		public static void SendText(IServerPlayer player, string code, string text)
		{
			if (player == null || string.IsNullOrEmpty(text)) return;
			LHNoticeSystem.SendTo(player, new LHNoticeMsg { Code = code, Text = text });
		}

		/// <summary>Client: shows the text now; extra, when given, is the sender the engine reports.</summary>
		public static void Show(ICoreClientAPI capi, string code, string text, object extra = default)
		{
			if (capi == null || string.IsNullOrEmpty(text)) return;
			capi.TriggerIngameError(extra ?? Sender, code ?? "", text);
		}
	}

	/// <summary>Owns the "lhnotice" channel: the server end sends, the client end shows.</summary>
	public class LHNoticeSystem : ModSystem
	{
		public const string Channel = "lhnotice";
		static IServerNetworkChannel server;

		public override void Start(ICoreAPI api)
		{
			api.Network.RegisterChannel(Channel).RegisterMessageType<LHNoticeMsg>();
		}

		IServerNetworkChannel mine;

		public override void StartServerSide(ICoreServerAPI api)
		{
			server = mine = api.Network.GetChannel(Channel);
		}

		public override void StartClientSide(ICoreClientAPI api)
		{
			api.Network.GetChannel(Channel).SetMessageHandler<LHNoticeMsg>(m =>
			{
				if (m == null) return;
				string text = m.LangKey != null ? Lang.Get(m.LangKey, (m.Args ?? Array.Empty<string>()).Cast<object>().ToArray()) : m.Text;
				LHNotice.Show(api, m.Code, text);
			});
		}

		public override void Dispose()
		{
			// Only the server end that set the channel clears it; a client's dispose leaves it.
			if (mine != null && server == mine) server = null;
		}

		internal static void SendTo(IServerPlayer player, LHNoticeMsg msg) => server?.SendPacket(msg, player);
	}
}
