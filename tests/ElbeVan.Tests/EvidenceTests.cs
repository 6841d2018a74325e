// Tests: evidence, witnesses and seals through the host: murder, corpse read-out, stained clothes, blood splats, break-in, corpse looting, own status, inspection, /lhevid, save and load, witnesses, seals and filing.
using System.Text;
using ElbeVan.Evidence;
using GameHost;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace ElbeVan.Tests
{
	public class EvidenceTests
	{
		/// <summary>
		/// Extra mods are enabled before Start, because Start returns the running host; the corpse
		/// tests pass "dead" here so that a playercorpse entity appears on death.
		/// </summary>
		static GameHost.GameHost Start(params string[] mods)
		{
			var host = new GameHost.GameHost(HostTests.ModFolder(), typeof(ElbeVanModSystem).Assembly);
			foreach (var m in mods) host.EnabledMods.Add(m);
			return host.Start();
		}

		static LHEvidenceSystem Ev(GameHost.GameHost host) => host.Server.ModLoader.GetModSystem<LHEvidenceSystem>();
		/// <summary>
		/// Marks are read by player UID from the server's evidence system, so each assertion sees
		/// the server's state and not a client copy.
		/// </summary>
		static IReadOnlyList<EvMark> Marks(GameHost.GameHost host, HostPlayer p) => Ev(host).MarksOf(p.PlayerUID);
		/// <summary>
		/// Builds the expected text from the same lhinsignia keys and arguments the mod uses, in
		/// English, so assertions follow the language file rather than fixed wording.
		/// </summary>
		static string L(string key, params object[] args) => Lang.GetL("en", "lhinsignia:" + key, args);

		static ItemSlot Wear(GameHost.GameHost host, HostPlayer p, string code, EnumCharacterDressType slot)
		{
			// The character inventory is indexed by the dress type cast to int, so the UpperBody
			// value selects the shirt slot.
			var s = p.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName)[(int)slot];
			// The returned slot still holds this stack, so a test can later read attributes that
			// the mod writes onto the worn item, such as the blood stain.
			s.Itemstack = new ItemStack(host.Server.World.GetItem(new AssetLocation(code)));
			return s;
		}

		/// <summary>Hits the victim with what the killer holds until the victim dies.</summary>
		static void Kill(GameHost.GameHost host, HostPlayer killer, HostPlayer victim)
		{
			// The loop stops as soon as the victim dies and allows at most 40 blows, 100 ms apart;
			// if that is not enough, the assertion below fails the test instead of letting it loop
			// on.
			for (int i = 0; i < 40 && victim.Entity.Alive; i++) { killer.Attack(victim.Entity); host.Run(100); }
			Assert.False(victim.Entity.Alive);
		}

		[Fact]
		public void MurderMarksTheKillerStainsClothesAndGivesWitnessMarks()
		{
			using var host = Start();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			var carol = host.Join("Carol");
			// Eve stands 8 blocks off, behind a granite wall.
			var eve = host.Join("Eve");
			eve.Entity.Pos.X = 512.5; eve.Entity.Pos.Z = 520.5;
			int granite = host.Server.World.GetBlock(new AssetLocation("game:rock-granite")).BlockId;
			for (int x = 506; x <= 520; x++) for (int y = 110; y <= 113; y++) host.Server.World.BlockAccessor.SetBlock(granite, new BlockPos(x, y, 516, 0));
			var shirt = Wear(host, alice, "game:clothes-upperbody-shirt", EnumCharacterDressType.UpperBody);
			alice.TakeInHand("game:knife-flint");
			host.Run(100);

			Kill(host, alice, bob);
			host.Run(200);

			// One kill gives the killer exactly one mark; it records the victim's UID, the code of
			// the held knife as Weapon and the code of the worn upper-body item as Fabric.
			var blood = Assert.Single(Marks(host, alice));
			Assert.Equal("blood", blood.Kind);
			Assert.Equal(bob.PlayerUID, blood.VictimUid);
			Assert.Equal("game:knife-flint", blood.Weapon);
			Assert.Equal("game:clothes-upperbody-shirt", blood.Fabric);
			// The stain is stored on the worn stack itself as the long attribute lhblood, separate
			// from the mark kept by the evidence system.
			Assert.True(shirt.Itemstack.Attributes.GetLong("lhblood") > 0);
			// The killer's watched attributes hold a hot-mark tree whose "blood" entry is an
			// expiry in milliseconds, so it must lie after the current time.
			Assert.True(alice.Entity.WatchedAttributes.GetTreeAttribute(LHHotMark.Tree).GetLong("blood") > LHEvidenceSystem.NowMs);
			// The onlooker gets a single mark of the witness kind, which names the victim; the
			// victim carries no mark at all.
			var seen = Assert.Single(Marks(host, carol));
			Assert.Equal(LHWitnessSystem.WitnessKind, seen.Kind);
			Assert.Equal(bob.PlayerUID, seen.VictimUid);
			Assert.Empty(Marks(host, eve));
			Assert.Empty(Marks(host, bob));
		}

		[Fact]
		public void SelfDefenceAndGivingUpLeaveNoMark()
		{
			using var host = Start();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			var carol = host.Join("Carol");
			var shirt = Wear(host, alice, "game:clothes-upperbody-shirt", EnumCharacterDressType.UpperBody);

			// Bob struck first: Alice kills him in self-defence.
			bob.Attack(alice.Entity);
			// Running one tick after the first blow lets it be recorded before the return attack,
			// which is what makes the later kill count as self-defence.
			host.Run(100);
			alice.TakeInHand("game:knife-flint");
			Kill(host, alice, bob);
			Assert.Empty(Marks(host, alice));
			Assert.False(shirt.Itemstack.Attributes.HasAttribute("lhblood"));
			Assert.Empty(Marks(host, carol));

			// Carol has given up: killing her leaves nothing either.
			// (A blow by another player clears the key, so her death comes from outside the damage pipeline.)
			carol.Entity.WatchedAttributes.SetLong(LHEvidenceDowned.GaveUpKey, LHEvidenceSystem.NowMs + 60000);
			// Die is called directly, with a damage source naming the would-be killer, so no blow
			// passes through the damage pipeline and the key stays set.
			carol.Entity.Die(EnumDespawnReason.Death, new DamageSource { SourceEntity = alice.Entity, Type = EnumDamageType.SlashingAttack });
			Assert.Empty(Marks(host, alice));
		}

		[Fact]
		public void CorpseOfTheVictimShowsWoundWeaponAndFabric()
		{
			using var host = Start("dead");
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			Wear(host, alice, "game:clothes-upperbody-shirt", EnumCharacterDressType.UpperBody);
			alice.TakeInHand("game:knife-flint");
			host.Run(100);

			Kill(host, alice, bob);
			host.Run(200);

			var corpse = host.Server.World.Entities.Values.Single(e => e.Code.Path == "playercorpse");
			// The corpse carries the evidence tree under AttrKey on the server; the lines below
			// check that the client's copy turns it into info text.
			Assert.NotNull(corpse.WatchedAttributes.GetTreeAttribute(LHEvidenceCorpseSystem.AttrKey));
			// The corpse is looked up on the killer's client by entity id, so the text checked is
			// the one the client would display.
			var copy = alice.Client.World.GetEntityById(corpse.EntityId);
			string text = copy.GetInfoText();
			string knife = new ItemStack(host.Server.World.GetItem(new AssetLocation("game:knife-flint"))).GetName();
			// The expected wound line is the wound kind that Wounds.Kind derives from the knife
			// still in the killer's hand, inserted into the corpse-wound line.
			Assert.Contains(L("evid-corpse-wound", L("evid-wound-" + Wounds.Kind(alice.Entity.RightHandItemSlot.Itemstack))), text);
			Assert.Contains(L("evid-corpse-weapon", knife), text);
			Assert.Contains(L("evid-slot-upperbody"), text);
		}

		[Fact]
		public void BloodStainedShirtShowsItsStageInTheTooltip()
		{
			using var host = Start();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			Wear(host, alice, "game:clothes-upperbody-shirt", EnumCharacterDressType.UpperBody);
			alice.TakeInHand("game:knife-flint");
			Kill(host, alice, bob);
			host.Run(200);

			// The client's copy of the worn shirt carries the stain into its tooltip.
			var slot = alice.ClientPlayer.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName)[(int)EnumCharacterDressType.UpperBody];
			var dsc = new StringBuilder();
			slot.Itemstack.Collectible.GetHeldItemInfo(slot, dsc, alice.Client.World, false);
			// evid-cloth-1 is the stage expected right after the kill; the stage is read from the
			// client's copy of the worn shirt.
			Assert.Contains(L("evid-cloth-1"), dsc.ToString());
		}

		[Fact]
		public void OwnStatusReachesTheOwnersHud()
		{
			using var host = Start();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");
			host.Run(200);
			// Before any mark exists, the owner's HUD shows no evidence panel.
			Assert.DoesNotContain(LhHud.Shown(bob.Client), IsEvidencePanel);

			host.Chat(alice, "/lhevid add Bob");
			host.Run(300);

			// After one mark is added, the panel shows for the marked player only, and not for the
			// admin who issued the command.
			Assert.Contains(LhHud.Shown(bob.Client), IsEvidencePanel);
			Assert.DoesNotContain(LhHud.Shown(alice.Client), IsEvidencePanel);
		}

		static bool IsEvidencePanel(Gui.Widgets.Framework.Widget w) => Texts(w).Contains(Lang.GetL("en", "lhinsignia:evid-self-counts", 1, 0));

		/// <summary>
		/// Walks the whole widget subtree and yields the Data string of each basic Text widget.
		/// </summary>
		static IEnumerable<string> Texts(Gui.Widgets.Framework.Widget w) => w.Walk().OfType<Gui.Widgets.Basic.Text>().Select(t => t.Data);

		[Fact]
		public void EvidCommandShowsAddsCoolsAndClears()
		{
			using var host = Start();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");

			host.Chat(alice, "/lhevid add Bob");
			host.Chat(alice, "/lhevid stench Bob");
			// Marks are kept in the order they were added: blood first, then stench.
			Assert.Equal(new[] { "blood", "stench" }, Marks(host, bob).Select(m => m.Kind));
			host.Chat(alice, "/lhevid show Bob");
			Assert.Contains(alice.Told, l => l.StartsWith("Bob: ") && l.Contains("blood") && l.Contains("stench"));

			// Cooling ends the hot phase: the stench (no cold life) is gone, the blood stays cold.
			host.Chat(alice, "/lhevid cool Bob");
			// Cooling drops the stench and keeps the blood, so exactly one mark remains, and it is
			// no longer hot.
			var cold = Assert.Single(Marks(host, bob));
			Assert.False(cold.IsHot(LHEvidenceSystem.NowMs));
			host.Chat(alice, "/lhevid clear Bob");
			Assert.Empty(Marks(host, bob));

			host.Chat(alice, "/lhevid show Nobody");
			// Both error replies are compared with their exact text, which the command sends as
			// fixed strings rather than through the language file.
			Assert.Contains("Нет игрока Nobody", alice.Told);
			host.Chat(alice, "/lhevid clear Bob");
			Assert.Contains("Нет улик у Bob", alice.Told);
			// Without controlserver the command is refused.
			host.Chat(bob, "/lhevid add Bob");
			Assert.Empty(Marks(host, bob));
		}

		static BlockPos Floor(GameHost.GameHost host, HostPlayer p, string code = "game:planks-oak")
		{
			var pos = p.Entity.Pos.AsBlockPos.DownCopy();
			host.Server.World.BlockAccessor.SetBlock(host.Server.World.GetBlock(new AssetLocation(code)).BlockId, pos);
			return pos;
		}

		static List<BlockPos> Splats(GameHost.GameHost host)
		{
			var list = new List<BlockPos>();
			// Only the box x 505 to 544, y 105 to 114, z 505 to 519 is scanned, so splats outside
			// it are not counted.
			for (int x = 505; x < 545; x++) for (int y = 105; y < 115; y++) for (int z = 505; z < 520; z++)
				if (host.Server.World.BlockAccessor.GetBlock(new BlockPos(x, y, z, 0)) is BlockLHBlood) list.Add(new BlockPos(x, y, z, 0));
			return list;
		}

		[Fact]
		public void BleedingPlayerLeavesSplatsThatExpireAndAreCapped()
		{
			using var host = Start();
			var bob = host.Join("Bob");
			var floor = Floor(host, bob);
			var health = bob.Entity.GetBehavior<EntityBehaviorHealth>();
			// A bleeding effect with 100 ticks left keeps the player bleeding for the rest of the
			// test.
			health.ActiveDoTEffects.Add(new DamageOverTimeEffect { EffectType = (int)EnumDamageOverTimeEffectType.Bleeding, TicksLeft = 100 });
			var lastDrop = (Dictionary<string, long>)typeof(LHBloodSystem).GetField("lastDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;

			// At most one drop in eight seconds: several ticks leave a single splat on the floor.
			host.Run(3000);
			var splat = Assert.Single(Splats(host));
			// The splat occupies the block above the floor, at the player's own block position.
			Assert.Equal(floor.UpCopy(), splat);
			// Eight seconds on, in the same place: a splat is no floor, so none goes above it.
			lastDrop.Clear();
			host.Run(1000);
			Assert.Single(Splats(host));

			// An expired splat is swept on the fifth tick.
			((BELHBlood)host.Server.World.BlockAccessor.GetBlockEntity(splat)).UntilMs = LHBloodSystem.NowUnix - 1;
			// Five seconds of ticks reach the sweep, which removes the splat whose UntilMs was
			// just set one unit into the past.
			host.Run(5000);
			Assert.Empty(Splats(host));

			// Twelve splats a player: the thirteenth drop erases the oldest.
			var first = bob.Entity.Pos.AsBlockPos;
			// Thirteen drops, each 2 blocks further along x on a fresh floor, so every drop lands
			// in its own spot.
			for (int i = 0; i < 13; i++)
			{
				bob.Entity.TeleportTo(new Vec3d(first.X + 0.5 + i * 2, first.Y, first.Z + 0.5));
				Floor(host, bob);
				lastDrop.Clear();   // eight seconds of the wall clock pass
				host.Run(1000);
			}
			Assert.Equal(12, Splats(host).Count);
			// With the cap at twelve, the thirteenth drop removes the first splat, which lay at
			// the start position.
			Assert.DoesNotContain(new BlockPos(first.X, first.Y, first.Z, 0), Splats(host));
		}

		static BlockPos Reinforced(GameHost.GameHost host, HostPlayer owner, BlockPos pos, string code = "game:planks-oak")
		{
			var ba = host.Server.World.BlockAccessor;
			ba.SetBlock(host.Server.World.GetBlock(new AssetLocation(code)).BlockId, pos);
			// Granite is placed under the reinforced block.
			ba.SetBlock(host.Server.World.GetBlock(new AssetLocation("game:rock-granite")).BlockId, pos.DownCopy());
			// The reinforcement is written straight into the server's dictionary with strength 2;
			// the key is a copy, a separate object from the position returned to the caller.
			host.Server.ModLoader.GetModSystem<ModSystemBlockReinforcement>().Reinforcements[pos.Copy()] =
				new BlockReinforcement { PlayerUID = owner.PlayerUID, LastPlayername = owner.PlayerName, Strength = 2 };
			return pos;
		}

		static void BreakThrough(GameHost.GameHost host, HostPlayer p, BlockPos pos)
		{
			// Breaking is repeated at most five times while the block is still planks or rock,
			// which wears a strength-2 reinforcement down; the loop stops once the block has
			// turned into debris or air.
			for (int i = 0; i < 5 && host.Server.World.BlockAccessor.GetBlock(pos).Code.Path.StartsWith("planks") | host.Server.World.BlockAccessor.GetBlock(pos).Code.Path.StartsWith("rock-"); i++) { p.BreakBlock(pos); host.Run(100); }
		}

		[Fact]
		public void BreakInLeavesChipsAndDebrisThatDropsItselfAndGoesAfterFourHours()
		{
			using var host = Start();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			var door = Reinforced(host, alice, new BlockPos(520, 110, 520, 0));

			BreakThrough(host, bob, door);

			var chips = Assert.Single(Marks(host, bob));
			// The chips mark names the block's owner as the victim and records the material, wood
			// for oak planks.
			Assert.Equal(("chips", "wood", alice.PlayerUID), (chips.Kind, chips.Material, chips.VictimUid));
			Assert.True(bob.Entity.WatchedAttributes.GetTreeAttribute(LHHotMark.Tree).HasAttribute("chips"));
			var ba = host.Server.World.BlockAccessor;
			// The broken block is replaced by a debris block whose path carries the material.
			Assert.Equal("breakdebris-wood", ba.GetBlock(door).Code.Path);
			var debris = (BELHDebris)ba.GetBlockEntity(door);

			// Broken, the debris drops itself with the time of the break-in.
			long at = debris.AtMs;
			bob.BreakBlock(door);
			var drop = host.Server.World.Entities.Values.OfType<EntityItem>().Single(e => e.Itemstack.Collectible.Code.Path == "breakdebris-wood");
			// When the debris is broken, its AtMs timestamp is copied onto the dropped item under
			// AtKey.
			Assert.Equal(at, drop.Itemstack.Attributes.GetLong(BELHDebris.AtKey));

			// Left alone, debris removes itself once four hours have passed.
			var door2 = Reinforced(host, alice, new BlockPos(530, 110, 530, 0));
			BreakThrough(host, bob, door2);
			((BELHDebris)ba.GetBlockEntity(door2)).AtMs = LHEvidenceSystem.NowMs - (long)(BELHDebris.Hours * 3_600_000) - 1000;
			host.Run(31_000);
			// Block id 0 means the debris has been removed, leaving air.
			Assert.Equal(0, ba.GetBlock(door2).BlockId);
		}

		[Fact]
		public void ChipsOnlyForForeignReinforcedBlocksAndOneHotMarkPerMaterial()
		{
			using var host = Start();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");

			// Own reinforced block, a plain block, a creative break: no evidence.
			BreakThrough(host, alice, Reinforced(host, alice, new BlockPos(520, 110, 520, 0)));
			var plain = new BlockPos(522, 110, 520, 0);
			host.Server.World.BlockAccessor.SetBlock(host.Server.World.GetBlock(new AssetLocation("game:planks-oak")).BlockId, plain);
			BreakThrough(host, bob, plain);
			bob.WorldData.CurrentGameMode = EnumGameMode.Creative;
			BreakThrough(host, bob, Reinforced(host, alice, new BlockPos(524, 110, 520, 0)));
			bob.WorldData.CurrentGameMode = EnumGameMode.Survival;
			Assert.Empty(Marks(host, alice));
			Assert.Empty(Marks(host, bob));

			// Two wooden doors give one hot wood mark; a stone wall adds a stone one.
			BreakThrough(host, bob, Reinforced(host, alice, new BlockPos(530, 110, 520, 0)));
			BreakThrough(host, bob, Reinforced(host, alice, new BlockPos(534, 110, 520, 0)));
			BreakThrough(host, bob, Reinforced(host, alice, new BlockPos(538, 110, 520, 0), "game:rock-granite"));
			Assert.Equal(new[] { "wood", "stone" }, Marks(host, bob).Select(m => m.Material));
			// Two wooden break-ins keep a single wood mark, and its X is 534, the second door, so
			// the existing mark is moved to the latest break-in instead of a second wood mark
			// being added.
			Assert.Equal(534, Marks(host, bob)[0].X);
		}

		[Fact]
		public void TakingFromAnotherPlayersCorpseLeavesStench()
		{
			using var host = Start("dead");
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			bob.TakeInHand("game:knife-flint");
			host.Run(100);
			// The dying player holds the knife, so the knife lands in the corpse's loose
			// inventory.
			host.Chat(bob, "/kill");
			host.Run(1200);

			var corpse = host.Server.World.Entities.Values.Single(e => e.Code.Path == "playercorpse");
			var loose = corpse.GetBehavior<Dead.EntityBehaviorDeadContents>().LooseInventory;
			// The looter opens the corpse inventory, empties slot 0, marks it dirty and takes the
			// stack, which is how the server sees an item taken from a corpse.
			alice.InventoryManager.OpenInventory(loose);
			var stack = loose[0].Itemstack;
			loose[0].Itemstack = null;
			loose.MarkSlotDirty(0);
			alice.InventoryManager.TryGiveItemstack(stack, true);
			host.Run(300);

			var stench = Assert.Single(Marks(host, alice));
			// The stench mark names the dead player as victim and the taken item's code as Weapon.
			Assert.Equal(("stench", bob.PlayerUID, "game:knife-flint"), (stench.Kind, stench.VictimUid, stench.Weapon));
		}

		[Fact]
		public void SearcherGetsTheFindingsOfABoundCaptive()
		{
			using var host = Start();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");
			host.Chat(alice, "/lhevid add Bob");
			// The bound flag plus the binder's UID under TiedKey make the player a captive whom
			// the binder may search.
			bob.Entity.WatchedAttributes.SetBool(LHBindSystem.BoundKey, true);
			bob.Entity.WatchedAttributes.SetString(LHBindSystem.TiedKey, alice.PlayerUID);
			host.Run(100);

			alice.Interact(bob.Entity);
			host.Run(200);
			var loot = alice.Client.OpenedDialogs.OfType<GuiDialogLHLoot>().Single();
			loot.Root.Find<LeatherTab>(t => t.Label == Lang.Get("lhinsignia:loot-tab-evidence")).Press();
			host.Run(300);

			string text = string.Join("\n", loot.Root.Walk().OfType<Gui.Rendering.Text.VtmlText>().Select(v => v.Vtml));
			// Only the part of evid-insp-blood before its first comma is compared, so the rest of
			// the line, which depends on its argument, does not matter.
			Assert.Contains(L("evid-insp-blood", "").Split(',')[0], text);
		}

		[Fact]
		public void MarksSurviveSaveAndLoadAndExpiredOnesArePruned()
		{
			byte[] saved;
			using (var host = Start())
			{
				var alice = host.Join("Alice", admin: true);
				var bob = host.Join("Bob");
				host.Chat(alice, "/lhevid add Bob");
				host.Chat(alice, "/lhevid stench Alice");
				host.Chat(alice, "/lhevid cool Alice");
				host.Save();
				// The evidence system's save data is stored under the lhinsignia-evidence key; its
				// bytes are placed into the fresh host before Start so they are loaded on startup.
				saved = host.Server.SaveGame.Data["lhinsignia-evidence"];
			}
			using var again = new GameHost.GameHost(HostTests.ModFolder(), typeof(ElbeVanModSystem).Assembly);
			again.Server.SaveGame.Data["lhinsignia-evidence"] = saved;
			again.Start();

			// No player joins the second host, so marks are read by UID string; the blood survives
			// the round trip.
			Assert.Equal("blood", Assert.Single(Ev(again).MarksOf("uid-bob")).Kind);
			// The cooled stench has no cold life, so it is pruned during the save and load.
			Assert.Empty(Ev(again).MarksOf("uid-alice"));
		}

		[Fact]
		public void MarksExpireByHotTimeAndByGameDay()
		{
			using var host = Start();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");
			host.Chat(alice, "/lhevid add Bob");
			host.Chat(alice, "/lhevid stench Bob");
			var marks = Marks(host, bob);

			// The hot time over: stench (no cold life) goes, blood turns cold.
			foreach (var m in marks) m.HotUntilMs = LHEvidenceSystem.NowMs - 1;
			Assert.Equal("blood", Assert.Single(Marks(host, bob)).Kind);
			// About fifteen seconds of ticks let the owner's HUD refresh to zero hot and one cold.
			host.Run(15_100);
			Assert.Contains(LhHud.Shown(bob.Client), w => Texts(w).Contains(Lang.GetL("en", "lhinsignia:evid-self-counts", 0, 1)));

			// Three weeks of the game calendar later the cold blood is gone too.
			host.Calendar.StartHours += LHEvidenceSystem.ColdDays * 24;
			Assert.Empty(Marks(host, bob));
		}

		[Fact]
		public void WitnessQuestionedWithLConsentsAndTestimonyIsListed()
		{
			using var host = Start();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			var carol = host.Join("Carol");
			alice.TakeInHand("game:knife-flint");
			Kill(host, alice, bob);
			host.Respawn(bob);
			host.Run(200);

			// Bob aims at the witness Carol and presses L; Carol is asked and presses L herself.
			bob.Entity.TeleportTo(new Vec3d(carol.Entity.Pos.X + 2, carol.Entity.Pos.Y, carol.Entity.Pos.Z));
			// The questioner stands 2 blocks from the witness and targets her entity; PressKey
			// returns true when the L press is handled.
			bob.CurrentEntitySelection = new EntitySelection { Entity = carol.Entity };
			Assert.True(bob.Client.Event.PressKey(GlKeys.L));
			host.Run(200);
			Assert.Contains(carol.Told, l => l.Contains(L("witness-ask", "Bob", 12)));
			carol.CurrentEntitySelection = null;
			carol.Client.Event.PressKey(GlKeys.L);
			host.Run(200);

			// The testimony mark is stored on the questioner, and its VictimUid holds the
			// witness's UID.
			var testimony = Assert.Single(Marks(host, bob), m => m.Kind == LHWitnessSystem.TestimonyKind);
			Assert.Equal(carol.PlayerUID, testimony.VictimUid);
			Assert.Contains(bob.Told, l => l.StartsWith(L("witness-testimony-head", "Carol")) && l.Contains(L("witness-saw-kill", "Bob")));
			Assert.Contains(L("witness-revealed", "Bob"), carol.Told);
			host.Chat(bob, "/lhtestimony");
			Assert.Contains(bob.Told, l => l.StartsWith("- Carol: " + L("witness-saw-kill", "Bob")));
			host.Chat(carol, "/lhtestimony");
			// The witness has taken no testimony herself, so /lhtestimony answers her with the
			// witness-none line.
			Assert.Contains(L("witness-none"), carol.Told);

			// Another mod reports a poisoning through the bridge: the victim carries it.
			LHCore.LHBridge.WitnessPoison(carol, "hemlock");
			// The poisoning reported through the bridge is recorded on the player passed in, with
			// the poison name stored as Weapon.
			Assert.Contains(Marks(host, carol), m => m.Kind == LHWitnessSystem.PoisonKind && m.Weapon == "hemlock");
		}

		/// <summary>
		/// Exactly one SealDialog must be open, or Single throws.
		/// </summary>
		static SealDialog SealDialogOf(HostPlayer p) => p.Client.OpenedDialogs.OfType<SealDialog>().Single(d => d.IsOpened());
		static Plate Button(SealDialog d, string key) => d.Root.Find<Plate>(b => b.Text == Lang.Get("lhinsignia:" + key));
		static ItemSlot Backpack(HostPlayer p, int i) => p.InventoryManager.GetOwnInventory(GlobalConstants.backpackInvClassName)[i];

		static void Give(GameHost.GameHost host, ItemSlot slot, string code, int n = 1)
		{
			slot.Itemstack = new ItemStack(host.Server.World.GetItem(new AssetLocation(code)), n);
			// MarkDirty sends the new stack to the client, which the dialog and the tooltips read
			// from.
			slot.MarkDirty();
		}

		[Fact]
		public void SealDialogSealsWithWaxBindsTheSealAndReleases()
		{
			using var host = Start();
			var alice = host.Join("Alice");
			alice.TakeInHand("lhinsignia:seal");
			Give(host, Backpack(alice, 0), "game:clothes-upperbody-shirt");
			Give(host, Backpack(alice, 1), "lhinsignia:sealingwax", 2);
			host.Run(100);

			// Right-clicking the block below while holding the seal opens the seal dialog.
			alice.Interact(alice.Entity.Pos.AsBlockPos.DownCopy());
			host.Run(400);
			var dlg = SealDialogOf(alice);
			Assert.True(Button(dlg, "seal-btn-on").Press());
			host.Run(400);

			var shirt = Backpack(alice, 0).Itemstack;
			Assert.Equal(alice.PlayerUID, SealMark.ActiveUid(shirt));
			// Sealing uses one piece of wax, leaving one of the two, and binds the unbound seal in
			// hand to the player who used it.
			Assert.Equal(1, Backpack(alice, 1).StackSize);
			Assert.Equal(alice.PlayerUID, alice.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetString("lhsealOwner"));
			Assert.Contains(L("seal-ok-on", shirt.GetName()), alice.Told);
			var dsc = new StringBuilder();
			var cslot = alice.ClientPlayer.InventoryManager.GetOwnInventory(GlobalConstants.backpackInvClassName)[0];
			cslot.Itemstack.Collectible.GetHeldItemInfo(cslot, dsc, alice.Client.World, false);
			Assert.Contains(L("sealmark-on", "Alice"), dsc.ToString());

			Assert.True(Button(dlg, "seal-btn-off").Press());
			host.Run(400);
			Assert.Null(SealMark.ActiveUid(shirt));
			// Releasing clears the active owner but leaves the mark in place in its off state.
			Assert.True(SealMark.Off(shirt));
		}

		[Fact]
		public void ForeignSealAndNoWaxAreRefused()
		{
			using var host = Start();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			var seal = bob.TakeInHand("lhinsignia:seal");
			// The seal is bound to another player before use, so the player holding it is not its
			// owner.
			seal.Attributes.SetString("lhsealOwner", alice.PlayerUID);
			seal.Attributes.SetString("lhsealOwnerName", "Alice");
			Give(host, Backpack(bob, 0), "game:clothes-upperbody-shirt");
			Give(host, Backpack(bob, 1), "lhinsignia:sealingwax");
			host.Run(100);

			// Alice's seal in Bob's hand: the dialog disables the button, the server refuses it.
			bob.Interact(bob.Entity.Pos.AsBlockPos.DownCopy());
			host.Run(400);
			var plate = Button(SealDialogOf(bob), "seal-btn-on");
			// The client disables the button and gives the not-owner text as the reason.
			Assert.Equal((false, L("seal-err-notowner")), (plate.Enabled, plate.Why));
			var seals = bob.Client.ModLoader.GetModSystem<LHSealSystem>();
			// The request goes straight to the server, past the disabled button, to show that the
			// server refuses it too: the shirt stays unsealed and the wax is untouched.
			seals.Send("seal", GlobalConstants.backpackInvClassName, 0, "game:clothes-upperbody-shirt");
			host.Run(300);
			Assert.Contains(bob.Told, l => l.Contains(L("seal-err-notowner")));
			Assert.Null(SealMark.Uid(Backpack(bob, 0).Itemstack));
			Assert.Equal(1, Backpack(bob, 1).StackSize);

			// Bob's own seal without wax.
			bob.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.RemoveAttribute("lhsealOwner");
			Backpack(bob, 1).Itemstack = null;
			Backpack(bob, 1).MarkDirty();
			host.Run(100);
			seals.Send("seal", GlobalConstants.backpackInvClassName, 0, "game:clothes-upperbody-shirt");
			host.Run(300);
			Assert.Contains(bob.Told, l => l.Contains(L("seal-err-nowax")));
			Assert.Null(SealMark.Uid(Backpack(bob, 0).Itemstack));
		}

		/// <summary>
		/// The order matches the glyph array in Press, so an index taken from a glyph selects its
		/// key; (dir + 2) % 4 picks the opposite key, for example index 0 (↑) becomes Down.
		/// </summary>
		static readonly GlKeys[] ArrowKeys = { GlKeys.Up, GlKeys.Right, GlKeys.Down, GlKeys.Left };

		/// <summary>Bob holds Alice's sealed shirt and a rasp in his left hand and starts filing: sneak and right-click.</summary>
		static HostPlayer StartFiling(GameHost.GameHost host)
		{
			var bob = host.Join("Bob");
			var shirt = bob.TakeInHand("game:clothes-upperbody-shirt");
			// The shirt is sealed with another player's UID and the current time before filing
			// starts.
			SealMark.Put(shirt, "uid-alice", "Alice", LHEvidenceSystem.NowMs);
			Give(host, bob.Entity.LeftHandItemSlot, "lhinsignia:rasp");
			host.Run(100);
			bob.Sneak(true);
			// Sneaking while right-clicking with the sealed item in hand and the rasp in the left
			// hand starts filing; PressMouse returns true when the click is taken.
			Assert.True(bob.Client.Event.PressMouse(EnumMouseButton.Right));
			host.Run(100);
			return bob;
		}

		/// <summary>Waits for the step's arrow on the HUD and presses it (or another arrow when wrong).</summary>
		static void Press(GameHost.GameHost host, HostPlayer p, bool right)
		{
			// Waits 800 ms for the step's arrow to appear on the HUD, then takes the first arrow
			// glyph found there.
			host.Run(800);
			string arrow = LhHud.Shown(p.Client).SelectMany(Texts).First(t => t is "↑" or "→" or "↓" or "←");
			int dir = Array.IndexOf(new[] { "↑", "→", "↓", "←" }, arrow);
			p.Client.Event.PressKey(ArrowKeys[right ? dir : (dir + 2) % 4]);
			host.Run(100);
		}

		[Fact]
		public void FilingASealOffCleanly()
		{
			using var host = Start();
			var bob = StartFiling(host);
			var shirt = bob.InventoryManager.ActiveHotbarSlot.Itemstack;

			for (int i = 0; i < LHSealSystem.Steps; i++) Press(host, bob, true);

			// A filing without errors leaves no seal tree on the shirt at all.
			Assert.Null(SealMark.Tree(shirt));
			Assert.Contains(L("seal-file-clean", shirt.GetName()), bob.Told);
			Assert.Equal(39, bob.Entity.LeftHandItemSlot.Itemstack.Collectible.GetRemainingDurability(bob.Entity.LeftHandItemSlot.Itemstack));
		}

		[Fact]
		public void FilingOutcomeFollowsTheErrorCount()
		{
			using var host = Start();
			// Two wrong keys: filed, with traces.
			var bob = StartFiling(host);
			var shirt = bob.InventoryManager.ActiveHotbarSlot.Itemstack;
			// The first two steps get the opposite key and the rest the right one, which gives two
			// errors and a filed seal with traces.
			for (int i = 0; i < LHSealSystem.Steps; i++) Press(host, bob, i >= 2);
			Assert.True(SealMark.Filed(shirt));
			Assert.Contains(L("seal-file-traces", shirt.GetName(), 2), bob.Told);

			// Idle: each step times out on the 100 ms tick; the third miss scratches the seal.
			SealMark.Put(shirt, "uid-alice", "Alice", LHEvidenceSystem.NowMs);
			bob.InventoryManager.ActiveHotbarSlot.MarkDirty();
			host.Run(500);
			Assert.True(bob.Client.Event.PressMouse(EnumMouseButton.Right));
			// Each of three steps is left to time out, with 250 ms of slack per step; three misses
			// scratch the seal and send the failure line.
			host.Run(3 * (LHSealSystem.StepMs + 250));
			Assert.True(SealMark.Scratched(shirt));
			Assert.Contains(L("seal-file-fail"), bob.Told);
		}
	}
}
