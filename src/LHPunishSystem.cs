/*
 * Tracks per-player penalties (lost maximum satiety, lost maximum health and lost walking speed)
 * in a dictionary keyed by player UID, saves it with the world and reapplies it to the player
 * entity. Joining, respawning and a ten-second tick all call Apply. Apply first runs Decay, which
 * shrinks each amount by the calendar days elapsed or clears it once its fixed end day passes, and
 * then writes the hunger tree and the stat modifiers. Penalties grow through AddHunger and
 * AddExec; AddExec is fed by a damage hook that turns an axe strike at the headblock into a
 * penalty and cancels the damage. On the client, OpenSentence shows a three-slider dialog whose
 * result travels as a SentenceMsg to OnSentence, which checks and clamps it before locking the
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LHCore;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ElbeVan
{
    /// <summary>
    /// «Наказания»: штраф сытости и увечье.
    ///  • Штраф снижает потолок сытости; всё спадает день за днём либо держится до назначенного дня.
    ///  • Увечье — плаха с боевым топором: удар снижает потолок здоровья и скорость хода.
    /// Хранится на сервере: PlayerUID → (сытость, здоровье, ход, дата спада).
    /// </summary>
    public class LHPunishSystem : ModSystem
    {
        /// <summary>
        /// Channel name used both for registration in Start and by the client dialog's sender, so
        /// both sides resolve the same channel.
        /// </summary>
        public const string Channel = "lhpunish";

        /// <summary>
        /// Tunables read from lhpunish.json on the server; if the file is missing or unreadable
        /// these defaults are used.
        /// </summary>
        public class PunishConfig
        {
            public float SatCapFraction = 0.4f;     // потолок сытости после штрафа (доля от
                                                    // базового максимума с учётом харизмы)
            public float SatRegenPerDay = 100f;     // сытость, возвращаемая в день
            /// <summary>
            /// Upper bound on the accumulated Hp penalty, enforced in AddExec however many strikes
            /// land.
            /// </summary>
            public float HpCap = 8f;                // полосочки здоровья
            /// <summary>
            /// Health points removed from the penalty per calendar day when HpUntil is 0; at the
            /// defaults a full 8-point penalty takes 16 days to clear.
            /// </summary>
            public float HpRegenPerDay = 0.5f;
            /// <summary>
            /// Upper bound on the accumulated Walk penalty, enforced in AddExec.
            /// </summary>
            public float WalkCap = 0.5f;            // доля прибавки ходу
            /// <summary>
            /// Walk fraction removed per day; at the defaults a 0.5 penalty fades in 10 days.
            /// </summary>
            public float WalkRegenPerDay = 0.05f;
        }

        /// <summary>
        /// One player's penalty, stored through protobuf-net; the member numbers define the saved
        /// layout, so changing them makes existing saves unreadable.
        /// </summary>
        [ProtoContract]
        public class PunishRec
        {
            /// <summary>
            /// Satiety subtracted from the hunger tree's maxsaturation, in the same units.
            /// </summary>
            [ProtoMember(1)] public float Sat;
            /// <summary>
            /// Maximum health points subtracted through the health stat modifier.
            /// </summary>
            [ProtoMember(2)] public float Hp;
            /// <summary>
            /// Fraction subtracted from the walkspeed stat, e.g. 0.15 shown as 15%.
            /// </summary>
            [ProtoMember(3)] public float Walk;
            [ProtoMember(4)] public double LastDay;   // дата последнего спадания, дней
            /// <summary>
            /// Last seen player name, refreshed by Rec on every lookup; the admin list and clear
            /// commands match records by this name.
            /// </summary>
            [ProtoMember(5)] public string Name;
            /// <summary>
            /// До какого календарного дня (дни от начала мира) держится эффект; 0 — спадает по
            /// обычной норме. Пишется при приговоре с последствием и обнуляется при снятии.
            /// </summary>
            [ProtoMember(6)] public double SatUntil;
            /// <summary>
            /// End day for the Hp penalty, with the same meaning and rules as SatUntil.
            /// </summary>
            [ProtoMember(7)] public double HpUntil;
            [ProtoMember(8)] public double WalkUntil;
            /// <summary>
            /// These thresholds match the ones in Tell; a record under all three counts as empty,
            /// and Apply then drops it.
            /// </summary>
            public bool Empty => Sat < 0.5f && Hp < 0.01f && Walk < 0.001f;
        }

        /// <summary>
        /// Исполнитель выбрал срок у колодки: A — минуты заключения (у плахи — здоровье),
        /// B — ставка сытости (у плахи — проценты хода), Days — календарные дни последствия.
        /// </summary>
        [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
        public class SentenceMsg
        {
            /// <summary>
            /// X, Y, Z locate the block; A, B and Days are raw slider values that OnSentence clamps
            /// to the block's limits.
            /// </summary>
            public int X, Y, Z, A, B, Days;
        }

        /// <summary>
        /// Replaced on the server by the loaded config, so client-side code only ever sees the
        /// defaults.
        /// </summary>
        public PunishConfig Cfg = new PunishConfig();

        private ICoreServerAPI sapi;
        private ICoreClientAPI capi;
        /// <summary>
        /// Penalties keyed by PlayerUID; the whole dictionary is replaced on world load.
        /// </summary>
        private Dictionary<string, PunishRec> recs = new Dictionary<string, PunishRec>();
        /// <summary>
        /// Entity ids whose health behaviour already has the damage handler attached, so the
        /// handler is subscribed once per entity.
        /// </summary>
        private readonly HashSet<long> hooked = new HashSet<long>();
        /// <summary>
        /// Sentencing dialog currently shown on the client, closed before a new one opens.
        /// </summary>
        private GuiDialogLHSentence dlg;

        /// <summary>
        /// Save-game key that holds the serialized recs dictionary.
        /// </summary>
        private const string SaveKey = "lhinsignia-punish";
        /// <summary>
        /// Hunger-tree attribute holding the amount currently subtracted from maxsaturation, which
        /// lets Apply undo the previous penalty before applying a new one.
        /// </summary>
        private const string HungerMark = "lhpunish";
        /// <summary>
        /// Source key for the health and walk stat modifiers, kept apart from other modifiers on
        /// the same stats.
        /// </summary>
        private const string Stat = "lhpunish";

        /// <summary>
        /// Runs on both sides, so the block class and the message type are registered on client and
        /// server alike.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("LHInsignia.Punish", typeof(BlockPunish));
            api.Network.RegisterChannel(Channel).RegisterMessageType<SentenceMsg>();
        }

        /// <summary>Есть ли у игрока устав наказаний указанного типа (пояс, рюкзак или курсор).</summary>
        public static bool HasCharter(IPlayer p, string type)
        {
            // A null player or inventory manager counts as having no charter.
            IPlayerInventoryManager inv = p?.InventoryManager;
            if (inv == null) return false;
            string path = "charter-" + type;
            // Checks the hotbar, backpack and mouse-slot inventories for an item with domain
            // lhinsignia and path charter-<type>.
            foreach (var invName in new[] { "hotbar", "backpack", "mouse" })
            {
                IInventory inventory;
                // If one inventory's lookup throws, only that inventory is skipped and the search
                // continues.
                try { inventory = inv.GetOwnInventory(invName); }
                catch { continue; }
                if (inventory == null) continue;
                for (int i = 0; i < inventory.Count; i++)
                {
                    AssetLocation code = inventory[i]?.Itemstack?.Collectible?.Code;
                    if (code != null && code.Domain == "lhinsignia" && code.Path == path) return true;
                }
            }
            return false;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            try
            {
                // Loading and then storing writes the file back, so missing fields appear filled
                // in with their defaults.
                Cfg = api.LoadModConfig<PunishConfig>("lhpunish.json") ?? new PunishConfig();
                api.StoreModConfig(Cfg, "lhpunish.json");
            }
            catch (Exception e)
            {
                api.Logger.Warning("[elbevan] lhpunish.json: {0}", e.Message);
                // A broken config falls back to all defaults rather than stopping server start-up.
                Cfg = new PunishConfig();
            }

            // Replaces recs with the saved dictionary; with no saved data recs stays empty, and
            // unreadable data is logged and discarded.
            api.Event.SaveGameLoaded += () =>
            {
                try
                {
                    byte[] data = api.WorldManager.SaveGame.GetData(SaveKey);
                    if (data != null) recs = SerializerUtil.Deserialize<Dictionary<string, PunishRec>>(data) ?? new Dictionary<string, PunishRec>();
                }
                catch (Exception e) { api.Logger.Error("[elbevan] штрафы не прочитались: {0}", e.Message); recs = new Dictionary<string, PunishRec>(); }
            };
            // The whole dictionary, including empty records not yet removed, is serialized on
            // every world save.
            api.Event.GameWorldSave += () => api.WorldManager.SaveGame.StoreData(SaveKey, SerializerUtil.Serialize(recs));

            // При входе в мир и возрождении: подвязать обработчик урона и применить штрафы.
            api.Event.PlayerNowPlaying += (plr) => { Hook(plr); Apply(plr); Tell(plr, false); };
            // On respawn Hook runs again but skips an entity id that is already hooked; no status
            // message is sent.
            api.Event.PlayerRespawn += (plr) => { Hook(plr); Apply(plr); };
            // Forgetting the entity id lets the entity present at the next login be hooked again.
            api.Event.PlayerDisconnect += (plr) => { if (plr?.Entity != null) hooked.Remove(plr.Entity.EntityId); };
            // Every 10000 ms each playing player is passed through Apply, so decay and expiry take
            // effect while they stay online; an exception is logged and ends that pass early.
            api.Event.RegisterGameTickListener(LHTicks.W("Punish:312 foreach", _ =>
            {
                try
                {
                    foreach (var p in api.World.AllOnlinePlayers)
                    {
                        var sp = p as IServerPlayer;
                        if (sp != null && sp.ConnectionState == EnumClientState.Playing) Apply(sp); // спадание, если долго не писали
                    }
                }
                catch (Exception e) { api.Logger.Warning("[elbevan] штрафы: {0}", e.Message); }
            }), 10000);

            // Sentencing packets from clients arrive here and are checked in OnSentence.
            api.Network.GetChannel(Channel).SetMessageHandler<SentenceMsg>(OnSentence);

            // Passes always = true so a player without penalties still gets an answer.
            api.ChatCommands.Create("lhstatus")
                .WithDescription("Мои штрафы наказаний (истощение, увечье)")
                .RequiresPrivilege(Privilege.chat).RequiresPlayer()
                .HandleWith(args => { Tell(args.Caller.Player as IServerPlayer, true); return TextCommandResult.Success(); });
            api.ChatCommands.Create("lhpunish")
                .WithDescription("Штрафы наказаний: list — список, clear <ник> — снять")
                .RequiresPrivilege(Privilege.controlserver)
                .BeginSubCommand("list")
                    .HandleWith(_ =>
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (var kv in recs)
                        {
                            // Each record is decayed before printing so the amounts are current;
                            // only values change here, so enumerating recs stays valid.
                            Decay(kv.Value);
                            if (!kv.Value.Empty) sb.AppendLine($"{kv.Value.Name}: сытость −{kv.Value.Sat:0}, здоровье −{kv.Value.Hp:0.#}, ход −{kv.Value.Walk * 100:0}% (до дня: {kv.Value.SatUntil:0.#}/{kv.Value.HpUntil:0.#}/{kv.Value.WalkUntil:0.#}; 0 — спадает)");
                        }
                        return TextCommandResult.Success(sb.Length > 0 ? sb.ToString() : "Штрафов нет");
                    })
                .EndSubCommand()
                .BeginSubCommand("clear")
                    .WithArgs(api.ChatCommands.Parsers.Word("name"))
                    .HandleWith(args =>
                    {
                        // Matches the stored name case-insensitively and acts on the first match
                        // only.
                        string name = (string)args[0];
                        foreach (var kv in recs)
                            if (string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase))
                            {
                                // Clear removes this key from recs, so the loop must return at
                                // once; kv.Value still holds the record, which lets its name be
                                // printed.
                                Clear(kv.Key);
                                return TextCommandResult.Success("Сняты штрафы: " + kv.Value.Name);
                            }
                        return TextCommandResult.Error("Нет штрафов у " + name);
                    })
                .EndSubCommand();
        }

        // ---------------- учёт и применение

        private PunishRec Rec(IPlayer plr, bool create)
        {
            // A null player or UID yields no record, and callers then do nothing.
            if (plr == null || plr.PlayerUID == null) return null;
            if (!recs.TryGetValue(plr.PlayerUID, out PunishRec r))
            {
                if (!create) return null;
                // A new record starts with LastDay set to now, so its first Decay sees no elapsed
                // time.
                r = new PunishRec { LastDay = sapi.World.Calendar.TotalDays };
                recs[plr.PlayerUID] = r;
            }
            // The name is refreshed on every lookup, so renames show up in the admin commands.
            r.Name = plr.PlayerName;
            return r;
        }

        private void Decay(PunishRec r)
        {
            double now = sapi.World.Calendar.TotalDays;
            // Elapsed days are clamped at 0 in case the calendar moves backwards.
            float days = (float)Math.Max(0, now - r.LastDay);
            // LastDay is advanced before the early return, so the same time span is never counted
            // twice.
            r.LastDay = now;
            if (days <= 0) return;
            // With an end day set, the amount stays whole until that day and then drops to 0 at
            // once; otherwise it falls linearly, e.g. Sat 300 after 1.5 days at 100 per day
            // becomes 150.
            if (r.SatUntil > 0) { if (now >= r.SatUntil) { r.Sat = 0; r.SatUntil = 0; } }
            else r.Sat = Math.Max(0f, r.Sat - Cfg.SatRegenPerDay * days);
            if (r.HpUntil > 0) { if (now >= r.HpUntil) { r.Hp = 0; r.HpUntil = 0; } }
            else r.Hp = Math.Max(0f, r.Hp - Cfg.HpRegenPerDay * days);
            if (r.WalkUntil > 0) { if (now >= r.WalkUntil) { r.Walk = 0; r.WalkUntil = 0; } }
            else r.Walk = Math.Max(0f, r.Walk - Cfg.WalkRegenPerDay * days);
        }

        /// <summary>
        /// Hunger subtree of the watched attributes; null if the entity or the tree is absent.
        /// </summary>
        private static ITreeAttribute HungerTree(Entity e)
            => e?.WatchedAttributes?.GetTreeAttribute("hunger");

        /// <summary>Базовый максимум (с учётом харизмы), без прежнего штрафа.</summary>
        private static float BaseMaxSat(Entity e)
        {
            ITreeAttribute ht = HungerTree(e);
            // The stored maxsaturation already has the penalty taken off, so adding HungerMark
            // back restores the base, e.g. 900 + 600 = 1500; without a hunger tree 1500 is
            // assumed.
            return ht != null ? ht.GetFloat("maxsaturation", 1500f) + ht.GetFloat(HungerMark, 0f) : 1500f;
        }

        public void Apply(IServerPlayer plr)
        {
            EntityPlayer e = plr?.Entity;
            if (e == null) return;
            // Without a record all three amounts are 0, so any leftover penalty is undone below.
            PunishRec r = Rec(plr, false);
            if (r != null) Decay(r);
            float sat = r?.Sat ?? 0f, hp = r?.Hp ?? 0f, walk = r?.Walk ?? 0f;

            // сытость: типовой потолок модуля голода, уменьшенный на снятое ранее
            ITreeAttribute ht = HungerTree(e);
            if (ht != null)
            {
                float prev = ht.GetFloat(HungerMark, 0f);
                // The satiety penalty never exceeds SatCapFraction of the base, e.g. 1500 × 0.4 =
                // 600.
                sat = Math.Min(sat, BaseMaxSat(e) * Cfg.SatCapFraction);
                // The tree is rewritten only when the penalty changes by more than 0.5, so the
                // ten-second tick does not mark it dirty every time.
                if (Math.Abs(prev - sat) > 0.5f)
                {
                    // Undoes the old penalty and applies the new one, e.g. stored 1000, prev 500,
                    // sat 300 gives 1200; the result never falls below 1.
                    float maxSat = Math.Max(1f, ht.GetFloat("maxsaturation", 1500f) + prev - sat);
                    ht.SetFloat("maxsaturation", maxSat);
                    ht.SetFloat(HungerMark, sat);
                    EntityBehaviorHunger beh = e.GetBehavior<EntityBehaviorHunger>();
                    // Current saturation above the new maximum is clamped down to it.
                    if (beh != null && beh.Saturation > maxSat) beh.Saturation = maxSat;
                    // Marking the path dirty syncs the changed hunger values to clients.
                    e.WatchedAttributes.MarkPathDirty("hunger");
                }
            }

            // здоровье: отдельная надбавка
            bool had = LHStats.TryGet(e, "maxhealthExtraPoints", Stat, out float prevHp);
            if (hp > 0.01f) LHStats.SetIfChanged(e, "maxhealthExtraPoints", Stat, -hp);
            else LHStats.RemoveIfPresent(e, "maxhealthExtraPoints", Stat);
            // The health behaviour is refreshed when the modifier appears, disappears or changes,
            // e.g. prevHp −2 with hp 3 gives 1, which is above 0.001.
            if ((hp > 0.01f) != had || (had && Math.Abs(prevHp + hp) > 0.001f))
                e.GetBehavior<EntityBehaviorHealth>()?.MarkDirty();

            // ход: отдельная надбавка
            if (walk > 0.001f) LHStats.SetIfChanged(e, "walkspeed", Stat, -walk);
            else LHStats.RemoveIfPresent(e, "walkspeed", Stat);

            // пустая запись не хранится
            if (r != null && r.Empty) recs.Remove(plr.PlayerUID);
        }

        /// <summary>Снятая приговором сытость (0, если штрафа нет).</summary>
        public float SatLoss(Entity e) => (e as EntityPlayer)?.Player is IPlayer p && recs.TryGetValue(p.PlayerUID, out PunishRec r) ? r.Sat : 0f;

        // ---------------- назначение штрафов

        /// <summary>
        /// Срок последствия: не раньше прежнего, days календарных дней от сегодня; при days = 0 не меняется.
        /// </summary>
        private double Until(double cur, int days)
        {
            // Never shortens a running term, e.g. cur 12, now 10.2, days 3 gives max(12, 13.2) =
            // 13.2; with days 0, cur is returned, so 0 keeps the gradual decline.
            return days > 0 ? Math.Max(cur, sapi.World.Calendar.TotalDays + days) : cur;
        }

        public float AddHunger(EntityPlayer e, float amount, int days = 0)
        {
            IServerPlayer plr = e?.Player as IServerPlayer;
            // The record is created before the amount check, so a zero amount can leave an empty
            // record until the next Apply removes it.
            PunishRec r = Rec(plr, true);
            if (r == null || amount <= 0) return 0f;
            Decay(r);
            // Same cap as in Apply, worked out from the base maximum before any penalty.
            float cap = BaseMaxSat(e) * Cfg.SatCapFraction;
            float before = r.Sat;
            // The total is clamped at the cap, e.g. Sat 500 + 200 with a cap of 600 gives 600.
            r.Sat = Math.Min(cap, r.Sat + amount);
            r.SatUntil = Until(r.SatUntil, days);
            Apply(plr);
            // Returns the amount actually added, 100 in that example, not the amount requested.
            return r.Sat - before;
        }

        /// <summary>
        /// Увечье: снижает потолок здоровья и ход в пределах настроек.
        /// </summary>
        public void AddExec(EntityPlayer e, float hp, float walk, int days = 0)
        {
            IServerPlayer plr = e?.Player as IServerPlayer;
            PunishRec r = Rec(plr, true);
            if (r == null) return;
            Decay(r);
            // Negative inputs count as 0, and each total is clamped to its configured cap.
            r.Hp = Math.Min(Cfg.HpCap, r.Hp + Math.Max(0, hp));
            r.Walk = Math.Min(Cfg.WalkCap, r.Walk + Math.Max(0, walk));
            // The end day is extended only for the part that was actually increased.
            if (hp > 0) r.HpUntil = Until(r.HpUntil, days);
            if (walk > 0) r.WalkUntil = Until(r.WalkUntil, days);
            Apply(plr);
        }

        /// <summary>Снять игроку всё наказание.</summary>
        public bool Clear(string uid)
        {
            if (uid == null || !recs.TryGetValue(uid, out PunishRec r)) return false;
            // The result reports whether any penalty was active before clearing.
            bool removed = !r.Empty;
            r.Sat = 0; r.Hp = 0; r.Walk = 0;
            r.SatUntil = r.HpUntil = r.WalkUntil = 0;
            // An online player is restored at once; an offline one is restored at the next login,
            // because Apply then finds no record and undoes the HungerMark amount.
            if (sapi.World.PlayerByUid(uid) is IServerPlayer p && p.Entity != null) Apply(p);
            // Apply has usually dropped the now-empty record already; this removes it for offline
            // players too.
            recs.Remove(uid);
            return removed;
        }

        // ---------------- показ

        private string L(IServerPlayer p, string key, params object[] a)
            => Lang.GetL(p?.LanguageCode ?? "en", "lhinsignia:" + key, a);

        /// <summary>
        /// With always false, as on login, a player without penalties gets no message.
        /// </summary>
        private void Tell(IServerPlayer plr, bool always)
        {
            if (plr == null) return;
            PunishRec r = Rec(plr, false);
            if (r != null) Decay(r);
            if (r == null || r.Empty)
            {
                if (always) plr.SendMessage(GlobalConstants.GeneralChatGroup, L(plr, "punish-none"), EnumChatType.CommandSuccess);
                return;
            }
            StringBuilder sb = new StringBuilder(L(plr, "punish-title"));
            // Remaining days are a fixed end day rounded up to a tenth, e.g. 13.25 − 10 = 3.25
            // shows 3.3, or amount divided by the daily rate rounded up, e.g. 250 / 100 shows 3.
            double now = sapi.World.Calendar.TotalDays;
            // Остаток: до дня выхода для последствий, иначе спад по норме.
            double Left(double until, float amount, float regen) => until > 0
                ? Math.Ceiling(Math.Max(0, until - now) * 10) / 10
                : Math.Ceiling(amount / Math.Max(1e-4f, regen));
            // The display thresholds match Empty, so only parts that keep the record alive are
            // listed.
            if (r.Sat >= 0.5f) sb.Append("\n").Append(L(plr, "punish-sat", (int)Math.Round(r.Sat), Left(r.SatUntil, r.Sat, Cfg.SatRegenPerDay)));
            if (r.Hp >= 0.01f) sb.Append("\n").Append(L(plr, "punish-hp", r.Hp.ToString("0.#"), Left(r.HpUntil, r.Hp, Cfg.HpRegenPerDay)));
            if (r.Walk >= 0.001f) sb.Append("\n").Append(L(plr, "punish-walk", (int)Math.Round(r.Walk * 100), Left(r.WalkUntil, r.Walk, Cfg.WalkRegenPerDay)));
            plr.SendMessage(GlobalConstants.GeneralChatGroup, sb.ToString(), EnumChatType.CommandSuccess);
        }

        // ---------------- назначение срока у колодки

        private void OnSentence(IServerPlayer plr, SentenceMsg m)
        {
            EntityPlayer e = plr?.Entity;
            if (e == null || m == null) return;
            // A player for whom LHRestraintSystem.IsHelpless returns true cannot pass a sentence.
            if (LHRestraintSystem.IsHelpless(e)) return;
            BlockPos pos = new BlockPos(m.X, m.Y, m.Z, e.Pos.Dimension);
            // The sentencing player must be within 6 blocks (squared distance 36) of the block
            // centre.
            if (e.Pos.SquareDistanceTo(pos.ToVec3d().Add(0.5, 0.5, 0.5)) > 36) return;
            if (sapi.World.BlockAccessor.GetBlock(pos) is not BlockPunish block) return;
            BlockEntityStocks be = block.BE(sapi.World, pos);
            // A block that is already occupied cannot be given a new sentence.
            if (be == null || be.Occupied) return;
            if (block.Charter != null && !HasCharter(plr, block.Charter))
            {
                block.Say(plr, "needcharter");
                return;
            }
            int minutes;
            // At the headblock the term is always MaxMinutes; A is the health penalty and B is a
            // walk percentage, e.g. 15 becomes 0.15.
            if (block.IsExec)
            {
                minutes = block.MaxMinutes;
                be.RateA = GameMath.Clamp(m.A, 1, block.HpMax);
                be.RateB = GameMath.Clamp(m.B, 0, block.WalkMax) / 100f;
            }
            else
            {
                // At ordinary stocks A is the term in minutes and B is the satiety rate, each
                // clamped to the block's range.
                minutes = GameMath.Clamp(m.A, block.MinMinutes, block.MaxMinutes);
                be.RateA = GameMath.Clamp(m.B, block.RateMin, block.RateMax);
            }
            // Days is clamped for both kinds and later passed on as the penalty's end-day length.
            be.Days = GameMath.Clamp(m.Days, block.DaysMin, block.DaysMax);
            block.TryLock(be, plr, minutes);
        }

        private void Hook(IServerPlayer plr)
        {
            EntityPlayer e = plr?.Entity;
            EntityBehaviorHealth eb = e?.GetBehavior<EntityBehaviorHealth>();
            // HashSet.Add returns false for an id already present, which keeps a single
            // subscription per entity.
            if (eb == null || !hooked.Add(e.EntityId)) return;
            // The handler's return value replaces the incoming damage.
            eb.onDamaged += (dmg, src) => OnDamaged(e, dmg, src);
        }

        /// <summary>
        /// Палач ударил осуждённого на плахе боевым топором: снижает потолок здоровья и ход по ставкам
        /// колодки, сам урон гасится; когда удары кончаются, осуждённый через 3 с освобождается.
        /// </summary>
        private float OnDamaged(EntityPlayer victim, float dmg, DamageSource src)
        {
            try
            {
                // Every failed check below returns the damage unchanged, so ordinary combat is
                // unaffected.
                if (!BlockPillory.IsBoarded(victim)) return dmg;
                if (victim.WatchedAttributes?.GetString(BlockPillory.KindKey) != "headblock") return dmg;
                // The cause entity is preferred over the direct source, so the striker is found
                // even when the source differs.
                Entity cause = src?.GetCauseEntity() ?? src?.SourceEntity;
                if (cause is not EntityPlayer exe) return dmg;
                AssetLocation weapon = exe.RightHandItemSlot?.Itemstack?.Collectible?.Code;
                // Only a right-hand item with domain lhinsignia and a path starting with execaxe
                // counts as a strike.
                if (weapon == null || weapon.Domain != "lhinsignia" || !weapon.Path.StartsWith("execaxe")) return dmg;
                TreeAttribute att = victim.WatchedAttributes;
                // The block position comes from the lhstocksX, lhstocksY and lhstocksZ coordinates
                // stored on the victim when it was boarded.
                BlockPos pos = new BlockPos(att.GetInt(BlockPillory.PosX, 0), att.GetInt(BlockPillory.PosY, 0), att.GetInt(BlockPillory.PosZ, 0),
                    victim.Pos.Dimension);
                if (sapi.World.BlockAccessor.GetBlock(pos) is not BlockPunish block) return dmg;
                BlockEntityStocks be = block.BE(sapi.World, pos);
                if (be == null) return dmg;
                // A striker without the charter is told so, and the blow is still cancelled.
                if (block.Charter != null && !HasCharter(exe.Player, block.Charter))
                {
                    block.Say(exe.Player, "needcharter");
                    return 0f;
                }
                // With no strikes left, blows are cancelled and add no further penalty.
                if (be.Strikes <= 0) return 0f;

                be.Strikes--; be.MarkDirty(true);
                // RateA is added as lost health and RateB as a walk fraction, with the block's
                // Days as the term.
                AddExec(victim, be.RateA, be.RateB, be.Days);
                sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/woodchop"), victim, null, true, 24f);
                sapi.World.PlaySoundAt(new AssetLocation("game:sounds/player/hurt1"), victim, null, true, 24f);
                block.Say(victim.Player, "strike-victim", be.RateA.ToString("0.#"), (int)Math.Round(be.RateB * 100));
                block.Say(exe.Player, "strike-exe", be.Strikes);
                sapi.World.Logger.Audit("{0} struck {1} at the headblock {2}: -{3} max health, -{4}% walk, strikes left {5}",
                    exe.Player?.PlayerName, victim.Player?.PlayerName, pos, be.RateA, (int)Math.Round(be.RateB * 100), be.Strikes);
                // After the last strike the victim is released 3000 ms later, but only if the
                // block entity, fetched again at that point, still holds them.
                if (be.Strikes <= 0)
                {
                    sapi.Event.RegisterCallback(_ =>
                    {
                        BlockEntityStocks b = block.BE(sapi.World, pos);
                        if (b != null && b.Holds(victim))
                            BlockPillory.Release(sapi.World, b, exe.Player);
                    }, 3000);
                }
                // A counted strike always deals no damage; the penalty takes its place.
                return 0f;
            }
            catch (Exception e)
            {
                sapi.Logger.Warning("[elbevan] плаха: {0}", e.Message);
                // On any error the original damage passes through.
                return dmg;
            }
        }

        // ---------------- диалог назначения у колодки

        public override void StartClientSide(ICoreClientAPI api) => capi = api;

        /// <summary>Диалог назначения на колодке: срок и ставка, у плахи — здоровье и ход.</summary>
        public void OpenSentence(BlockPos pos, BlockPunish b)
        {
            // Only the client instance has capi, so on the server this does nothing.
            if (capi == null) return;
            dlg?.TryClose();
            // Prefix of the block's language keys for the title, prompts and button.
            string m = b.Msg;
            // Day slider shared by both dialog kinds, covering DaysMin to DaysMax in steps of 1.
            GuiDialogLHSentence.Slider days = new GuiDialogLHSentence.Slider(Lang.Get("lhinsignia:punish-days-prompt"),
                b.DaysMin, b.DaysMax, 1, b.DaysDefault, v => Lang.Get("lhinsignia:punish-days-value", v),
                Lang.Get("elbevan:ui-punish-days-tip"));
            // Headblock: health slider from 1 to HpMax with default min(2, HpMax), walk slider
            // from 0 to WalkMax in steps of 5 with default min(10, WalkMax); the values are sent
            // as A, B and Days.
            if (b.IsExec)
            {
                dlg = new GuiDialogLHSentence(capi, Lang.Get($"lhinsignia:{m}-term-title"),
                    new GuiDialogLHSentence.Slider(Lang.Get($"lhinsignia:{m}-hp-prompt"), 1, b.HpMax, 1, Math.Min(2, b.HpMax),
                        v => Lang.Get($"lhinsignia:{m}-hp-value", v), Lang.Get("elbevan:ui-exec-hp-tip")),
                    new GuiDialogLHSentence.Slider(Lang.Get($"lhinsignia:{m}-walk-prompt"), 0, b.WalkMax, 5, Math.Min(10, b.WalkMax),
                        v => Lang.Get($"lhinsignia:{m}-walk-value", v), Lang.Get("elbevan:ui-exec-walk-tip")),
                    days,
                    Lang.Get($"lhinsignia:{m}-term-ok"),
                    (a, bb, d) => capi.Network.GetChannel(Channel).SendPacket(new SentenceMsg { X = pos.X, Y = pos.Y, Z = pos.Z, A = a, B = bb, Days = d }));
            }
            else
            {
                // Stocks: term slider in steps of 5 with default 20 clamped to the block's range,
                // plus a rate slider using the block's own step and default.
                dlg = new GuiDialogLHSentence(capi, Lang.Get($"lhinsignia:{m}-term-title"),
                    new GuiDialogLHSentence.Slider(Lang.Get("lhinsignia:board-term-prompt"), b.MinMinutes, b.MaxMinutes, 5,
                        GameMath.Clamp(20, b.MinMinutes, b.MaxMinutes), v => Lang.Get("lhinsignia:board-term-value", v),
                        Lang.Get("elbevan:ui-board-term-tip")),
                    new GuiDialogLHSentence.Slider(Lang.Get("lhinsignia:cage-rate-prompt"), b.RateMin, b.RateMax, b.RateStep, b.RateDefault,
                        v => Lang.Get("lhinsignia:cage-rate-value", v), Lang.Get("elbevan:ui-cage-rate-tip")),
                    days,
                    Lang.Get("lhinsignia:board-term-ok"),
                    (a, bb, d) => capi.Network.GetChannel(Channel).SendPacket(new SentenceMsg { X = pos.X, Y = pos.Y, Z = pos.Z, A = a, B = bb, Days = d }));
            }
            // Nothing is sent until the player confirms, which runs the callback above.
            dlg.TryOpen();
        }
    }
}
