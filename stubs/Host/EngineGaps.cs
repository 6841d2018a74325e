// Stand-in for the game engine's API: members the host needs on engine types whose files belong to the engine stand-in (Common.cs, Datastructures.cs); where the engine's file declares the same member, this part gives way.
namespace Vintagestory.API.Common
{
	/// <summary>Whether a chat command succeeded.</summary>
	public enum EnumCommandStatus
	{
		Success, Error
	}

	public partial class TextCommandResult
	{
		/// <summary>Success or Error; set by <see cref="Success"/> and <see cref="Error"/>.</summary>
		public EnumCommandStatus Status { get; set; }
		/// <summary>The reply the host sends back to the caller.</summary>
		public string StatusMessage { get; set; }
	}

	public partial class Block
	{
		/// <summary>The JSON "entityClass": the block entity class the host creates where this block is placed.</summary>
		internal string HostEntityClass { get; set; }
		/// <summary>The JSON "behaviors" of a block, as block behaviours.</summary>
		internal List<BlockBehavior> HostBehaviors { get; } = new();
	}
}

namespace Vintagestory.API.Datastructures
{
	public partial class JsonObject
	{
		/// <summary>Wraps the parsed JSON of an asset (null or missing gives a JsonObject that does not exist).</summary>
		public JsonObject(Newtonsoft.Json.Linq.JToken token) { Token = token; Exists = token != null && token.Type != Newtonsoft.Json.Linq.JTokenType.Null; }
		public Newtonsoft.Json.Linq.JToken Token { get; set; }
	}

	public partial class TreeAttribute
	{
		/// <summary>A deep copy, as the engine's sync sends it to a client (body owed by the engine stand-in's tree).</summary>
		public ITreeAttribute Clone() => throw new NotImplementedException("TreeAttribute.Clone belongs to the engine stand-in's tree");
	}
}
