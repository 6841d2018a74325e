// Stand-in for the game engine's host: network channels of the server and of each client; every packet is serialized with protobuf-net and delivered to the other side on the host's next step.
namespace GameHost
{
	/// <summary>A channel's message types (in registration order) and handlers, on one side.</summary>
	public abstract class HostChannel
	{
		protected readonly HostApi api;
		public string Name { get; }
		public List<Type> MessageTypes { get; } = new();
		internal readonly Dictionary<Type, Delegate> Handlers = new();
		protected HostChannel(HostApi api, string name) { this.api = api; Name = name; }

		/// <summary>Serializes a message of a registered type, as the game does before sending.</summary>
		internal byte[] Pack<T>(T message)
		{
			if (!MessageTypes.Contains(typeof(T))) throw new InvalidOperationException($"Channel {Name}: message type {typeof(T).Name} is not registered");
			using var ms = new MemoryStream();
			ProtoBuf.Serializer.Serialize(ms, message);
			return ms.ToArray();
		}

		/// <summary>Deserializes an arriving packet and calls this side's handler for its type.</summary>
		internal void Deliver(Type type, byte[] data, Action<Delegate, object> call)
		{
			if (!Handlers.TryGetValue(type, out var handler)) { api.Logger.Warning("Channel {0}: no handler for {1}", Name, type.Name); return; }
			object msg;
			using (var ms = new MemoryStream(data)) msg = ProtoBuf.Serializer.NonGeneric.Deserialize(type, ms);
			api.Guard($"Channel {Name} handler for {type.Name}", () => call(handler, msg));
		}
	}

	public class ServerChannel : HostChannel, IServerNetworkChannel, INetworkChannel
	{
		INetworkChannel INetworkChannel.RegisterMessageType<T>() { MessageTypes.Add(typeof(T)); return this; }
		internal ServerChannel(ServerApi api, string name) : base(api, name) { }

		public IServerNetworkChannel RegisterMessageType<T>() { MessageTypes.Add(typeof(T)); return this; }
		public IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler) { Handlers[typeof(T)] = handler; return this; }

		/// <summary>Sends to the named players' clients (all online players when none are named).</summary>
		public void SendPacket<T>(T message, params IServerPlayer[] players)
		{
			byte[] data = Pack(message);
			var to = players == null || players.Length == 0 ? api.Host.Players.ToArray() : players.OfType<HostPlayer>().ToArray();
			foreach (var p in to)
				api.Host.Post(() => p.Client?.Network.Receive(Name, typeof(T), data));
		}

		internal void Receive(HostPlayer from, Type type, byte[] data) => Deliver(type, data, (h, m) => h.DynamicInvoke(from, m));
	}

	public class ServerNetwork : IServerNetworkAPI, INetworkAPI
	{
		readonly ServerApi api;
		public Dictionary<string, ServerChannel> Channels { get; } = new();
		internal ServerNetwork(ServerApi api) { this.api = api; }

		public IServerNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : null;
		public IServerNetworkChannel RegisterChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : Channels[channelName] = new ServerChannel(api, channelName);
		INetworkChannel INetworkAPI.RegisterChannel(string channelName) => (INetworkChannel)RegisterChannel(channelName);

		internal void Receive(HostPlayer from, string channel, Type type, byte[] data)
		{
			if (Channels.TryGetValue(channel, out var c)) c.Receive(from, type, data);
			else api.Logger.Warning("Packet for unknown channel {0}", channel);
		}
	}

	public class ClientChannel : HostChannel, IClientNetworkChannel, INetworkChannel
	{
		INetworkChannel INetworkChannel.RegisterMessageType<T>() { MessageTypes.Add(typeof(T)); return this; }
		readonly ClientApi capi;
		internal ClientChannel(ClientApi api, string name) : base(api, name) { capi = api; }

		public IClientNetworkChannel RegisterMessageType<T>() { MessageTypes.Add(typeof(T)); return this; }
		public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler) { Handlers[typeof(T)] = handler; return this; }

		public void SendPacket<T>(T message)
		{
			byte[] data = Pack(message);
			var from = capi.Player;
			api.Host.Post(() => api.Host.Server.Network.Receive(from, Name, typeof(T), data));
		}

		internal void Receive(Type type, byte[] data) => Deliver(type, data, (h, m) => h.DynamicInvoke(m));
	}

	public class ClientNetwork : IClientNetworkAPI, INetworkAPI
	{
		readonly ClientApi api;
		public Dictionary<string, ClientChannel> Channels { get; } = new();
		internal ClientNetwork(ClientApi api) { this.api = api; }

		public IClientNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : null;
		public IClientNetworkChannel RegisterChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : Channels[channelName] = new ClientChannel(api, channelName);
		INetworkChannel INetworkAPI.RegisterChannel(string channelName) => (INetworkChannel)RegisterChannel(channelName);

		internal void Receive(string channel, Type type, byte[] data)
		{
			if (Channels.TryGetValue(channel, out var c)) c.Receive(type, data);
			else api.Logger.Warning("Packet for unknown channel {0}", channel);
		}

		/// <summary>Sends raw bytes to the server copy of the entity; its behaviours get OnReceivedClientPacket on the next step.</summary>
		public void SendEntityPacket(long entityid, int packetId, byte[] data)
		{
			var from = api.Player;
			api.Host.Post(() => api.Host.Server.World.ReceiveEntityPacket(from, entityid, packetId, data));
		}

		public void SendEntityPacketWithOffset(long entityid, int packetIdOffset, object packetClient)
		{
			byte[] data = packetClient as byte[];
			if (data == null) { using var ms = new MemoryStream(); ProtoBuf.Serializer.NonGeneric.Serialize(ms, packetClient); data = ms.ToArray(); }
			// The packet's own id (move, click, swap) is added to the offset, as the game does.
			SendEntityPacket(entityid, packetIdOffset + ((packetClient as Packet_Client)?.Id ?? 0), data);
		}
	}
}
