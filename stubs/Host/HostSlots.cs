// Stand-in for the game engine's slot filling: a stack given to a player goes into a slot as the game puts it there, so the stack's collectible hears of the modified slot.
namespace Vintagestory.API.Common
{
	public partial class ItemSlot
	{
		/// <summary>Puts the stack into this empty slot and raises the slot-modified path (OnModifiedInInventorySlot on the stack's collectible).</summary>
		internal void HostPutInto(ItemStack stack)
		{
			itemstack = stack;
			OnItemSlotModified(null);
		}
	}
}
