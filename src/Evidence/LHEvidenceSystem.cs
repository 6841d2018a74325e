/*
 * Keeps per-player evidence records on the server: blood marks when a player kills another player
 * outside self-defence, chips marks when someone breaks a reinforced block they have no rights to,
 * and stench marks when someone takes items from another player's corpse. Marks live in a
 * dictionary keyed by player UID, which is saved with the world and pruned by expiry. Every
 * change, and a 15-second tick, pushes hot and cold counts to the owner over the channel. Damage
 * hooks feed a hit log that settles self-defence at death. Break events feed a pending break-in
 * map, and corpse inventory watchers feed the looting check. Searchers get inspection text, and
 * admins edit records by command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LHCore;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ElbeVan.Evidence
{
    // Улики на теле убийцы: убил — кровь на руках и на одежде, горячая 3,5 часа, потом холодная
    // 3 недели.
    // Смерть без убийцы не пишется: самоубийство, убийца не игрок.
    public class LHEvidenceSystem : ModSystem
    {
        /// <summary>
        /// Channel shared by client and server; Start registers the three message types on it on
        /// both sides, and only the server attaches the inspect handler.
        /// </summary>
        public const string Channel = "lhevidence";
        /// <summary>
        /// Key under which the whole recs dictionary is stored in the save game as one serialised
        /// blob.
        /// </summary>
        const string SaveKey = "lhinsignia-evidence";
        /// <summary>
        /// Entities whose health behaviour already carries the damage hook. The weak table lets
        /// dead entities be collected, and it stops a second subscription when Hook runs again on
        /// join and on respawn for the same entity.
        /// </summary>
        static readonly ConditionalWeakTable<Entity, object> hooked = new ConditionalWeakTable<Entity, object>();

        /// <summary>
        /// Dress slots stained on a kill, scanned in this order. The first non-armour item found in
        /// this order becomes the fabric sample given to the corpse; ArmorBody is stained but never
        /// sampled.
        /// </summary>
        static readonly EnumCharacterDressType[] BloodSlots =
        {
            EnumCharacterDressType.UpperBodyOver,
            EnumCharacterDressType.UpperBody,
            EnumCharacterDressType.Shoulder,
            EnumCharacterDressType.Waist,
            EnumCharacterDressType.Hand,
            EnumCharacterDressType.ArmorBody,   // броня тоже запачкана
        };

        ICoreServerAPI sapi;
        /// <summary>
        /// Evidence records by player UID. Loading replaces the whole dictionary, so no reference
        /// to the old one should be kept across a load.
        /// </summary>
        Dictionary<string, EvRec> recs = new Dictionary<string, EvRec>();
        /// <summary>
        /// Last packet sent to each player UID with its send time, used by Sync to skip unchanged
        /// packets; cleared on join and leave so a new session always gets a first packet.
        /// </summary>
        readonly Dictionary<string, (EvSelfMsg, long)> lastSent = new Dictionary<string, (EvSelfMsg, long)>();
        /// <summary>
        /// One flag for several hook handlers: after the first logged failure in any of them, later
        /// failures in all of them are swallowed silently.
        /// </summary>
        bool warned;

        /// <summary>
        /// Hot period of blood marks in real hours; HotMs turns it into milliseconds.
        /// </summary>
        public const double HotHours = 3.5;             // 3 часа + запас 30 минут
        /// <summary>
        /// Cold lifetime of blood, counted in game calendar days, unlike the hot period, which runs
        /// on the real clock.
        /// </summary>
        public const double ColdDays = 21;            // 3 недели игрового календаря
        /// <summary>
        /// Five minutes in milliseconds. A pause in hitting longer than this starts a new fight,
        /// and it also caps how long Sync may hold back an unchanged packet.
        /// </summary>
        const long FightGapMs = 300000;

        /// <summary>
        /// Wall-clock UTC milliseconds; since all hot deadlines compare against it, hot time keeps
        /// running out while the server is down.
        /// </summary>
        public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// 3.5 hours gives 12,600,000 ms.
        /// </summary>
        public static long HotMs => (long)(HotHours * 3600 * 1000);

        /// <summary>
        /// Runs on both client and server, so both sides register the debris and blood block types
        /// and the same message types on the channel.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("LHInsignia.BreakDebris", typeof(BlockLHDebris));
            api.RegisterBlockEntityClass("LHBreakDebris", typeof(BELHDebris));
            api.RegisterBlockClass("LHInsignia.Blood", typeof(BlockLHBlood));
            api.RegisterBlockEntityClass("LHBlood", typeof(BELHBlood));
            var ch = api.Network.RegisterChannel(Channel);
            ch.RegisterMessageType<EvSelfMsg>();
            ch.RegisterMessageType<EvInspectReq>();
            ch.RegisterMessageType<EvInspectMsg>();
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Network.GetChannel(Channel).SetMessageHandler<EvInspectReq>(OnInspectReq);

            // A missing blob keeps the empty dictionary, and a null deserialisation result or any
            // exception falls back to a new empty one, so recs is never null afterwards.
            api.Event.SaveGameLoaded += () =>
            {
                try
                {
                    byte[] d = api.WorldManager.SaveGame.GetData(SaveKey);
                    if (d != null) recs = SerializerUtil.Deserialize<Dictionary<string, EvRec>>(d) ?? new Dictionary<string, EvRec>();
                    // Must run after deserialising and before the first tick prunes by the real
                    // clock.
                    FixOldClock();
                }
                catch (Exception e)
                {
                    api.Logger.Error("[elbevan] улики не прочитались: {0}", e.Message);
                    recs = new Dictionary<string, EvRec>();
                }
            };
            // Each world save also prunes expired marks before writing.
            api.Event.GameWorldSave += Save;
            api.Event.PlayerDeath += OnPlayerDeath;
            LHEvidenceDowned.Apply(api);
            LHHotMark.StartServer(api);

            // Removing lastSent forces the next Sync to send, so a rejoining client is updated at
            // once; Hook is repeated because the entity may be new.
            api.Event.PlayerNowPlaying += (IServerPlayer p) => { Hook(p.Entity); lastSent.Remove(p.PlayerUID); Sync(p); };
            // Respawn gives a fresh entity, which needs its own damage hook before new hits can be
            // logged.
            api.Event.PlayerRespawn += (IServerPlayer p) => { Hook(p.Entity); Sync(p); };
            api.Event.PlayerLeave += (IServerPlayer p) => lastSent.Remove(p.PlayerUID);

            // Every 15 seconds, pushes status to all online players (Sync drops unchanged packets)
            // and drops finished fights from the hit log. An exception ends that tick early and is
            // logged as a warning.
            api.Event.RegisterGameTickListener(LHTicks.W("Evidence:125 foreach", _ =>
            {
                try
                {
                    foreach (IPlayer p in api.World.AllOnlinePlayers) Sync(p as IServerPlayer);
                    PruneHits();
                }
                catch (Exception e) { api.Logger.Warning("[elbevan] улики: {0}", e.Message); }
            }), 15000);
            RegisterCommands(api);
            StartLootHook(api);
            StartBreakHook(api);
        }

        // Старые метки знали время только в днях игрового календаря. При первой загрузке после обновления
        // пересчитываем их в реальное время — иначе первый же GameTick снёс бы все старые улики.
        void FixOldClock()
        {
            // Converts each old mark's game-day age into real milliseconds at the current time
            // speed. Example: if SpeedOfTime times CalendarSpeedMul is 60, a game hour lasts
            // 3,600,000 / 60 = 60,000 real ms, so a mark 0.5 game days old is dated 0.5 × 24 ×
            // 60,000 = 720,000 ms before now.
            long now = NowMs;
            double day = sapi.World.Calendar.TotalDays;
            int n = 0;
            // Clamped to at least 0.01 so a zero or negative speed cannot divide by zero or flip
            // the sign of the age.
            double hoursPerReal = Math.Max(0.01, sapi.World.Calendar.SpeedOfTime * sapi.World.Calendar.CalendarSpeedMul);
            double realMsPerGameHour = 3600.0 * 1000 / hoursPerReal;
            foreach (EvRec r in recs.Values) foreach (EvMark m in r.Marks)
            {
                // Marks whose RealMs already reaches this threshold are taken as real-clock marks
                // and skipped, so later loads do not convert them again.
                if (m == null || m.RealMs >= 1000000000000L) continue;
                // A GameDay later than today would give a negative age; Math.Max dates such a mark
                // at now.
                long ago = (long)Math.Max(0, (day - m.GameDay) * 24 * realMsPerGameHour);
                m.RealMs = now - ago;
                // The hot deadline is rebuilt from the converted time only when it is also below
                // the threshold, so a real-clock deadline already stored is kept.
                if (m.HotUntilMs < 1000000000000L) m.HotUntilMs = m.RealMs + LHEvidenceSystem.HotMs;
                n++;
            }
            if (n > 0) sapi.Logger.Notification("[elbevan] улики: {0} старых меток переведено на реальное время", n);
        }

        void Save()
        {
            try
            {
                // Pruning first keeps expired marks and emptied records out of the save.
                Prune();
                sapi.WorldManager.SaveGame.StoreData(SaveKey, SerializerUtil.Serialize(recs));
            }
            catch (Exception e) { sapi.Logger.Error("[elbevan] улики не сохранились: {0}", e.Message); }
        }

        void Prune()
        {
            long now = NowMs;
            double day = sapi.World.Calendar.TotalDays;
            var drop = new List<string>();
            // Keys are gathered and removed after the loop, because a dictionary cannot change
            // while it is being enumerated.
            foreach (var kv in recs)
            {
                // Null entries and marks failing IsAlive for the current real time and game day
                // are removed; a record left with no marks is dropped.
                kv.Value.Marks.RemoveAll(m => m == null || !m.IsAlive(now, day));
                if (kv.Value.Marks.Count == 0) drop.Add(kv.Key);
            }
            foreach (var k in drop) recs.Remove(k);
        }

        public IReadOnlyList<EvMark> MarksOf(string uid)
        {
            // An unknown or null UID gives an empty array rather than null, so callers can always
            // enumerate the result.
            if (uid == null || !recs.TryGetValue(uid, out EvRec r)) return Array.Empty<EvMark>();
            long now = NowMs; double day = sapi.World.Calendar.TotalDays;
            // Returns the stored list itself after pruning, so callers that edit a returned mark
            // (the cool command, chips and stench refresh) change the saved record. A record
            // emptied here stays in recs until the next Prune.
            r.Marks.RemoveAll(m => m == null || !m.IsAlive(now, day));
            return r.Marks;
        }

        public void AddMark(IServerPlayer plr, EvMark m)
        {
            if (plr == null || m == null) return;
            // The record is created on the first mark; Name is overwritten each time, so Find's
            // fallback matches the name the player had at the latest mark.
            if (!recs.TryGetValue(plr.PlayerUID, out EvRec r)) recs[plr.PlayerUID] = r = new EvRec();
            r.Name = plr.PlayerName;
            r.Marks.Add(m);
            Sync(plr);
        }

        // ---------- розыск видит улику ----------

        void Sync(IServerPlayer plr)
        {
            // Only players fully in game get packets; null or still-connecting players return
            // here, so callers may pass the result of a failed cast.
            if (plr?.Entity == null || plr.ConnectionState != EnumClientState.Playing) return;
            // HotTotalMs starts at the blood span and is replaced by the span of the mark chosen
            // below, giving the client a full scale for the remaining time.
            var msg = new EvSelfMsg { HotTotalMs = LHEvidenceSystem.HotMs };   // общая шкала
            long now = NowMs;
            long latestHotUntil = 0;
            // Counts hot and cold marks and keeps the hot mark with the latest HotUntilMs.
            // Example: a chips mark ending in 20 minutes and a blood mark ending in 3 hours give
            // Hot 2, HotLeftMs of 3 hours and HotTotalMs of HotMs.
            foreach (EvMark m in MarksOf(plr.PlayerUID))
            {
                if (m.IsHot(now))
                {
                    msg.Hot++;
                    if (m.HotUntilMs > latestHotUntil)
                    {
                        latestHotUntil = m.HotUntilMs;
                        msg.HotTotalMs = LHEvidenceSystem.HotSpanMs(m);
                    }
                }
                else msg.Cold++;
            }
            // With no hot marks, latestHotUntil stays 0 and HotLeftMs is 0.
            msg.HotLeftMs = Math.Max(0, latestHotUntil - now);
            // Пакет не шлём, если ничего не изменилось; раз в 5 минут — всё равно.
            long tNow = NowMs;
            // Only the counts are compared, not HotLeftMs, so while the counts stay the same the
            // client gets a fresh remaining time at most once per FightGapMs.
            if (lastSent.TryGetValue(plr.PlayerUID, out var prev)
                && prev.Item1.Hot == msg.Hot && prev.Item1.Cold == msg.Cold
                && tNow - prev.Item2 < FightGapMs) return;
            lastSent[plr.PlayerUID] = (msg, tNow);
            sapi.Network.GetChannel(Channel).SendPacket(msg, plr);
        }

        // ---------- кого убил ----------

        void Hook(Entity e)
        {
            // Already hooked entities return at once; an entity without a health behaviour is not
            // recorded as hooked, so a later call can try again.
            if (e == null || hooked.TryGetValue(e, out _)) return;
            var health = e.GetBehavior<EntityBehaviorHealth>();
            if (health == null) return;
            hooked.Add(e, new object());
            // The handler returns dmg unchanged, so it only observes hits; exceptions from OnHit
            // are caught so damage still applies.
            health.onDamaged += (float dmg, DamageSource src) =>
            {
                try { OnHit(e, src); }
                catch (Exception ex)
                {
                    if (!warned) sapi.Logger.Warning("[elbevan] улики, удар: {0}", ex);
                    warned = true;
                }
                return dmg;
            };
        }

        // Кто кого бил: время первого и последнего удара; пауза дольше FightGapMs — новый бой.
        readonly Dictionary<string, Dictionary<string, (long first, long last)>> hits =
            new Dictionary<string, Dictionary<string, (long first, long last)>>();
        /// <summary>
        /// Logs player-on-player hits into hits, keyed by attacker UID and then victim UID.
        /// Example: hits at 0 and 200,000 ms store (0, 200,000); a hit at 600,000 ms is 400,000
        /// after the last, not under FightGapMs, so the pair restarts as (600,000, 600,000).
        /// </summary>
        void OnHit(Entity target, DamageSource src)
        {
            if (!(target is EntityPlayer victim)) return;
            // Healing, self-inflicted damage and causes that are not players never count as a hit.
            if (src == null || src.Type == EnumDamageType.Heal) return;
            if (!(src.GetCauseEntity() is EntityPlayer attacker) || attacker == victim) return;
            string a = attacker.PlayerUID, v = victim.PlayerUID;
            if (a == null || v == null) return;
            long now = NowMs;
            if (!hits.TryGetValue(a, out Dictionary<string, (long first, long last)> byVictim))
                hits[a] = byVictim = new Dictionary<string, (long first, long last)>();
            if (byVictim.TryGetValue(v, out var w) && now - w.last < LHEvidenceSystem.FightGapMs)
                byVictim[v] = (w.first, now);
            else
                byVictim[v] = (now, now);
        }

        /// <summary>
        /// Drops pairs whose last hit is at least FightGapMs old, then attackers left with no
        /// pairs. TryHit uses the same cut-off, so pruning only bounds memory and never changes a
        /// verdict.
        /// </summary>
        void PruneHits()
        {
            if (hits.Count == 0) return;
            long now = NowMs;
            List<string> emptyA = null;
            foreach (var kv in hits)
            {
                List<string> dead = null;
                foreach (var w in kv.Value)
                    if (now - w.Value.last >= FightGapMs) (dead ?? (dead = new List<string>())).Add(w.Key);
                if (dead != null) foreach (string k in dead) kv.Value.Remove(k);
                if (kv.Value.Count == 0) (emptyA ?? (emptyA = new List<string>())).Add(kv.Key);
            }
            if (emptyA != null) foreach (string k in emptyA) hits.Remove(k);
        }

        // Идёт ли бой a против t; first — время первого удара.
        bool TryHit(string a, string t, out long first)
        {
            // Gives the fight's first-hit time only while the last hit is under FightGapMs ago;
            // otherwise it returns false with first left at 0.
            first = 0;
            if (!hits.TryGetValue(a, out var d) || !d.TryGetValue(t, out var w)) return false;
            if (NowMs - w.last >= FightGapMs) return false;
            first = w.first;
            return true;
        }

        // Самооборона: покойник ударил первым.
        bool SelfDefense(string killer, string victim)
        {
            // The victim must have a live fight against the killer. If the killer has no live hits
            // on the victim, only the victim attacked; otherwise the earlier first hit decides,
            // and a tie favours the killer. Example: victim first hit at 1,000 and killer at 1,500
            // gives 1,000 ≤ 1,500, so self-defence.
            if (!TryHit(victim, killer, out long first)) return false;
            if (!TryHit(killer, victim, out long firstIn)) return true;
            return first <= firstIn;
        }

        void OnPlayerDeath(IServerPlayer victim, DamageSource src)
        {
            // Exceptions stop here so the game's own death handling carries on.
            try { CheckMurder(victim, src); }
            catch (Exception e) { sapi.Logger.Warning("[elbevan] улики, смерть: {0}", e); }
        }

        void CheckMurder(IServerPlayer victim, DamageSource src)
        {
            if (!(victim?.Entity is EntityPlayer ve)) return;
            // A victim whose lhgaveupUntil time is still in the future produces no evidence at
            // all.
            if (ve.WatchedAttributes.GetLong(LHEvidenceDowned.GaveUpKey, 0) > LHEvidenceSystem.NowMs) return;
            // Needs a killer that is a player other than the victim and has a server player
            // object; every other death is not recorded.
            if (!(src?.GetCauseEntity() is EntityPlayer ke) || ke == ve || !(ke.Player is IServerPlayer killer)) return;

            // Wound kind, weapon code and name come from the killer's right hand at the moment of
            // death; an empty hand gives an empty weapon code.
            var rh = ke.RightHandItemSlot?.Itemstack;
            var corpse = new CorpseEv { Wound = Wounds.Kind(rh), Weapon = rh?.Collectible?.Code?.ToString() ?? "", WeaponName = rh?.GetName() ?? "", Bronze = Wounds.IsBronze(rh) };

            string reason = null;
            // SelfDefense must run before the entries below are removed, because it reads them.
            if (SelfDefense(killer.PlayerUID, victim.PlayerUID)) reason = "самооборона";
            // The victim's hits on anyone and the killer's hits on this victim are cleared, so
            // this fight cannot count toward a later killing.
            hits.Remove(victim.PlayerUID);
            if (hits.TryGetValue(killer.PlayerUID, out var bv)) bv.Remove(victim.PlayerUID);
            if (reason != null)
            {
                // With self-defence the corpse evidence is still handed over, but no stain, mark
                // or witness report is made.
                sapi.ModLoader.GetModSystem<LHEvidenceCorpseSystem>()?.Expect(victim.PlayerUID, corpse);
                sapi.World.Logger.Audit("[elbevan] {0} добил {1} — улик нет ({2})", killer.PlayerName, victim.PlayerName, reason);
                return;
            }
            // Кровь — на одежду убийцы; лоскут первой запачканной вещи отдаём трупу.
            BloodyClothes(ke, corpse);
            // BloodyClothes has already filled the fabric fields, so the corpse evidence is handed
            // over only now, and the mark below can read FabricCode.
            sapi.ModLoader.GetModSystem<LHEvidenceCorpseSystem>()?.Expect(victim.PlayerUID, corpse);

            var pos = ve.Pos.AsBlockPos;
            long t0 = LHEvidenceSystem.NowMs;
            // The hot deadline is in real ms and the cold deadline in game days; GameDay and
            // RealMs keep the start on both clocks.
            var mark = new EvMark
            {
                Kind = EvKind.Blood,
                HotUntilMs = t0 + LHEvidenceSystem.HotMs,
                ColdUntilDay = sapi.World.Calendar.TotalDays + LHEvidenceSystem.ColdDays,
                VictimUid = victim.PlayerUID, VictimName = victim.PlayerName,
                Wound = corpse.Wound, Weapon = corpse.Weapon,
                Fabric = corpse.FabricCode, X = pos.X, Y = pos.Y, Z = pos.Z,
                GameDay = sapi.World.Calendar.TotalDays, RealMs = t0,
            };
            // AddMark stores the mark and syncs the killer; LHHotMark gets the same kind.
            AddMark(killer, mark);
            LHHotMark.Mark(killer, mark.Kind);

            LHWitnessSystem.Saw(sapi, ke, victim.Entity,
                LHWitnessSystem.What("witness-saw-kill", victim.PlayerName), corpse.Wound, ve.Pos.AsBlockPos);

            // An empty weapon code is logged as bare hands.
            sapi.World.Logger.Audit("[elbevan] улика: {0} добил {1} ({2}, рана {3}) у {4}",
                killer.PlayerName, victim.PlayerName, mark.Weapon == "" ? "руками" : mark.Weapon, mark.Wound, pos);
        }

        // ---------- кровь на одежде убийцы ----------

        /// <summary>Свежая кровь на одежде убийцы; лоскут первой запачканной вещи — трупу.</summary>
        void BloodyClothes(EntityPlayer killer, CorpseEv corpse)
        {
            // Only the character inventory is scanned; without it nothing is stained and no fabric
            // sample is taken.
            IInventory inv = killer.Player?.InventoryManager?.GetOwnInventory("character"); if (inv == null) return;
            long now = LHEvidenceSystem.NowMs;
            // The outer loop over slot types fixes the sampling order; the inner loop checks every
            // slot for that type, so every item in a listed slot is stained.
            foreach (EnumCharacterDressType dt in LHEvidenceSystem.BloodSlots)
            {
                foreach (ItemSlot s in inv)
                {
                    if (!(s is ItemSlotCharacter cs) || cs.Type != dt || s.Itemstack == null) continue;
                    if (corpse.FabricBytes == null && dt != EnumCharacterDressType.ArmorBody)
                    {
                        // The sample is a clone with lhblood removed, then serialised, so the
                        // corpse keeps an unstained copy while the worn item gets the stain.
                        ItemStack copy = s.Itemstack.Clone(); copy.Attributes.RemoveAttribute(BloodStain.Key);
                        corpse.FabricBytes = copy.ToBytes();
                        corpse.FabricName = copy.GetName();
                        corpse.FabricSlot = dt.ToString();
                        corpse.FabricCode = copy.Collectible?.Code?.ToString();
                    }
                    // MarkDirty sends the changed stack to the client.
                    BloodStain.Mark(s.Itemstack, now); s.MarkDirty();
                }
            }
        }

        /// <summary>Была ли смерть казнью: флаг казни или свежая запись раны «execution».</summary>
        bool WasExecuted(EntityPlayer ve)
        {
            // The downedexecuted flag settles it first. Otherwise deadWounds entries named "0",
            // "1", … are walked until the first missing number, keeping the last tree present.
            var sw = ve.WatchedAttributes;
            if (sw.GetBool("downedexecuted", false)) return true;
            ITreeAttribute deadWounds = sw.GetTreeAttribute("deadWounds");
            if (deadWounds == null) return false;
            ITreeAttribute rec = null;
            for (int i = 0; deadWounds.HasAttribute(i.ToString()); i++)
                rec = deadWounds.GetTreeAttribute(i.ToString()) ?? rec;
            // Only an execution record whose hours lie within 0.1 game hours of now counts, so an
            // older execution record does not mark a later death.
            if (rec?.GetString("type", null) != "execution") return false;
            // Сверяем с часом именно этой записи.
            return Math.Abs(sapi.World.Calendar.TotalHours - rec.GetDouble("hours", 0)) < 0.1;
        }

        // ---------- команды ----------

        void RegisterCommands(ICoreServerAPI api)
        {
            var parsers = api.ChatCommands.Parsers;
            // Every subcommand needs controlserver and takes one word, resolved through Find.
            api.ChatCommands.Create("lhevid").WithDescription("Улики на теле: show/add/stench/cool/clear <ник>")
                .RequiresPrivilege(Privilege.controlserver)
                .BeginSubCommand("show").WithArgs(parsers.Word("name"))
                    .HandleWith(args =>
                    {
                        // show also works for players known only from saved records; hot marks
                        // list whole minutes left (integer division by 60,000), cold ones game
                        // days left to one decimal.
                        Find((string)args[0], out string uid, out string shown);
                        if (uid == null) return TextCommandResult.Error("Нет игрока " + args[0], "");
                        var list = MarksOf(uid);
                        if (list.Count == 0) return TextCommandResult.Success(shown + ": улик нет");
                        var sb = new System.Text.StringBuilder($"{shown}: улик {list.Count}\n");
                        long now = NowMs; double day = sapi.World.Calendar.TotalDays;
                        foreach (EvMark m in list)
                            sb.AppendLine(m.IsHot(now)
                                ? $"• {m.Kind} горячая, ещё {(m.HotUntilMs - now) / 60000} мин — {m.VictimName}, рана {m.Wound}, {m.Weapon}{(m.Material != null ? ", " + m.Material : "")}"
                                : $"• {m.Kind} холодная, ещё {m.ColdUntilDay - day:0.#} игр. дн. — {m.VictimName}");
                        return TextCommandResult.Success(sb.ToString());
                    })
                    .EndSubCommand()
                .BeginSubCommand("add").WithArgs(parsers.Word("name"))
                    .HandleWith(args =>
                    {
                        // add and stench need an online player with an entity, since they read
                        // position and the held item.
                        IServerPlayer plr = Find((string)args[0], out _, out string shown) as IServerPlayer;
                        if (plr?.Entity == null) return TextCommandResult.Error("Игрок не в сети", "");
                        long now = NowMs;
                        BlockPos pos = plr.Entity.Pos.AsBlockPos;
                        // Test blood mark at the player's position with an empty victim UID; wound
                        // and weapon come from the player's own right hand.
                        AddMark(plr, new EvMark
                        {
                            Kind = EvKind.Blood, HotUntilMs = now + HotMs,
                            ColdUntilDay = sapi.World.Calendar.TotalDays + ColdDays,
                            VictimUid = "", VictimName = "(проверка)",
                            Wound = Wounds.Kind(plr.Entity.RightHandItemSlot?.Itemstack),
                            Weapon = plr.Entity.RightHandItemSlot?.Itemstack?.Collectible?.Code?.ToString() ?? "",
                            X = pos.X, Y = pos.Y, Z = pos.Z,
                            GameDay = sapi.World.Calendar.TotalDays, RealMs = now,
                        });
                        return TextCommandResult.Success("Добавлена кровь на руках: " + shown);
                    }).EndSubCommand()
                .BeginSubCommand("stench").WithArgs(parsers.Word("name"))
                    .HandleWith(args =>
                    {
                        IServerPlayer plr = Find((string)args[0], out _, out string shown) as IServerPlayer;
                        if (plr?.Entity == null) return TextCommandResult.Error("Игрок не в сети", "");
                        long now = NowMs;
                        BlockPos pos = plr.Entity.Pos.AsBlockPos;
                        // Test stench mark with zero ColdUntilDay; its hot time uses StenchMs.
                        AddMark(plr, new EvMark
                        {
                            Kind = EvKind.Stench, HotUntilMs = now + StenchMs,
                            ColdUntilDay = 0, VictimUid = "", VictimName = "(проверка)", Weapon = "",
                            X = pos.X, Y = pos.Y, Z = pos.Z,
                            GameDay = sapi.World.Calendar.TotalDays, RealMs = now,
                        });
                        return TextCommandResult.Success("Добавлен трупный запах: " + shown);
                    }).EndSubCommand()
                .BeginSubCommand("cool").WithArgs(parsers.Word("name"))
                    .HandleWith(args =>
                    {
                        IPlayer pl = Find((string)args[0], out string uid, out string shown);
                        if (uid == null) return TextCommandResult.Error("Нет игрока " + args[0], "");
                        long now = NowMs;
                        // Sets HotUntilMs of each hot mark to now, editing the stored marks
                        // through the list MarksOf returns; Sync ignores the null player of a name
                        // found only in records.
                        foreach (EvMark m in MarksOf(uid))
                            if (m.IsHot(now)) m.HotUntilMs = now;
                        Sync(pl as IServerPlayer);
                        return TextCommandResult.Success("Горячие улики остыли: " + shown);
                    }).EndSubCommand()
                .BeginSubCommand("clear").WithArgs(parsers.Word("name"))
                    .HandleWith(args =>
                    {
                        IPlayer pl = Find((string)args[0], out string uid, out string shown);
                        // clear drops the whole record at once; a UID with no record reports an
                        // error.
                        if (uid == null || !recs.Remove(uid)) return TextCommandResult.Error("Нет улик у " + args[0], "");
                        Sync(pl as IServerPlayer);
                        return TextCommandResult.Success("Улики сняты: " + shown);
                    }).EndSubCommand();
        }

        IPlayer Find(string name, out string uid, out string shown)
        {
            // Matches world players by name ignoring case and returns the first. Otherwise it
            // scans record names and sets uid and shown from the last match, but returns null, so
            // commands needing a player object fail.
            uid = null; shown = name;
            foreach (IPlayer p in sapi.World.AllPlayers)
                if (string.Equals(p.PlayerName, name, StringComparison.OrdinalIgnoreCase)) { uid = p.PlayerUID; shown = p.PlayerName; return p; }
            foreach (var kv in recs) if (string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase)) { uid = kv.Key; shown = kv.Value.Name; }
            return null;
        }

        // ---------- взлом ----------

        public const double ChipsHours = 1.5;
        /// <summary>
        /// Computes 1.5 hours directly: 5,400,000 ms of hot time for chips marks.
        /// </summary>
        public static long ChipsMs => (long)(ChipsHours * 3600 * 1000);
        /// <summary>
        /// Pending break-ins by block position: owner UID, display name, group and when the attempt
        /// was recorded.
        /// </summary>
        readonly Dictionary<BlockPos, (string owner, string ownerName, int group, long savedAt)> breakingIn = new Dictionary<BlockPos, (string, string, int, long)>();
        long lastPrune;
        /// <summary>
        /// Attempts older than 30 minutes are forgotten, both when pruning and when the block
        /// finally breaks.
        /// </summary>
        const long BreakInMemoryMs = 30 * 60 * 1000;

        void StartBreakHook(ICoreServerAPI api)
        {
            api.Event.BreakBlock += OnBreakBlock;
            api.Event.DidBreakBlock += OnDidBreakBlock;
        }

        // Запоминаем, чьё укрепление били; права фиксируем в момент начала работ.
        void OnBreakBlock(IServerPlayer byPlayer, BlockSelection sel, ref float dropMul, ref EnumHandling handling)
        {
            try
            {
                // Missing player or position and creative mode are ignored.
                if (byPlayer?.Entity == null || sel?.Position == null) return;
                var mode = byPlayer.WorldData?.CurrentGameMode ?? EnumGameMode.Survival;
                if (mode == EnumGameMode.Creative) return;

                var sys = sapi.ModLoader.GetModSystem<ModSystemBlockReinforcement>();
                BlockReinforcement rf = sys?.GetReinforcment(sel.Position);
                // Only blocks with remaining strength or a lock, owned by a player or a group,
                // count.
                if (rf == null || (rf.Strength <= 0 && !rf.Locked) || (string.IsNullOrEmpty(rf.PlayerUID) && rf.GroupUid == 0)) return;
                // A player with build-or-break access is not breaking in, so nothing is recorded.
                if ((sys.GetAccessFlags(rf.PlayerUID, rf.GroupUid, byPlayer) & EnumBlockAccessFlags.BuildOrBreak) != 0) return;

                long now = LHEvidenceSystem.NowMs;
                // Pruning runs here, at most once per 15 minutes, instead of on a timer.
                if (now - lastPrune > 15 * 60 * 1000) { PruneBreakingIn(now); lastPrune = now; }
                // The position is copied so the key does not follow the selection object. The
                // owner name falls back from player name to group name to "?", and each hit
                // refreshes savedAt.
                breakingIn[sel.Position.Copy()] = (rf.PlayerUID ?? "", rf.LastPlayername ?? rf.LastGroupname ?? "?", rf.GroupUid, now);
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; sapi.Logger.Warning("[elbevan] улики, укреплённое: {0}", e); }
            }
        }

        void PruneBreakingIn(long now)
        {
            var dead = new List<BlockPos>();
            foreach (var kv in breakingIn) if (now - kv.Value.savedAt > BreakInMemoryMs) dead.Add(kv.Key);
            foreach (BlockPos p in dead) breakingIn.Remove(p);
        }

        void OnDidBreakBlock(IServerPlayer byPlayer, int oldBlockId, BlockSelection sel)
        {
            try
            {
                // An empty pending map exits at once, which is the usual case.
                if (byPlayer?.Entity == null || sel?.Position == null || breakingIn.Count == 0) return;
                BlockPos pos = sel.Position;

                if (!breakingIn.TryGetValue(pos, out var m)) return;
                Block current = sapi.World.BlockAccessor.GetBlock(pos);
                // The same block id still in place means the block was not replaced, so the entry
                // stays for later hits.
                if (current.Id == oldBlockId) return;
                // The entry is removed before the other checks, so one attempt yields at most one
                // mark.
                breakingIn.Remove(pos);   // блок целиком сменился — улику фиксируем
                if (NowMs - m.savedAt > BreakInMemoryMs) return;            // слишком долго возился

                if (m.owner == byPlayer.PlayerUID) return;                // свой дом, свой сундук
                var rm = sapi.ModLoader.GetModSystem<ModSystemBlockReinforcement>();
                // Access is checked again at break time with the stored owner and group; access
                // granted then means no evidence. The check is skipped when the stored owner UID
                // is empty.
                if (rm != null && !string.IsNullOrEmpty(m.owner)
                    && (rm.GetAccessFlags(m.owner, m.group, byPlayer) & EnumBlockAccessFlags.BuildOrBreak) != 0) return;

                // The block comes from oldBlockId because the position now holds its replacement.
                BrokeIn(byPlayer, pos.Copy(), sapi.World.GetBlock(oldBlockId), m.owner, m.ownerName);
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; sapi.Logger.Warning("[elbevan] улики, слом: {0}", e); }
            }
        }

        /// <summary>
        /// Maps materials to the three debris kinds: metal, the listed mineral materials to stone,
        /// everything else, a null block included, to wood.
        /// </summary>
        public static string MaterialOf(Block b) => b?.BlockMaterial switch
        {
            EnumBlockMaterial.Metal => "metal",
            EnumBlockMaterial.Stone or EnumBlockMaterial.Ore or EnumBlockMaterial.Gravel or EnumBlockMaterial.Sand
                or EnumBlockMaterial.Soil or EnumBlockMaterial.Ice or EnumBlockMaterial.Mantle or EnumBlockMaterial.Glass
                or EnumBlockMaterial.Ceramic or EnumBlockMaterial.Brick => "stone",
            _ => "wood",
        };

        void BrokeIn(IServerPlayer plr, BlockPos pos, Block old, string owner, string ownerName)
        {
            // The hot mark and witness report (with no victim entity) come before the evidence
            // mark and debris.
            LHHotMark.Mark(plr, EvKind.Chips);
            LHWitnessSystem.Saw(sapi,
                plr.Entity, null,
                LHWitnessSystem.What("witness-saw-break", null), "", pos);
            string mat = MaterialOf(old);
            long now = LHEvidenceSystem.NowMs;

            // Повторный слом того же материала освежает горячую улику, а не плодит новую.
            EvMark same = null;
            // The loop keeps the last hot chips mark of the same material. Refreshing moves it to
            // the new spot and restarts its hot time: two wooden doors broken 20 minutes apart
            // leave one mark, hot until 1.5 hours after the second.
            foreach (EvMark m in MarksOf(plr.PlayerUID)) if (m.Kind == EvKind.Chips && m.Material == mat && m.IsHot(now)) same = m;
            if (same != null)
            {
                same.HotUntilMs = now + ChipsMs;
                same.RealMs = now; same.X = pos.X; same.Y = pos.Y; same.Z = pos.Z;
                Sync(plr);
            }
            else AddMark(plr, new EvMark
            {
                Kind = EvKind.Chips, HotUntilMs = now + ChipsMs,
                ColdUntilDay = 0,
                VictimUid = owner, VictimName = ownerName,
                Material = mat, Weapon = old?.Code?.ToString() ?? "",
                X = pos.X, Y = pos.Y, Z = pos.Z,
                GameDay = sapi.World.Calendar.TotalDays, RealMs = now,
            });

            PlaceDebris(pos, mat, now);
            sapi.World.Logger.Audit("[elbevan] улика: {0} сломал укреплённое ({1}, владелец {2}) у {3}",
                plr.PlayerName, old?.Code, ownerName, pos);
        }

        void PlaceDebris(BlockPos at, string mat, long now)
        {
            // The debris block code is breakdebris- plus the material in the lhinsignia domain; if
            // no such block exists, nothing is placed.
            Block b = sapi.World.GetBlock(new AssetLocation("lhinsignia", "breakdebris-" + mat));
            if (b == null) return;
            IBlockAccessor ba = sapi.World.BlockAccessor;
            BlockPos p = at.Copy();
            // Walks down at most four blocks from the broken spot. Example: broken at y 70 with
            // air at 69 and 68 and a floor at 67 tries 70 and 69, then places at 68 because 67 has
            // a solid top.
            for (int i = 0; i < 4; i++)
            {
                Block cur = ba.GetBlock(p);
                // Existing debris is refreshed instead of having another placed over it.
                if (cur is BlockLHDebris)
                {   // добавляем обломок в стопку, а не затеняем её
                    (ba.GetBlockEntity(p) as BELHDebris)?.Refresh(now);
                    return;
                }
                // A non-air block with Replaceable below 6000 ends the search without placing.
                if (cur.Id != 0 && cur.Replaceable < 6000) return;                       // плохой грунт
                if (ba.GetBlock(p, BlockLayersAccess.Fluid).Id != 0) return;             // под водой — не сорим
                if (ba.GetBlock(p.DownCopy()).SideSolid[BlockFacing.UP.Index])
                {
                    ba.SetBlock(b.Id, p);
                    (ba.GetBlockEntity(p) as BELHDebris)?.Refresh(now);
                    return;
                }
                p.Down();
            }
        }

        /// <summary>
        /// A null material falls back to the wood name.
        /// </summary>
        public static string MatName(string lc, string mat)
            => Vintagestory.API.Config.Lang.GetL(lc, "lhinsignia:evid-mat-" + (mat ?? "wood"));

        // ---------- осмотр трупа ----------

        static readonly string[] DeadInvProps = { "LooseInventory", "BackpackInventory", "GearInventory", "ArmorInventory" };
        /// <summary>
        /// Watchers per corpse EntityId, one for each inventory found.
        /// </summary>
        readonly Dictionary<long, List<CorpseWatch>> corpses = new Dictionary<long, List<CorpseWatch>>();
        /// <summary>
        /// Owner UID bound to a corpse by BindOwner, preferred over the corpse's own attribute.
        /// </summary>
        readonly Dictionary<long, string> corpseOwner = new Dictionary<long, string>();
        /// <summary>
        /// Latest death per player UID: real time and X/Z, used to bind corpses.
        /// </summary>
        readonly Dictionary<string, (long at, double x, double z)> deaths = new Dictionary<string, (long, double, double)>();
        /// <summary>
        /// Makes the missing-inventory warning appear only once.
        /// </summary>
        bool corpseInvWarned;

        public static string AgoText(string lc, long ms)
        {
            // Whole minutes, at least 1: 30,000 ms shows 1 minute, and 95 minutes shows 1 hour 35
            // minutes through the hours key.
            long min = Math.Max(1, ms / 60000);
            if (min < 60) return Vintagestory.API.Config.Lang.GetL(lc, "lhinsignia:evid-ago-m", min);
            return Vintagestory.API.Config.Lang.GetL(lc, "lhinsignia:evid-ago-h", min / 60, min % 60);
        }

        void OnInspectReq(IServerPlayer looter, EvInspectReq req)
        {
            // Invalid requests are dropped with no reply: the target must be an online player
            // entity, LHLootSystem.MaySearch must allow it, and the searcher must be within 4
            // blocks (squared 16).
            if (looter?.Entity == null || req == null) return;
            if (!(sapi.World.GetEntityById(req.TargetId) is EntityPlayer ve)) return;
            if (!(ve.Player is IServerPlayer suspect)) return;
            if (!LHLootSystem.MaySearch(looter, ve)) return;
            if (looter.Entity.Pos.SquareDistanceTo(ve.Pos) > 4.0 * 4.0) return;

            // Ошибка осмотра не должна ронять обработчик — отдаём пустой ответ.
            string text;
            try { text = Inspect(looter, suspect); }
            catch (Exception e) { sapi.Logger.Warning("[elbevan] улики, осмотр: {0}", e); text = ""; }
            // The reply echoes TargetId so the client can match it to the target.
            sapi.Network.GetChannel(Channel).SendPacket(new EvInspectMsg { TargetId = req.TargetId, Text = text }, looter);
        }

        string Inspect(IServerPlayer looter, IServerPlayer suspect)
        {
            // Builds rich text: each finding ends in <br>, hot blood lines are bold and matches
            // under them indented; item names go through Esc.
            string lc = looter.LanguageCode;
            var sb = new System.Text.StringBuilder();
            long now = NowMs;

            // Кровь — по меткам улик: горячая поштучно, холодная числом.
            var blood = new List<EvMark>();
            var coldBlood = new List<EvMark>();
            foreach (EvMark m in MarksOf(suspect.PlayerUID))
            {
                if (m.Kind == EvKind.Blood) ((m.IsHot(now)) ? blood : coldBlood).Add(m);
            }

            // Carried items are collected once and reused by all item checks.
            List<ItemStack> carried = Carried(suspect);

            EvMark poison = null;
            // Takes the newest hot poison mark by RealMs and shows its Weapon.
            foreach (EvMark m in MarksOf(suspect.PlayerUID))
                if (m.Kind == LHWitnessSystem.PoisonKind && m.IsHot(now) && (poison == null || m.RealMs > poison.RealMs)) poison = m;
            if (poison != null) sb.Append(Line(Tr(looter, "evid-insp-poison", Esc(poison.Weapon))));

            if (blood.Count > 0)
            {
                foreach (EvMark m in blood)
                {
                    // Each hot blood line gives the age from RealMs, the localised wound and the
                    // place from Where.
                    string line = Tr(looter, "evid-insp-blood", Ago(lc, now - m.RealMs), Tr(looter, "evid-wound-" + m.Wound));
                    line += Tr(looter, "evid-insp-where", Where(m));
                    sb.Append(Line(line, true));
                    // Подходящее оружие и одежда того же кроя при подозреваемом.
                    if (m.Wound != Wounds.Bare)
                    {
                        // The first carried weapon-like item with the same wound kind; bare-hand
                        // wounds skip this.
                        ItemStack match = carried.Find(st => Wounds.Kind(st) == m.Wound && IsWeaponLike(st));
                        if (match != null) sb.Append(Sub(Tr(looter, "evid-insp-weapon-match", Esc(match.GetName()))));
                    }
                    if (!string.IsNullOrEmpty(m.Fabric))
                    {
                        // Fabric is matched by item code only.
                        ItemStack fab = carried.Find(st => st.Collectible?.Code?.ToString() == m.Fabric);
                        if (fab != null) sb.Append(Sub(Tr(looter, "evid-insp-fabric-match", Esc(fab.GetName()))));
                    }
                }
            }
            if (coldBlood.Count > 0) sb.Append(Line(Tr(looter, "evid-insp-old", coldBlood.Count)));

            EvMark hotStench = null;
            foreach (EvMark m in MarksOf(suspect.PlayerUID))
                if (m.Kind == EvKind.Stench && m.IsHot(now) && (hotStench == null || m.HotUntilMs > hotStench.HotUntilMs)) hotStench = m;
            if (hotStench != null)
                sb.Append(Line(Tr(looter, hotStench.HotUntilMs - now > StenchMs / 2 ? "evid-insp-stench-strong" : "evid-insp-stench-weak")));

            // Взлом — по материалам, без повторов
            var mats = new List<string>();
            // Each hot chips material is listed once; a null material counts as wood.
            foreach (EvMark m in MarksOf(suspect.PlayerUID)) if (m.Kind == EvKind.Chips && m.IsHot(now) && !mats.Contains(m.Material ?? "wood")) mats.Add(m.Material ?? "wood");
            foreach (string mt in mats) sb.Append(Line(Tr(looter, "evid-insp-chips-" + mt)));

            var marks = new List<string>();
            // Carried debris items, deduplicated by their rendered text: material name plus age
            // from lhdebrisAt when set.
            foreach (ItemStack st in carried)
                if (st.Collectible is BlockLHDebris db)
                {
                    long at = st.Attributes.GetLong(BELHDebris.AtKey, 0);
                    string line = MatName(lc, db.Mat) + (at > 0 ? " (" + Ago(lc, now - at) + ")" : "");
                    if (!marks.Contains(line)) marks.Add(line);
                }
            if (marks.Count > 0) sb.Append(Line(Tr(looter, "evid-insp-debris", Esc(string.Join(", ", marks)))));

            // Бумаги: печати, подшитые и затёртые. Собственную печать подозреваемого уликой не считаем.
            var seals = new Dictionary<string, (string name, int n)>();
            int filed = 0, scratched = 0;
            // Counts filed and scratched papers and groups active seals of other players by UID
            // with their count; the suspect's own seal is skipped, and the shown name is that of
            // the last stack per UID.
            foreach (ItemStack st in carried)
            {
                if (SealMark.Filed(st)) filed++;
                if (SealMark.Uid(st) != null && SealMark.Scratched(st)) scratched++;
                string su = SealMark.ActiveUid(st);
                if (su != null && su != suspect.PlayerUID)
                {
                    seals.TryGetValue(su, out var ex);
                    seals[su] = (SealMark.Name(st) ?? "?", ex.n + 1);
                }
            }
            var parts = new List<string>();
            foreach (var kv in seals) parts.Add(Tr(looter, "evid-insp-seal-one", Esc(kv.Value.name), kv.Value.n));
            if (parts.Count > 0) sb.Append(Line(Tr(looter, "evid-insp-sealed", string.Join(", ", parts))));
            if (filed > 0) sb.Append(Line(Tr(looter, "evid-insp-filed", filed)));
            if (scratched > 0) sb.Append(Line(Tr(looter, "evid-insp-scratched", scratched)));
            var clothes = new List<string>();
            // Any carried stack with a BloodStain stage above 0 is listed by name.
            foreach (ItemStack st in carried) if (BloodStain.Stage(st) > 0) clothes.Add(st.GetName());
            if (clothes.Count > 0) sb.Append(Line(Tr(looter, "evid-insp-clothes", Esc(string.Join(", ", clothes)))));
            // An empty string means nothing was found.
            return sb.ToString();
        }

        /// <summary>Всё, что у игрока с собой: одежда, пояс, рюкзак и левая рука.</summary>
        static List<ItemStack> Carried(IServerPlayer p)
        {
            // Gathers stacks from the character, hotbar and backpack inventories, then adds the
            // left-hand stack unless the list already contains it.
            var list = new List<ItemStack>();
            IPlayerInventoryManager m = p.InventoryManager;
            foreach (string cls in new[] { GlobalConstants.characterInvClassName, GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
            {
                IInventory inv = m?.GetOwnInventory(cls);
                if (inv == null) continue;
                foreach (ItemSlot s in inv) if (s?.Itemstack != null) list.Add(s.Itemstack);
            }
            // левая рука — отдельно
            ItemStack hand = p.Entity?.LeftHandItemSlot?.Itemstack;
            if (hand != null && !list.Contains(hand)) list.Add(hand);
            return list;
        }

        static bool IsWeaponLike(ItemStack st)
        {
            // lhinsignia items with an lhweapon attribute count, and so does any item reporting a
            // tool type for a slot holding it.
            if (st?.Collectible?.Code == null) return false;
            if (st.Collectible.Code.Domain == "lhinsignia" && st.Collectible.Attributes?["lhweapon"].Exists == true) return true;
            // Иначе — любой инструмент.
            return st.Collectible.GetTool(new DummySlot(st)).HasValue;
        }

        // Грубое «где» — смещение от спавна.
        string Where(EvMark m)
        {
            // X and Z are offsets from the default spawn, Y stays absolute; a missing spawn counts
            // as 0. Example: a mark at X 512,100 with spawn X 512,000 gives 100.
            var spawn = sapi.World.DefaultSpawnPosition;
            int dx = m.X - (int)(spawn?.X ?? 0), dz = m.Z - (int)(spawn?.Z ?? 0);
            return $"{dx}, {m.Y}, {dz}";
        }

        static string Ago(string lc, long ms)
        {
            // Same arithmetic as AgoText: whole minutes, at least 1, then hours with leftover
            // minutes from 60 up.
            long min = Math.Max(1, ms / 60000);    // реальные мс — минуты/часы, не игровые
            return min < 60
                ? Vintagestory.API.Config.Lang.GetL(lc, "lhinsignia:evid-ago-m", min)
                : Vintagestory.API.Config.Lang.GetL(lc, "lhinsignia:evid-ago-h", min / 60, min % 60);
        }

        static string Line(string s, bool strong = false) => (strong ? "<strong>" + s + "</strong>" : s) + "<br>";
        static string Sub(string s) => "    " + s + "<br>";
        /// <summary>
        /// The ampersand goes first so the entities added for &lt; and &gt; are not escaped again.
        /// </summary>
        static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        /// <summary>
        /// Keys get the lhinsignia: prefix and use the player's language code.
        /// </summary>
        static string Tr(IServerPlayer pl, string key, params object[] a)
            => Vintagestory.API.Config.Lang.GetL(pl?.LanguageCode, "lhinsignia:" + key, a);

        // ---------- мародёрство: улика не только на убийце ----------

        public const double StenchHours = 1.5;        // от мародёра по следу

        /// <summary>
        /// 1.5 hours gives 5,400,000 ms.
        /// </summary>
        public static long StenchMs => (long)(StenchHours * 3600 * 1000);

        /// <summary>Длина горячей поры улики по её виду.</summary>
        public static long HotSpanMs(EvMark m)
            => m?.Kind == EvKind.Stench ? StenchMs : m?.Kind == EvKind.Chips ? ChipsMs : HotMs;

        /// <summary>
        /// Exceptions from the loot check are logged here and never reach the corpse callback.
        /// </summary>
        public void OnCorpseLooted(IServerPlayer looter, Entity corpse, ItemStack taken)
        {
            try { Loot(looter, corpse, taken); }
            catch (Exception e) { sapi?.Logger.Warning("[elbevan] улики, мародёрство: {0}", e); }
        }

        void Loot(IServerPlayer looter, Entity corpse, ItemStack taken)
        {
            // Before StartServerSide has run, sapi is null and nothing is recorded.
            if (sapi == null) return;
            if (looter?.Entity == null || corpse == null) return;
            string ownerUid = corpseOwner.TryGetValue(corpse.EntityId, out string bound)
                ? bound : corpse.WatchedAttributes.GetString("ownerUID", null);
            // Corpses without a known owner and the looter's own corpse are skipped.
            if (string.IsNullOrEmpty(ownerUid) || ownerUid == looter.PlayerUID) return;   // свою не крадём
            string ownerName = corpse.WatchedAttributes.GetString("ownerName", null) ?? "?";

            long now = NowMs;
            EvMark stench = null;
            // Any blood mark, hot or cold, for this victim means no stench is added; a hot stench
            // for the same victim is refreshed instead of adding another.
            foreach (EvMark m in MarksOf(looter.PlayerUID))
            {
                if (m.Kind == EvKind.Blood && m.VictimUid == ownerUid) return;   // на убийце уже кровь этой жертвы
                if (m.Kind == EvKind.Stench && m.VictimUid == ownerUid && m.IsHot(now)) stench = m;
            }

            BlockPos pos = corpse.Pos.AsBlockPos;
            if (stench != null)
            {
                // Горячий запах с того же трупа — освежаем
                stench.HotUntilMs = now + StenchMs; stench.RealMs = now;
                Sync(looter);
                return;
            }
            // The new stench mark stores the taken item's code in Weapon.
            AddMark(looter, new EvMark
            {
                Kind = EvKind.Stench, HotUntilMs = now + StenchMs,
                ColdUntilDay = 0,
                VictimUid = ownerUid, VictimName = ownerName,
                Weapon = taken?.Collectible?.Code?.ToString() ?? "",
                X = pos.X, Y = pos.Y, Z = pos.Z,
                GameDay = sapi.World.Calendar.TotalDays, RealMs = now,
            });
            sapi.World.Logger.Audit("[elbevan] улика: {0} обобрал труп {1} ({2}) у {3}",
                looter.PlayerName, ownerName, taken?.Collectible?.Code?.ToString() ?? "?", pos);
        }

        void StartLootHook(ICoreServerAPI api)
        {
            // Spawn and load both try to watch the entity, with one later retry.
            api.Event.OnEntitySpawn += (Entity e) => WatchCorpse(e, true);
            api.Event.OnEntityLoaded += (Entity e) => WatchCorpse(e, true);
            api.Event.OnEntityDespawn += (Entity e, EntityDespawnData d) =>
            {
                // Despawn drops the watchers and owner binding of that entity.
                if (e != null) { corpses.Remove(e.EntityId); corpseOwner.Remove(e.EntityId); }
            };

            // Привязка трупа к погибшему — по времени и месту смерти.
            api.Event.PlayerDeath += (IServerPlayer plr, DamageSource src) =>
            {
                // Stores the death time and X/Z for BindOwner; a later death of the same player
                // overwrites it.
                if (plr?.Entity is EntityPlayer e && plr.PlayerUID != null)
                    deaths[plr.PlayerUID] = (NowMs, e.Pos.X, e.Pos.Z);
            };
        }

        static bool IsCorpse(Entity e) => e?.Code != null && e.Code.Domain == "dead" && e.Code.Path == "playercorpse";

        void WatchCorpse(Entity e, bool retry)
        {
            try
            {
                // A corpse already watched is skipped, for example when it is loaded after its
                // spawn was handled.
                if (!IsCorpse(e) || corpses.ContainsKey(e.EntityId)) return;
                var invs = FindInventories(e);
                if (invs.Count == 0)
                {
                    // Поведения могут появиться позже — повторная попытка через секунду.
                    if (retry)
                    {
                        // The retry passes false, so a second failure warns instead of scheduling
                        // again.
                        sapi.Event.RegisterCallback(_ => WatchCorpse(e, false), 1000);
                        return;
                    }
                    if (!corpseInvWarned)
                    {
                        corpseInvWarned = true;   // не спамим на каждом трупе
                        sapi.Logger.Warning("[elbevan] улики: у трупа Dead ({0}) не найден инвентарь — мародёрство не пишется",
                            e.GetType().FullName);
                    }
                    return;
                }
                // One openers set is shared by every inventory of the corpse, so opening any of
                // them makes the player a candidate for all.
                var openers = new HashSet<string>();
                var set = new List<CorpseWatch>();
                foreach (InventoryBase inv in invs)
                {
                    var w = new CorpseWatch { Corpse = e, Inv = inv, Openers = openers };
                    // The snapshot is taken before subscribing, so the first change is compared
                    // against the prior contents.
                    TakeSnap(w);
                    inv.OnInventoryOpened += (IPlayer p) => { if (p?.PlayerUID != null) openers.Add(p.PlayerUID); };
                    inv.OnInventoryClosed += (IPlayer p) => { if (p?.PlayerUID != null) openers.Remove(p.PlayerUID); };
                    inv.SlotModified += (int id) =>
                    {
                        try { OnCorpseSlot(w, id); }
                        catch (Exception ex) { if (!warned) { warned = true; sapi.Logger.Warning("[elbevan] улики, труп: {0}", ex); } }
                    };
                    set.Add(w);
                }
                // The owner is bound right after watching, while the matching death is still
                // recent.
                corpses[e.EntityId] = set;
                BindOwner(e);
            }
            catch (Exception ex) { sapi.Logger.Warning("[elbevan] улики, труп Dead: {0}", ex.Message); }
        }

        // Труп — того, кто умер ближе всего к нему за последние 2 минуты (не дальше 8 блоков).
        void BindOwner(Entity corpse)
        {
            // Binds to the death within 120,000 ms and a squared horizontal distance of at most 64
            // (8 blocks); the nearest wins, a later entry on a tie. Deaths 3 and 5 blocks away
            // give 9 and 25, so the first wins. Older deaths are removed, but the winning one
            // stays.
            long now = NowMs;
            string win = null; double best = 64; List<string> stale = null;
            foreach (var kv in deaths)
            {
                if (now - kv.Value.at > 120000) { (stale ?? (stale = new List<string>())).Add(kv.Key); continue; }
                double dx = kv.Value.x - corpse.Pos.X, dz = kv.Value.z - corpse.Pos.Z;
                double d = dx * dx + dz * dz;
                if (d <= best) { best = d; win = kv.Key; }
            }
            if (stale != null) foreach (string k in stale) deaths.Remove(k);
            if (win != null) corpseOwner[corpse.EntityId] = win;
        }

        static List<InventoryBase> FindInventories(Entity e)
        {
            var list = new List<InventoryBase>();
            // Reads the listed public properties of the deadcontents behaviour through reflection
            // and keeps each distinct inventory once.
            object beh = e.GetBehavior("deadcontents");
            if (beh == null) return list;
            Type t = beh.GetType();
            foreach (string pn in LHEvidenceSystem.DeadInvProps)
                if (t.GetProperty(pn, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(beh) is InventoryBase inv
                    && !list.Contains(inv)) list.Add(inv);
            return list;
        }

        // Снимок-копия — иначе «до» и «после» один и тот же изменённый стек
        static void TakeSnap(CorpseWatch w)
        {
            // The array is rebuilt when the slot count differs, and every stack is cloned so later
            // changes to the inventory do not alter the snapshot.
            if (w.Snap.Length != w.Inv.Count) w.Snap = new ItemStack[w.Inv.Count];
            for (int i = 0; i < w.Snap.Length; i++) w.Snap[i] = w.Inv[i]?.Itemstack?.Clone();
        }

        void OnCorpseSlot(CorpseWatch w, int id)
        {
            // A changed slot count causes a new snapshot, and this change is not checked.
            if (w.Snap.Length != w.Inv.Count) { TakeSnap(w); return; }           // число слотов изменилось
            if (id < 0 || id >= w.Snap.Length) return;
            ItemStack was = w.Snap[id];
            ItemStack now = w.Inv[id]?.Itemstack;
            // The snapshot is updated before the comparison, so the next change compares against
            // the current contents.
            w.Snap[id] = now?.Clone();
            if (was == null) return;

            bool same = now != null && now.Collectible == was.Collectible;
            // Example: 10 arrows down to 7 is the same collectible, taken 3; a slot emptied or
            // filled with something else counts all 10 as taken.
            int taken = same ? was.StackSize - now.StackSize : was.StackSize;
            // Same collectible with an equal or larger stack means nothing was taken.
            if (same ? now.StackSize >= was.StackSize : false) return;
            ItemStack stack = was.Clone(); stack.StackSize = taken;

            var cands = Looters(w);
            if (cands.Count == 0) return;

            // After 150 ms, every candidate holding a stack of the same collectible, carried or on
            // the mouse slot, is recorded, so more than one player can get a mark.
            sapi.Event.RegisterCallback(_ =>
            {
                try
                {
                    foreach (IServerPlayer p in cands)
                    {
                        if (p?.Entity == null) continue;
                        bool has = false;
                        foreach (ItemStack s in Carried(p))
                            if (s.Collectible == stack.Collectible) { has = true; break; }
                        if (!has && p.InventoryManager?.GetOwnInventory("mouse") is IInventory mouse)
                            has = mouse[0]?.Itemstack?.Collectible == stack.Collectible;
                        if (has) OnCorpseLooted(p, w.Corpse, stack);
                    }
                }
                catch (Exception e) { sapi.Logger.Warning("[elbevan] улики, мародёрство: {0}", e.Message); }
            }, 150);
        }

        /// <summary>Кто мог взять: открывшие инвентарь трупа, иначе ближайший игрок в пределах 4 блоков.</summary>
        List<IServerPlayer> Looters(CorpseWatch w)
        {
            // Online, in-game players who have the corpse inventory open come first; only if there
            // are none does the nearest in-game player strictly under 4 blocks (squared distance
            // below 16) count.
            var list = new List<IServerPlayer>();
            foreach (string uid in w.Openers)
                if (sapi.World.PlayerByUid(uid) is IServerPlayer op && op.ConnectionState == EnumClientState.Playing) list.Add(op);
            if (list.Count > 0) return list;
            IServerPlayer near = null; double best = 16;
            foreach (IServerPlayer p in sapi.World.AllOnlinePlayers)
                if (p?.Entity != null && p.ConnectionState == EnumClientState.Playing)
                {
                    double d = p.Entity.Pos.SquareDistanceTo(w.Corpse.Pos);
                    if (d < best) { best = d; near = p; }
                }
            if (near != null) list.Add(near);
            return list;
        }

        /// <summary>
        /// Watch state for one corpse inventory: the last snapshot per slot and the openers set
        /// shared with the corpse's other inventories.
        /// </summary>
        sealed class CorpseWatch
        {
            public Entity Corpse;
            public InventoryBase Inv;
            public ItemStack[] Snap = Array.Empty<ItemStack>();
            public HashSet<string> Openers;
        }
    }
}
