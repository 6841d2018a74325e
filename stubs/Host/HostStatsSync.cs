// Stand-in for the game engine's entity stat sync: the server's stat modifiers (walk speed and the like) reach each client's copy of the entity, as the game syncs them with the entity's watched data.
namespace Vintagestory.API.Common.Entities
{
	public partial class EntityStats
	{
		/// <summary>A copy of every category's modifiers, for a client's copy of the entity.</summary>
		internal EntityStats HostCopy()
		{
			var copy = new EntityStats();
			foreach (var kv in stats) copy[kv.Key] = new EntityFloatStats { ValuesByKey = new Dictionary<string, object>(kv.Value.ValuesByKey) };
			return copy;
		}
	}
}
