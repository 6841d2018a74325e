// Tests: evidence, witnesses and seals (issue 9) through the host: murder, corpse read-out, stained clothes, blood splats, break-in, corpse looting, own status, inspection, /lhevid, save and load, witnesses, seals and filing.
using System.Text;
using ElbeVan.Evidence;
using GameHost;
using LHCore.Ui;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace ElbeVan.Tests
{
	public class EvidenceTests
	{
		static GameHost.GameHost Start(params string[] mods)
		{
			var host = new GameHost.GameHost(HostTests.ModFolder(), typeof(ElbeVanModSystem).Assembly);
			foreach (var m in mods) host.EnabledMods.Add(m);
			return host.Start();
		}

		static LHEvidenceSystem Ev(GameHost.GameHost host) => host.Server.ModLoader.GetModSystem<LHEvidenceSystem>();
		static IReadOnlyList<EvMark> Marks(GameHost.GameHost host, HostPlayer p) => Ev(host).MarksOf(p.PlayerUID);
		static string L(string key, params object[] args) => Lang.GetL("en", "lhinsignia:" + key, args);

		static ItemSlot Wear(GameHost.GameHost host, HostPlayer p, string code, EnumCharacterDressType slot)
		{
			var s = p.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName)[(int)slot];
			s.Itemstack = new ItemStack(host.Server.World.GetItem(new AssetLocation(code)));
			return s;
		}

		/// <summary>Hits the victim with what the killer holds until the victim dies.</summary>
		static void Kill(GameHost.GameHost host, HostPlayer killer, HostPlayer victim)
		{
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
			var shirt = Wear(host, alice, "game:clothes-upperbody-shirt", EnumCharacterDressType.UpperBody);
			alice.TakeInHand("game:knife-flint");
			host.Run(100);

			Kill(host, alice, bob);
			host.Run(200);

			var blood = Assert.Single(Marks(host, alice));
			Assert.Equal("blood", blood.Kind);
			Assert.Equal(bob.PlayerUID, blood.VictimUid);
			Assert.Equal("game:knife-flint", blood.Weapon);
			Assert.Equal("game:clothes-upperbody-shirt", blood.Fabric);
			Assert.True(shirt.Itemstack.Attributes.GetLong("lhblood") > 0);
			Assert.True(alice.Entity.WatchedAttributes.GetTreeAttribute(LHHotMark.Tree).GetLong("blood") > LHEvidenceSystem.NowMs);
			var seen = Assert.Single(Marks(host, carol));
			Assert.Equal(LHWitnessSystem.WitnessKind, seen.Kind);
			Assert.Equal(bob.PlayerUID, seen.VictimUid);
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
			host.Run(100);
			alice.TakeInHand("game:knife-flint");
			Kill(host, alice, bob);
			Assert.Empty(Marks(host, alice));
			Assert.False(shirt.Itemstack.Attributes.HasAttribute("lhblood"));
			Assert.Empty(Marks(host, carol));

			// Carol has given up: killing her leaves nothing either.
			// (A blow by another player clears the key, so her death comes from outside the damage pipeline.)
			carol.Entity.WatchedAttributes.SetLong(LHEvidenceDowned.GaveUpKey, LHEvidenceSystem.NowMs + 60000);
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
			Assert.NotNull(corpse.WatchedAttributes.GetTreeAttribute(LHEvidenceCorpseSystem.AttrKey));
			var copy = alice.Client.World.GetEntityById(corpse.EntityId);
			string text = copy.GetInfoText();
			string knife = new ItemStack(host.Server.World.GetItem(new AssetLocation("game:knife-flint"))).GetName();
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
			Assert.Contains(L("evid-cloth-1"), dsc.ToString());
		}

		[Fact]
		public void OwnStatusReachesTheOwnersHud()
		{
			using var host = Start();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");
			host.Run(200);
			Assert.DoesNotContain(LhHud.Shown(bob.Client), IsEvidencePanel);

			host.Chat(alice, "/lhevid add Bob");
			host.Run(300);

			Assert.Contains(LhHud.Shown(bob.Client), IsEvidencePanel);
			Assert.DoesNotContain(LhHud.Shown(alice.Client), IsEvidencePanel);
		}

		static bool IsEvidencePanel(Gui.Widgets.Framework.Widget w) => Texts(w).Any(t => t.Contains(Lang.GetL("en", "lhinsignia:evid-self-counts", 1, 0)));

		static IEnumerable<string> Texts(object w)
		{
			if (w == null) yield break;
			foreach (var f in w.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
				.Concat(w.GetType().BaseType?.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public) ?? []))
			{
				var v = f.GetValue(w);
				if (v is string s) yield return s;
				else if (v is Gui.Widgets.Framework.Widget c) foreach (var t in Texts(c)) yield return t;
				else if (v is System.Collections.IEnumerable list and not string) foreach (var o in list) if (o is Gui.Widgets.Framework.Widget cw) foreach (var t in Texts(cw)) yield return t;
			}
		}

		[Fact]
		public void EvidCommandShowsAddsCoolsAndClears()
		{
			using var host = Start();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");

			host.Chat(alice, "/lhevid add Bob");
			host.Chat(alice, "/lhevid stench Bob");
			Assert.Equal(new[] { "blood", "stench" }, Marks(host, bob).Select(m => m.Kind));
			host.Chat(alice, "/lhevid show Bob");
			Assert.Contains(alice.Told, l => l.StartsWith("Bob: ") && l.Contains("blood") && l.Contains("stench"));

			// Cooling ends the hot phase: the stench (no cold life) is gone, the blood stays cold.
			host.Chat(alice, "/lhevid cool Bob");
			var cold = Assert.Single(Marks(host, bob));
			Assert.False(cold.IsHot(LHEvidenceSystem.NowMs));
			host.Chat(alice, "/lhevid clear Bob");
			Assert.Empty(Marks(host, bob));

			host.Chat(alice, "/lhevid show Nobody");
			Assert.Contains("Нет игрока Nobody", alice.Told);
			host.Chat(alice, "/lhevid clear Bob");
			Assert.Contains("Нет улик у Bob", alice.Told);
			// Without controlserver the command is refused.
			host.Chat(bob, "/lhevid add Bob");
			Assert.Empty(Marks(host, bob));
		}
	}
}
