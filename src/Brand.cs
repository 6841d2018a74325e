/*
 * Brands players on the server and shows a branded player's name above their head on every client.
 * The server keeps a map from player UID to expiry day and name, and stores it in the save game.
 * Apply copies a live brand into the player entity's watched attributes, which also reach clients,
 * and clears it once it has expired. The client renderer reads those attributes to draw the tags,
 * and AssetsFinalize removes the player's client nametag behaviour so that no other name is shown.
 * The branding iron must be held on a pillory-boarded player for BrandSeconds, after which the
 * server-side stop calls Brand.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using ProtoBuf;

namespace ElbeVan
{
    public class LHBrandSystem : ModSystem
    {
        public const string UntilKey = "lhbrandUntil";
        public const string NameKey = "lhbrandName";
        const string SaveKey = "lhinsignia-brands";
        public const int BrandMonths = 3;
        public const float BrandSeconds = 3f;
        const double TagRange = 64d;

        public override void Start(ICoreAPI api) {
                api.RegisterItemClass("LHInsignia.BrandingIron", typeof(ItemLHBrandingIron));
        }

        public override double ExecuteOrder() => 1.5;

        public override void AssetsFinalize(ICoreAPI api) {
                try {
                    foreach (EntityProperties type in api.World.EntityTypes) {
                        // Only the base game's player entity type is changed.
                        if (type?.Code == null || type.Code.Domain != "game" || type.Code.Path != "player") continue;
                        EntityClientProperties cl = type.Client;
                        if (cl?.BehaviorsAsJsonObj == null) continue;
                        var keep = new List<JsonObject>();
                        int removed = 0;
                        foreach (JsonObject b in cl.BehaviorsAsJsonObj) {
                            // Every behaviour whose code is nametag is dropped, and the rest keep
                            // their order.
                            if (b?["code"].AsString() == "nametag") removed++;
                            else keep.Add(b);
                        }
                        cl.BehaviorsAsJsonObj = keep.ToArray();
                        api.Logger.Notification("[elbevan] ники игроков скрыты (снято клиентских nametag: {0})", removed);
                    }
                } catch (Exception e) {
                    api.Logger.Error("[elbevan] не удалось скрыть ники: {0}", e);
                }
        }

        /// <summary>
        /// Total calendar days including fractions, so every Until value and term is measured in
        /// game days.
        /// </summary>
        public static double Now(IWorldAccessor world) => world.Calendar.TotalDays;

        public static bool IsBranded(Entity e) {
                // Reads the watched expiry, so this works on clients as well. A missing value of 0
                // means not branded.
                return e != null && e.Api != null && e.WatchedAttributes.GetDouble(UntilKey, 0) > Now(e.World);
        }

        public override void StartServerSide(ICoreServerAPI api) {
                sapi = api;
                api.Event.SaveGameLoaded += () => {
                        try {
                                var b = api.WorldManager.SaveGame.GetData(SaveKey);
                                // With no stored data the empty map stays in place, and a null
                                // result also yields an empty map.
                                if (b != null) brands = SerializerUtil.Deserialize<Dictionary<string, BrandRec>>(b) ?? new Dictionary<string, BrandRec>();
                        } catch (Exception e) {
                                api.Logger.Error("[elbevan] клейма не прочитались: {0}", e.Message);
                                brands = new Dictionary<string, BrandRec>();
                        }
                };
                api.Event.GameWorldSave += Save;
                api.Event.PlayerNowPlaying += (IServerPlayer plr) => Apply(plr);
                api.Event.PlayerRespawn += (IServerPlayer plr) => Apply(plr);
                // Every 10 s, Apply runs for every online player, so a brand expires without
                // needing an event.
                api.Event.RegisterGameTickListener(LHCore.LHTicks.W("Brand:98 foreach", _ => {
                        try {
                                foreach (IPlayer p in api.World.AllOnlinePlayers) Apply(p as IServerPlayer);
                        } catch (Exception e) {
                                api.Logger.Warning("[elbevan] клейма: {0}", e.Message);
                        }
                }), 10000);
        api.ChatCommands.Create("lhbrand").WithDescription("Клейма (ник виден всем): list — список, clear <ник> — снять")
            .RequiresPrivilege(Privilege.controlserver)
            .BeginSubCommand("list").HandleWith(_ => {
                var s = new StringBuilder();
                double now = Now(api.World);
                // Only live brands are listed. For example, Until 107.4 at day 100 prints "7.4".
                foreach (var kv in brands) if (kv.Value.Until > now) s.AppendLine($"{kv.Value.Name}: ещё {kv.Value.Until - now:0.#} дн.");
                return TextCommandResult.Success(s.Length > 0 ? s.ToString() : "Клейм нет");
            }).EndSubCommand()
            .BeginSubCommand("clear").WithArgs(api.ChatCommands.Parsers.Word("name"))
            .HandleWith(args => {
                string name = (string)args[0]; string key = null;
                // Matches the stored name without regard to case. If several records match, the
                // last one enumerated is removed.
                foreach (var kv in brands) if (string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase)) key = kv.Key;
                if (key == null) return TextCommandResult.Error("Нет клейма у " + name);
                brands.Remove(key);
                // Apply does nothing when the player or its entity is null. An offline player's
                // attributes are reset by Apply when they next start playing.
                Apply(api.World.PlayerByUid(key) as IServerPlayer);
                return TextCommandResult.Success("Клеймо снято: " + name);
            }).EndSubCommand();
        }

        void Save() {
                try {
                    double now = Now(sapi.World);
                    var dead = new List<string>();
                        // Expired and null records are pruned before serializing, so only live
                        // brands are saved.
                        foreach (var kv in brands) if (kv.Value == null || kv.Value.Until <= now) dead.Add(kv.Key);
                        foreach (string k in dead) brands.Remove(k);
                    sapi.WorldManager.SaveGame.StoreData(SaveKey, SerializerUtil.Serialize(brands));
                } catch (Exception e) { sapi.Logger.Error("[elbevan] клейма не сохранились: {0}", e.Message); }
        }

        void Apply(IServerPlayer plr) {
                EntityPlayer e = plr?.Entity;
                if (e == null) return;
                double now = Now(sapi.World);
                double until = 0; BrandRec r;
                // A record read after its expiry is deleted here, so expired records disappear
                // from the map even between saves.
                if (brands.TryGetValue(plr.PlayerUID, out r)) { if (r.Until > now) until = r.Until; else brands.Remove(plr.PlayerUID); }
                // Watched attributes are written only on a real change, so the 10 s tick does not
                // resend them. When until becomes 0, the shown name is cleared as well.
                if (Math.Abs(e.WatchedAttributes.GetDouble(UntilKey, 0) - until) > 1e-6) { e.WatchedAttributes.SetDouble(UntilKey, until); e.WatchedAttributes.SetString(NameKey, until > 0 ? plr.PlayerName : ""); }
        }

        public void Brand(IServerPlayer by, EntityPlayer target, int days) {
                if (!(target?.Player is IServerPlayer plr)) return;
                // The term is clamped to between 1 and MaxBrandDays. For example, at day 100.5 a
                // term of 27 gives until 127.5.
                days = GameMath.Clamp(days, 1, LHTermSystem.MaxBrandDays(sapi.World));
                double until = Now(sapi.World) + days;
                // Branding again replaces the record, so the term restarts instead of adding up.
                brands[plr.PlayerUID] = new BrandRec { Until = until, Name = plr.PlayerName };
                // Applied and saved at once, so the brand survives even if the server stops before
                // the next world save.
                Apply(plr); Save();
                LHCore.Ui.LHNotice.Send(plr, "lhbrand", "lhinsignia:brand-victim", days);
                LHCore.Ui.LHNotice.Send(by, "lhbrand", "lhinsignia:brand-done", plr.PlayerName, days);
                sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/extinguish1"), target, null, true, 16, 1f);
                LHRestraintFx.Branded(target);
                sapi.World.Logger.Audit("{0} branded {1} until day {2:0.0}", by?.PlayerName, plr.PlayerName, until);
        }

        public override void StartClientSide(ICoreClientAPI api) {
                api.Event.RegisterRenderer(new LHBrandTagRenderer(api, TagRange), EnumRenderStage.Ortho, "lhbrandtag");
        }

        [ProtoContract]
        public class BrandRec { [ProtoMember(1)] public double Until; [ProtoMember(2)] public string Name; }
        Dictionary<string, BrandRec> brands = new Dictionary<string, BrandRec>();
        ICoreServerAPI sapi;
    }

    /// <summary>
    /// Draws a 2D name tag over each branded player within range and caches one text texture per
    /// entity id.
    /// </summary>
    public class LHBrandTagRenderer : IRenderer
    {
        public double RenderOrder => 1;
        public int RenderRange => 999;

        public LHBrandTagRenderer(ICoreClientAPI capi, double range) { this.capi = capi; this.range = range; }
        /// <summary>
        /// Frees every cached texture, because each LoadedTexture owns GPU memory.
        /// </summary>
        public void Dispose() { foreach (var t in tags.Values) t.tex?.Dispose(); tags.Clear(); }

        bool AnyBranded()
        {
            foreach (IPlayer p in capi.World.AllOnlinePlayers) { EntityPlayer e = p?.Entity; if (e != null && LHBrandSystem.IsBranded(e)) return true; }
            return false;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) {
                EntityPlayer me = capi.World.Player?.Entity; if (me == null) return;
                IRenderAPI rend = capi.Render;
                // With nothing cached and no branded player, there is neither a tag to draw nor a
                // texture to evict.
                if (tags.Count == 0 && !AnyBranded()) return;
                // Collects the entity ids drawn this frame, so tags for players who are no longer
                // drawn can be evicted afterwards.
                seen.Clear();
                foreach (IPlayer p in capi.World.AllOnlinePlayers) {
                    EntityPlayer e = p?.Entity;
                    if (e == null || !LHBrandSystem.IsBranded(e)) continue;
                    // The local player's own tag is hidden in first person.
                    if (e == me && rend.CameraType == EnumCameraMode.FirstPerson) continue;
                    if (p.WorldData?.CurrentGameMode == EnumGameMode.Spectator) continue;
                    // Squared distances are compared, so with range 64 the limit is 4096.
                    if (e.Pos.Dimension != me.Pos.Dimension || me.Pos.SquareDistanceTo(e.Pos) > range * range) continue;
                    EntityShapeRenderer esr = e.Properties?.Client?.Renderer as EntityShapeRenderer; if (esr == null) continue;
                    string text = e.WatchedAttributes.GetString(LHBrandSystem.NameKey);
                    // Falls back to the account name when the synced name is empty.
                    if (string.IsNullOrEmpty(text)) text = p.PlayerName;
                    if (string.IsNullOrEmpty(text)) continue;
                    seen.Add(e.EntityId);
                    (string text, LoadedTexture tex) t;
                    // The texture is rebuilt only when the text changed or is missing, and the old
                    // one is disposed first.
                    if (!tags.TryGetValue(e.EntityId, out t) || t.text != text || t.tex == null) { t.tex?.Dispose(); t = (text, MakeTag(text)); tags[e.EntityId] = t; }
                    if (t.tex == null) continue;
                    // Projects the above-head world position into screen pixels.
                    Vec3d scr = MatrixToolsd.Project(esr.getAboveHeadPosition(me), rend.PerspectiveProjectionMat, rend.PerspectiveViewMat, rend.FrameWidth, rend.FrameHeight);
                    // A negative depth means the point is behind the camera.
                    if (scr.Z < 0) continue;
                    // Scale is 4/depth, capped at 1, and the part above 0.75 is halved. A depth of
                    // 8 gives 0.5, a depth of 5 gives 0.775, and any depth up to 4 gives 0.875.
                    float size = Math.Min(1f, 4f / Math.Max(1f, (float)scr.Z));
                    if (size > 0.75f) size = 0.75f + (size - 0.75f) / 2f;
                    float w = size * t.tex.Width, h = size * t.tex.Height;
                    // The projected Y counts from the bottom, so it is flipped, and the tag is
                    // raised by its scaled height to sit above the point.
                    float x = (float)scr.X - w / 2, y = rend.FrameHeight - (float)scr.Y - t.tex.Height * Math.Max(0, size);
                    // Green and blue swing between 0.6 and 1 on a sine of elapsed milliseconds, so
                    // the tag pulses in tint.
                    float pulse = 0.8f + 0.2f * (float)Math.Sin(capi.World.ElapsedMilliseconds / 300.0);
                    rend.Render2DTexture(t.tex.TextureId, x, y, w, h, 20, new Vec4f(1, pulse, pulse, 1));
                }
                // Every id in seen is also in tags, so a larger cache means some entries were not
                // drawn, and only those are freed.
                if (tags.Count > seen.Count)
                    foreach (long id in new List<long>(tags.Keys)) if (!seen.Contains(id)) { tags[id].tex?.Dispose(); tags.Remove(id); }
        }

        /// <summary>
        /// Renders the name once into a texture with a bordered, shaded background. The renderer
        /// then scales and tints it each frame.
        /// </summary>
        LoadedTexture MakeTag(string name)
        {
                double[] tagColor = { 1.0, 0.32, 0.25, 1 };
                return capi.Gui.TextTexture.GenUnscaledTextTexture(name, CairoFont.WhiteMediumText().WithColor(tagColor),
                    new TextBackground { FillColor = new double[] { 0.18, 0.02, 0.02, 0.75 }, Padding = 3, Radius = GuiStyle.ElementBGRadius, Shade = true, BorderColor = new double[] { 0.85, 0.15, 0.1, 1 }, BorderWidth = 2 });
        }

        readonly Dictionary<long, (string text, LoadedTexture tex)> tags = new Dictionary<long, (string text, LoadedTexture tex)>();
        readonly HashSet<long> seen = new HashSet<long>();
        readonly ICoreClientAPI capi; readonly double range;
    }

    /// <summary>
    /// The branding iron. Sneak-use opens the term dialog, and holding use on a pillory-boarded
    /// player for BrandSeconds brands them.
    /// </summary>
    public class ItemLHBrandingIron : Item
    {
        const string TargetKey = "lhbrandTarget";
        public const string DaysAttr = "lhbrandDays";

        public static int TermDays(ItemStack s, IWorldAccessor world)
        {
            // With no stored term the default is three months. For example, 9 days per month gives
            // 27 days, which is then clamped like any stored value.
            int fallback = LHBrandSystem.BrandMonths * Math.Max(1, world.Calendar.DaysPerMonth);
            int d = s?.Attributes?.GetInt(DaysAttr, fallback) ?? fallback;
            return GameMath.Clamp(d, 1, LHTermSystem.MaxBrandDays(world));
        }
        public static string TermText(IWorldAccessor world, int days)
        {
            // For example, 27 days at 9 days per month shows as "3" months.
            double months = (double)days / Math.Max(1, world.Calendar.DaysPerMonth);
            return Lang.Get("lhinsignia:brand-term-value", days, months.ToString("0.#"));
        }

        public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Vintagestory.API.Common.Entities.Entity byEntity) => "interactstatic";

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // On the first event while sneaking, the default use is blocked on both sides, but
            // only the client opens the dialog.
            if (firstEvent && byEntity.Controls.Sneak)
            {
                handling = EnumHandHandling.PreventDefault;
                if (api.Side == EnumAppSide.Client)
                    api.ModLoader.GetModSystem<LHTermSystem>(true)?.OpenBrandDialog(TermDays(slot.Itemstack, api.World));
                return;
            }
            if (firstEvent && entitySel?.Entity is EntityPlayer target && target != byEntity)
            {
                handling = EnumHandHandling.PreventDefault;
                // Zeroing the stored target makes OnHeldInteractStep stop the use on its first
                // call.
                if (!BlockPillory.IsBoarded(target))
                {
                    LHCore.Ui.LHNotice.Show(api as ICoreClientAPI, "lhbrand", Lang.Get("lhinsignia:brand-need-boarded"));
                    byEntity.Attributes.SetLong(TargetKey, 0);
                    return;
                }
                // Kept in the user's entity attributes, where Step, Cancel and Stop read it back.
                byEntity.Attributes.SetLong(TargetKey, target.EntityId);
                if (api is ICoreClientAPI ccapi)
                {
                    LHCore.LHOverlay.Hold = 0.01f;
                    LHCore.Ui.LHNotice.Show(ccapi, "lhbrandterm", Lang.Get("lhinsignia:brand-term-hint", TermText(api.World, TermDays(slot.Itemstack, api.World))));
                }
                return;
            }
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            long target = byEntity.Attributes.GetLong(TargetKey);
            // Use ends if no target was stored or the aim moves to another entity.
            if (target == 0 || entitySel?.Entity?.EntityId != target) { Clear(); return false; }
            // If the victim leaves the pillory mid-use, the heat effect is reset as well.
            if (!BlockPillory.IsBoarded(entitySel.Entity)) { Clear(); LHRestraintFx.BrandHeat(entitySel.Entity, 0f); return false; }
            // The client shows progress and the server drives the heat effect, which has a floor
            // of 0.05. For example, 1.5 s out of 3 s gives 0.5.
            if (api is ICoreClientAPI) LHCore.LHOverlay.Hold = Math.Min(1f, secondsUsed / LHBrandSystem.BrandSeconds);
            else LHRestraintFx.BrandHeat(entitySel.Entity, Math.Max(0.05f, Math.Min(1f, secondsUsed / LHBrandSystem.BrandSeconds)));
            return secondsUsed < LHBrandSystem.BrandSeconds;
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            Clear();
            // The stored target id is not cleared here, so the server can still look it up to
            // reset the heat.
            if (api.Side == EnumAppSide.Server) LHRestraintFx.BrandHeat(api.World.GetEntityById(byEntity.Attributes.GetLong(TargetKey)), 0f);
            return true;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            Clear();
            long target = byEntity.Attributes.GetLong(TargetKey);
            // Zeroed before any check, so a later stop cannot brand with the same stored target.
            byEntity.Attributes.SetLong(TargetKey, 0);
            if (api.Side == EnumAppSide.Server && target != 0) LHRestraintFx.BrandHeat(api.World.GetEntityById(target), 0f);
            // Only the server brands. The 0.05 s tolerance lets a stop at 2.95 s count as a full
            // hold.
            if (api.Side != EnumAppSide.Server || secondsUsed < LHBrandSystem.BrandSeconds - 0.05f || target == 0) return;
            if (!(api.World.GetEntityById(target) is EntityPlayer victim) || !BlockPillory.IsBoarded(victim)) return;
            // The squared-distance limit of 12.25 keeps the brander within 3.5 blocks of the
            // victim.
            if (byEntity.Pos.SquareDistanceTo(victim.Pos) > 12.25) return;
            // Uses the iron's stored term, and Brand clamps it again.
            api.ModLoader.GetModSystem<LHBrandSystem>(true)?.Brand((byEntity as EntityPlayer)?.Player as IServerPlayer, victim, TermDays(slot.Itemstack, api.World));
            // Each successful brand costs one point of durability.
            DamageItem(api.World, byEntity, slot, 1, true);
        }

        void Clear() { if (api is ICoreClientAPI) LHCore.LHOverlay.Hold = 0f; }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            dsc.AppendLine(Lang.Get("lhinsignia:brand-info", TermText(world, TermDays(inSlot.Itemstack, world))));
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            // The iron's own two right-click hints come before the base item's hints.
            return ArrayExtensions.Append(new WorldInteraction[]
            {
                new WorldInteraction { ActionLangCode = "lhinsignia:heldhelp-brandingiron", MouseButton = EnumMouseButton.Right },
                new WorldInteraction { ActionLangCode = "lhinsignia:heldhelp-brandterm", MouseButton = EnumMouseButton.Right, HotKeyCode = "shift" }
            }, base.GetHeldInteractionHelp(inSlot));
        }
    }
}
