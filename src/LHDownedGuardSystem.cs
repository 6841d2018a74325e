/*
 * Doubles the give-up hold time of the Downed mod on the client while the local player is
 * restrained. At client start it locates the mod's HUD tick method by name and patches it with a
 * transpiler that routes every read of the hold-seconds getter through HoldSeconds, which checks
 * the local player's restraint state each time it runs. If the mod is absent, the method cannot be
 * found or patching throws, the normal timing stays and a warning is logged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace ElbeVan
{
    /// <summary>
    /// «Неизбегаемость»: пленник сдаётся за вдвое дольше. Транспайлер Downed домножает
    /// GiveUpHoldSeconds, пока локальный игрок связан.
    /// </summary>
    public class LHDownedGuardSystem : ModSystem
    {
        public const string HarmonyId = "elbevan.downed";
        public const float PrisonerHoldFactor = 2f;
        const string HudType = "Downed.DownedHudController";
        const string TickMethod = "OnGiveUpTick";
        const string HoldGetter = "get_GiveUpHoldSeconds";
        /// <summary>
        /// Static because the patched code calls the static HoldSeconds, which needs the client
        /// world to find the local player.
        /// </summary>
        static ICoreClientAPI capi; // общий для всего, HoldSeconds статична по построению
        Harmony harmony;
        System.Reflection.MethodInfo patched;

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Client;
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            if (!api.ModLoader.IsModEnabled("downed"))
            {
                api.Logger.Warning("[elbevan] Downed: мод не загружен — пленник сдаётся за обычное время");
                return;
            }
            capi = api;

            var target = TickTarget();
            if (target == null)
            {
                api.Logger.Warning("[elbevan] Downed: {0}.{1} не найден — пленник сдаётся за обычное время", HudType, TickMethod);
                return;
            }
            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.Patch(target, transpiler: new HarmonyMethod(AccessTools.Method(typeof(LHDownedGuardSystem), nameof(Transpile))));
                // Recorded only after a successful patch, so Dispose never unpatches something
                // that was not applied.
                patched = target;
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[elbevan] Downed: транспайлер {0}.{1} не лёг: {2}", HudType, TickMethod, ex.Message);
            }
        }

        public static System.Reflection.MethodInfo TickTarget()
        {
            return AccessTools.Method(AccessTools.TypeByName(HudType), TickMethod);
        }

        /// <summary>
        /// `x.GiveUpHoldSeconds` → `HoldSeconds(x.GiveUpHoldSeconds)`.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var scale = AccessTools.Method(typeof(LHDownedGuardSystem), nameof(HoldSeconds));
            int hits = 0;
            foreach (var ci in instructions)
            {
                // The original getter call stays; the inserted call takes its float result off the
                // stack and pushes the scaled value, e.g. 3 seconds becomes 6 when restrained.
                yield return ci;
                if ((ci.opcode != OpCodes.Callvirt && ci.opcode != OpCodes.Call) || !(ci.operand is System.Reflection.MethodInfo mi) || mi.Name != HoldGetter)
                {
                    continue;
                }
                hits++;
                yield return new CodeInstruction(OpCodes.Call, scale);
            }
            // This runs only after Harmony has consumed the whole sequence, so a getter absent
            // from the method is reported once.
            if (hits == 0)
            {
                capi?.Logger.Warning("[elbevan] Downed: в {0}.{1} нет {2} — пленник сдаётся за обычное время", HudType, TickMethod, HoldGetter);
            }
        }

        public static float HoldSeconds(float seconds)
        {
            // Checked on every call rather than cached, so the factor applies or lifts as soon as
            // the restraint state changes.
            return LHRestraintSystem.IsRestrained(capi?.World?.Player?.Entity) ? seconds * PrisonerHoldFactor : seconds;
        }

        public override void Dispose()
        {
            if (patched != null)
            {
                harmony?.Unpatch(patched, HarmonyPatchType.Transpiler, HarmonyId);
            }
        }
    }
}
