/*
 * Decides what a restrained player may still do with held items, blocks and mouse clicks, and
 * picks the message key shown when an action is refused. A player counts as a prisoner when
 * LHRestraintSystem reports them restrained; a knocked-out player is refused everything.
 * RefusalKey builds on HeldUseAllowed, which builds on IsConsumable, and MouseRefused and Say
 * reuse that result and NoActionKey.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ElbeVan
{
    public static class LHHandRules
    {
        public static bool Prisoner(Entity e)
        {
            return LHRestraintSystem.IsRestrained(e);
        }

        public static bool HeldUseAllowed(EntityAgent e, ItemStack held)
        {
            if (e == null) return true;
            // Checked before the prisoner test, so a knocked-out player who is not restrained is
            // refused too.
            if (LHCore.LHKeys.IsKnockedOut(e)) return false;
            if (!Prisoner(e)) return true;
            // A prisoner may use only a consumable, and only while not sneaking.
            return !e.Controls.Sneak && IsConsumable(held, e);
        }

        public static bool BlockUseAllowed(Entity e)
        {
            return !LHRestraintSystem.IsHelpless(e);
        }

        public static bool IsConsumable(ItemStack st, EntityAgent e)
        {
            CollectibleObject co = st?.Collectible;
            if (co == null || e?.World == null) return false;
            if (co is BlockMeal) return true;
            // A liquid container counts only when it can be drunk from, holds something, and that
            // content has nutrition per litre.
            if (co is BlockLiquidContainerBase cont) return cont.CanDrinkFrom && cont.GetContent(st) != null
                && cont.GetNutritionPropertiesPerLitre(e.World, st, e) != null;
            if (co is Item it && it.Class == "LHVerva.Vial") return true;
            return co.GetNutritionProperties(e.World, st, e) != null;
        }

        public static bool MouseRefused(Vintagestory.API.Common.IPlayer plr, bool right)
        {
            return RefusalKey(plr, right) != null;
        }

        public static string RefusalKey(Vintagestory.API.Common.IPlayer plr, bool right)
        {
            EntityPlayer e = plr?.Entity;
            if (e == null) return null;
            // Returns a non-null key, so MouseRefused reports refusal for a knocked-out player.
            if (LHCore.LHKeys.IsKnockedOut(e)) return "";
            if (!Prisoner(e)) return null;
            // Left clicks are always refused for a prisoner, and so are right clicks with anything
            // that is not an allowed consumable.
            if (!right || !HeldUseAllowed(e, plr.InventoryManager?.ActiveHotbarSlot?.Itemstack)) return NoActionKey(e);
            // Even with an allowed consumable, the prisoner must aim at neither a block nor an
            // entity.
            if (plr.CurrentBlockSelection != null || plr.CurrentEntitySelection != null)
                return "elbevan:restrained-eat-look-away";
            return null;
        }

        public static string NoActionKey(Entity e)
        {
            // The shackles message is used only when the player is shackled but neither bound nor
            // in the stocks.
            if (!LHShackleSystem.IsShackled(e) || LHBindSystem.IsBound(e) || BlockStocks.IsStocked(e))
                return "lhinsignia:bind-no-action";
            return "lhinsignia:shackles-no-action";
        }

        public static void Say(IServerPlayer sp)
        {
            EntityPlayer e = sp?.Entity;
            if (e == null || LHCore.LHKeys.IsKnockedOut(e)) return;
            LHCore.Ui.LHNotice.Send(sp, "lhbound", NoActionKey(e));
        }
    }
}
