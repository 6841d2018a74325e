// Stand-in for the game engine's API, namespace Vintagestory.API.Common.Entities: members the
// companion code (src/LHArmory) calls that the generated stubs lacked. Delete any entry here that
// the engine stand-in declares itself.
namespace Vintagestory.API.Common.Entities
{
	public partial class Entity
	{
		/// <summary>Runs the entity's damage pipeline; true when damage was taken.</summary>
		public virtual bool ReceiveDamage(DamageSource damageSource, float damage) => throw new NotImplementedException();
	}
}
