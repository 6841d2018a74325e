// Stand-in for the game engine: what the engine shows of an entity when a player looks at it (its behaviours' info text).
namespace Vintagestory.API.Common.Entities
{
	public partial class Entity
	{
		/// <summary>The info text shown for the entity: each behaviour's lines in turn.</summary>
		public virtual string GetInfoText()
		{
			var sb = new StringBuilder();
			foreach (var b in HostBehaviors.ToArray()) b.GetInfoText(sb);
			return sb.ToString();
		}
	}
}
