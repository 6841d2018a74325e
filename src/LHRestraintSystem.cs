/*
 * Blocks helpless players on the server. Anyone bound, shackled, in stocks or knocked out cannot
 * place or break blocks, use their hands or interact with entities, and anyone restrained cannot
 * use the kill command. Helplessness is checked against the bind, shackle, stocks and knock-out
 * systems on every event, so nothing is cached here. LHHandRules judges hand use, and GuardKill
 * attaches the kill precondition, retrying on later server events until the command exists.
 */
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ElbeVan
{
    /// <summary>
    /// Серверные запреты для связанного, закованного, стоящего в колодках или оглушённого:
    /// ломать и ставить блоки, пользоваться руками, взаимодействовать с сущностями и вызывать /kill.
    /// </summary>
    public class LHRestraintSystem : ModSystem
    {
        private ICoreServerAPI sapi;
        private bool killGuarded;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        /// <summary>
        /// Returns false for null; otherwise true when the entity is bound, shackled or in stocks,
        /// as those systems report.
        /// </summary>
        public static bool IsRestrained(Entity e)
            => e != null && (LHBindSystem.IsBound(e) || LHShackleSystem.IsShackled(e) || BlockStocks.IsStocked(e));

        /// <summary>Скован любым способом или без сознания.</summary>
        public static bool IsHelpless(Entity e)
            => IsRestrained(e) || LHCore.LHKeys.IsKnockedOut(e);

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Беспомощный не ломает и не ставит блоки.
            api.Event.CanPlaceOrBreakBlock += delegate (IServerPlayer byPlayer, BlockSelection _, out string claimant)
            {
                claimant = null;
                var e = byPlayer?.Entity;
                if (!IsHelpless(e)) return true;
                // A player who is both restrained and knocked out gets the restrained message.
                claimant = IsRestrained(e) ? "custommessage-lhrestrained" : "custommessage-lhknockedout";
                return false;
            };

            // Использование предмета в руке и блока проверяется правилами рук;
            // отмена и остановка использования не трогаются.
            api.Event.HandInteract += delegate (IServerPlayer player, EnumHandInteractNw kind,
                                                float secondsPassed, ref EnumHandling handling)
            {
                var e = player?.Entity;
                if (e == null) return;
                bool denied;
                // Only the start and step of held-item use and of block use are checked. Every
                // other kind returns with handling untouched.
                switch (kind)
                {
                    case EnumHandInteractNw.StartHeldItemUse:
                    case EnumHandInteractNw.StepHeldItemUse:
                        // The active hotbar stack may be null for an empty hand and is passed on
                        // as it is.
                        denied = !LHHandRules.HeldUseAllowed(e, player.InventoryManager?.ActiveHotbarSlot?.Itemstack);
                        break;
                    case EnumHandInteractNw.StartBlockUse:
                    case EnumHandInteractNw.StepBlockUse:
                        denied = !LHHandRules.BlockUseAllowed(e);
                        break;
                    default:
                        return;
                }
                if (!denied) return;
                handling = EnumHandling.PreventDefault;
                // Only the start of a use gives the message, so repeated step calls stay silent.
                if (kind == EnumHandInteractNw.StartHeldItemUse || kind == EnumHandInteractNw.StartBlockUse)
                    LHHandRules.Say(player); // поворчал и отпустил
            };
            // Беспомощный не взаимодействует с сущностями и не бьёт их.
            api.Event.OnPlayerInteractEntity += delegate (Entity entity, IPlayer byPlayer, ItemSlot slot,
                                                          Vec3d hitPosition, int mode, ref EnumHandling handling)
            {
                if (!IsHelpless(byPlayer?.Entity)) return;
                // Every helpless player is blocked, but only a restrained server player in mode 0
                // gets a notice. Knocked-out players are blocked silently.
                handling = EnumHandling.PreventSubsequent;
                if (mode == 0 && byPlayer is IServerPlayer sp && IsRestrained(byPlayer.Entity))
                    LHNotice.Send(sp, "lhrestrained", "lhinsignia:restrained-no-attack");
            };
            // Called now and on two later events; killGuarded stops the precondition from being
            // attached more than once.
            GuardKill();
            // Команда может появиться позже — пробуем ещё раз на следующих фазах.
            api.Event.SaveGameLoaded += GuardKill;
            api.Event.ServerRunPhase(EnumServerRunPhase.GameReady, GuardKill);
        }

        private void GuardKill()
        {
            if (killGuarded) return;
            var cc = sapi.ChatCommands.Get("kill");
            // Leaves killGuarded false so that a later call tries again.
            if (cc == null) { sapi.Logger.Warning("[elbevan] команда /kill не найдена — запрет для пленника не повешен (пока)"); return; }
            // Предусловие отсекает команду до её выполнения.
            cc.WithPreCondition(delegate (TextCommandCallingArgs args) {
                // Prefers the calling player's entity, then the caller's own entity. With neither,
                // IsRestrained gets null and the command passes.
                var e = args.Caller?.Player?.Entity ?? args.Caller?.Entity;
                // Only restrained callers are refused, so a caller who is knocked out but not
                // restrained can still use the command. The error is in the caller's language, or
                // in the current locale when the caller has none.
                return IsRestrained(e)
                    ? TextCommandResult.Error(Lang.GetL((args.Caller?.Player as IServerPlayer)?.LanguageCode ?? Lang.CurrentLocale, "lhinsignia:restrained-no-kill"))
                    : TextCommandResult.Success();
            });
            killGuarded = true; // только после удачного WithPreCondition: сбой → повтор на SaveGameLoaded/GameReady
        }
    }
}
