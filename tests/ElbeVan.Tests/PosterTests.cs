// Tests: wanted posters (fill, view, hang, show on the wall), the war horn, wall lamps and accessory armour, run through the host.
using System.Text;
using ElbeVan.Wanted;
using GameHost;
using Gui.Widgets.Basic;
using Gui.Widgets.Gestures;
using Gui.Widgets.Input;
using Gui.Rendering;
using LHCore.Ui;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace ElbeVan.Tests
{
	public class PosterTests
	{
		// Players stand at the spawn (512.5, 110, 512.5) looking north (-Z); a wall north of them is in view.
		static readonly BlockPos Wall = new BlockPos(512, 110, 508, 0);
		static readonly BlockPos OnWall = new BlockPos(512, 110, 509, 0);

		static void PutBlock(GameHost.GameHost host, string code, BlockPos pos)
			=> host.Server.World.BlockAccessor.SetBlock(host.Server.World.GetBlock(new AssetLocation(code)).BlockId, pos);

		static ItemStack HoldFilled(GameHost.GameHost host, HostPlayer p, string name, int qty = 1)
		{
			var stack = p.TakeInHand("lhcoins:wantedposter", qty);
			new WantedData { Name = name, Crime = "Stole the mayor's goat", By = "Sheriff", Alive = 30, Dead = 5, AliveCoin = "gold" }.WriteTo(stack.Attributes);
			host.Run(100);
			return stack;
		}

		/// <summary>No step of the mod's code failed or logged an error or warning on any side (the Downed mod's absence aside).</summary>
		static void NoErrors(GameHost.GameHost host)
			=> Assert.DoesNotContain(host.LogLines, l => l.Contains(" Error] ") || (l.Contains(" Warning] ") && !l.Contains("Downed")) || l.Contains(" failed:"));

		static T Dialog<T>(HostPlayer p) => p.Client.OpenedDialogs.OfType<T>().SingleOrDefault();

		static List<EntityItem> Drops(GameHost.GameHost host) => host.Server.World.Entities.Values.OfType<EntityItem>().ToList();

		[Fact]
		public void FillingABlankPosterInTheEditorWritesTheCleanedDataOntoTheHeldPoster()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			alice.TakeInHand("lhcoins:wantedposter");
			host.Run(100);

			Assert.True(alice.Interact(new BlockPos(512, 109, 512, 0)));
			var editor = Dialog<GuiDialogWantedEditor>(alice);
			Assert.NotNull(editor);

			var fields = editor.Root.Walk().OfType<TextField>().ToList();
			fields[0].Type("  Black Bart ");
			fields[1].Type(new string('x', 150));
			fields[2].Type("12a3");
			editor.Root.Walk().OfType<Plate>().First(pl => pl.Tip == WantedData.CoinName("gold")).Press();
			// Looks: the hair from its dropdown, the skin colour from its swatch (the swatches come in the parts' order).
			editor.Root.Walk().OfType<Dropdown<string>>().Single().Pick("long");
			editor.Root.Walk().OfType<GestureDetector>().Where(g => g.OnTap != null).ElementAt(1).OnTap(new PointerEvent(0, 0));
			Assert.True(editor.Root.Walk().OfType<HoldPlate>().Single().Hold(900));
			host.Run(200);

			var held = alice.InventoryManager.ActiveHotbarSlot.Itemstack;
			var data = WantedData.From(held);
			Assert.Equal("Black Bart", data.Name);
			Assert.Equal(140, data.Crime.Length);
			Assert.Equal(123, data.Alive);
			Assert.Equal("gold", data.AliveCoin);
			Assert.Equal("Alice", data.By);
			// Only the parts the player may change: the underwear stays out.
			Assert.Equal("baseskin=skin2;eyecolor=brown;hairbase=long", data.PartsKey);
			Assert.Equal(1, held.StackSize);
			Assert.Equal("Wanted: Black Bart", held.Collectible.GetHeldItemName(held));
			Assert.Null(Dialog<GuiDialogWantedEditor>(alice));
			NoErrors(host);
		}

		[Fact]
		public void EditorRefusesWithoutANameOrWithoutABlankPosterInHand()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			alice.TakeInHand("lhcoins:wantedposter");
			host.Run(100);
			alice.Interact(new BlockPos(512, 109, 512, 0));
			var editor = Dialog<GuiDialogWantedEditor>(alice);

			// No name: the done plate is disabled with the noname reason, and the warning shows.
			var done = editor.Root.Walk().OfType<HoldPlate>().Single();
			Assert.False(done.Enabled);
			Assert.Equal(Lang.Get("lhcoins:wanted-error-noname"), done.Why);
			Assert.False(done.Hold(900));

			// A name, but the poster is no longer in hand: the noposter notice, nothing sent, the editor stays.
			editor.Root.Walk().OfType<TextField>().First().Type("Bart");
			alice.SelectHotbarSlot(1);
			host.Run(100);
			Assert.True(editor.Root.Walk().OfType<HoldPlate>().Single().Hold(900));
			host.Run(200);
			Assert.Contains(alice.Told, l => l.Contains(Lang.Get("lhcoins:wanted-error-noposter")));
			Assert.Same(editor, Dialog<GuiDialogWantedEditor>(alice));
			Assert.False(WantedData.IsFilled(alice.InventoryManager.GetHotbarInventory()[0].Itemstack));
			NoErrors(host);
		}

		[Fact]
		public void ServerCleansThePacketTakesOneFromAStackAndRefusesFilledOrNamelessPosters()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			alice.TakeInHand("lhcoins:wantedposter", 3);
			host.Run(100);
			var channel = alice.Client.Network.GetChannel(WantedClient.Channel);

			channel.SendPacket(new WantedSetPacket
			{
				Name = "Bart\nthe " + new string('b', 60), Crime = "goats", By = "Mallory", Alive = -5, Dead = 5_000_000,
				AliveCoin = "platinum", DeadCoin = "copper", Yaw = float.NaN, Parts = "hairbase=short;underwear=loincloth;wings=big;eyecolor=purple",
			});
			host.Run(200);

			// One blank poster stays in hand (two now); the filled one went to the next free slot.
			Assert.Equal(2, alice.InventoryManager.ActiveHotbarSlot.Itemstack.StackSize);
			Assert.False(WantedData.IsFilled(alice.InventoryManager.ActiveHotbarSlot.Itemstack));
			var data = WantedData.From(alice.InventoryManager.GetHotbarInventory()[1].Itemstack);
			Assert.Equal("Bart the " + new string('b', 31), data.Name);
			Assert.Equal("Alice", data.By);
			Assert.Equal((0, 1_000_000), (data.Alive, data.Dead));
			Assert.Equal(("silver", "copper"), (data.AliveCoin, data.DeadCoin));
			Assert.Equal((float)-Math.PI / 2, data.Yaw, 4);
			Assert.Equal("hairbase=short", data.PartsKey);

			// A nameless packet, and one while a filled poster is held, change nothing.
			channel.SendPacket(new WantedSetPacket { Name = "  ", Parts = "" });
			host.Run(200);
			Assert.Equal(2, alice.InventoryManager.ActiveHotbarSlot.Itemstack.StackSize);
			alice.SelectHotbarSlot(1);
			channel.SendPacket(new WantedSetPacket { Name = "Someone else", Parts = "" });
			host.Run(200);
			Assert.Equal(data.Name, WantedData.From(alice.InventoryManager.ActiveHotbarSlot.Itemstack).Name);
			NoErrors(host);
		}

		[Fact]
		public void FilledPosterInHandOpensTheViewerWithThePaintedSheet()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			HoldFilled(host, alice, "Black Bart");

			// A click on a top face does not hang it: the viewer opens.
			Assert.True(alice.Interact(new BlockPos(512, 109, 512, 0), BlockFacing.UP));
			var view = Dialog<GuiDialogWantedView>(alice);
			Assert.NotNull(view);
			var sheet = view.Root.Walk().OfType<PixelImage>().Single().Bitmap;
			Assert.Equal((540, 810), (sheet.Width, sheet.Height));

			// The paper texture lies under the corner; the name is inked in its band below the portrait frame.
			var paper = SKBitmap.Decode(Path.Combine(HostTests.ModFolder(), "assets/lhcoins/textures/gui/wantedpaper.png")).GetPixel(0, 0);
			var corner = sheet.GetPixel(2, 2);
			Assert.True(Math.Abs(corner.Red - paper.Red) < 8 && Math.Abs(corner.Green - paper.Green) < 8, $"{corner} vs {paper}");
			Assert.True(Inked(sheet, 314 * 1.5, 350 * 1.5) > 200);
			// Another name paints other pixels in that band.
			var other = CairoBitmap.Render(540, 810, ctx => PosterPainter.Paint(alice.Client, ctx, 0, 0, 1.5, new WantedData { Name = "Ann" }));
			Assert.NotEqual(Band(sheet, 470, 520), Band(other, 470, 520));

			view.TryClose();
			Assert.False(PixelPaint.Holds(sheet));
			NoErrors(host);
		}

		/// <summary>Dark ink pixels in the rows from y0 to y1.</summary>
		static int Inked(SKBitmap b, double y0, double y1)
		{
			int n = 0;
			for (int y = (int)y0; y < (int)y1; y++)
				for (int x = 0; x < b.Width; x++)
					if (b.GetPixel(x, y).Red < 90) n++;
			return n;
		}

		static string Band(SKBitmap b, int y0, int y1)
		{
			var sb = new StringBuilder();
			for (int y = y0; y < y1; y += 2)
				for (int x = 0; x < b.Width; x += 2) sb.Append(b.GetPixel(x, y).Red < 90 ? '#' : '.');
			return sb.ToString();
		}

		[Fact]
		public void PosterHangsOnAWallFaceAndComesDownWithItsData()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			PutBlock(host, "game:rock-granite", Wall);
			HoldFilled(host, alice, "Black Bart");

			Assert.True(alice.Interact(Wall, BlockFacing.SOUTH));
			host.Run(100);

			var ba = host.Server.World.BlockAccessor;
			Assert.Equal("wantedposter-south", ba.GetBlock(OnWall).Code.Path);
			Assert.Equal("Black Bart", ba.GetBlockEntity<BlockEntityWantedPoster>(OnWall).Data.Name);
			Assert.Equal("Black Bart", alice.Client.World.BlockAccessor.GetBlockEntity<BlockEntityWantedPoster>(OnWall).Data.Name);
			Assert.Null(alice.InventoryManager.ActiveHotbarSlot.Itemstack);
			Assert.Contains(host.Server.World.Sounds, s => s.StartsWith("game:block/cloth@512,110,509"));
			var block = ba.GetBlock(OnWall);
			Assert.Equal("Wanted: Black Bart", block.GetPlacedBlockName(host.Server.World, OnWall));
			string info = block.GetPlacedBlockInfo(host.Server.World, OnWall, alice);
			Assert.Contains("Crime: Stole the mayor's goat", info);
			Assert.Contains("Alive: 30 gold coins", info);
			Assert.Contains("Posted by Sheriff", info);

			// A right-click on the hung poster opens the viewer.
			alice.Interact(OnWall, BlockFacing.SOUTH);
			Assert.NotNull(Dialog<GuiDialogWantedView>(alice));

			// Broken, it gives the filled poster back.
			Assert.True(alice.BreakBlock(OnWall));
			var drop = Assert.Single(Drops(host));
			Assert.Equal("Black Bart", WantedData.From(drop.Itemstack).Name);
			Assert.Equal(0, ba.GetBlock(OnWall).BlockId);
			NoErrors(host);
		}

		[Fact]
		public void HangingChecksTheWallAndThePosterFallsWhenItsWallGoes()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var ba = host.Server.World.BlockAccessor;

			// No wall to attach to (a click on air): the viewer opens instead.
			HoldFilled(host, alice, "Bart");
			alice.Interact(Wall, BlockFacing.SOUTH);
			Assert.Equal(0, ba.GetBlock(OnWall).BlockId);
			Assert.NotNull(Dialog<GuiDialogWantedView>(alice));

			// The place in front of the wall is taken: no hanging either.
			PutBlock(host, "game:rock-granite", Wall);
			PutBlock(host, "game:rock-granite", OnWall);
			alice.Interact(Wall, BlockFacing.SOUTH);
			Assert.Equal("rock-granite", ba.GetBlock(OnWall).Code.Path);
			Assert.NotNull(alice.InventoryManager.ActiveHotbarSlot.Itemstack);

			// In creative the poster hangs and stays in hand; pick-block gives its data.
			PutBlock(host, "air", OnWall);
			alice.WorldData.CurrentGameMode = EnumGameMode.Creative;
			alice.Interact(Wall, BlockFacing.SOUTH);
			Assert.NotNull(alice.InventoryManager.ActiveHotbarSlot.Itemstack);
			Assert.Equal("Bart", WantedData.From(ba.GetBlock(OnWall).OnPickBlock(host.Server.World, OnWall)).Name);

			// The wall broken: the poster breaks itself and drops.
			alice.BreakBlock(Wall);
			Assert.Equal(0, ba.GetBlock(OnWall).BlockId);
			Assert.Contains(Drops(host), d => WantedData.From(d.Itemstack)?.Name == "Bart");
			NoErrors(host);
		}

		[Fact]
		public void HungPostersDrawOneSharedSheetTextureReleasedWhenTheLastGoes()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			alice.WorldData.CurrentGameMode = EnumGameMode.Creative;
			var wall2 = Wall.AddCopy(BlockFacing.EAST);
			var onWall2 = OnWall.AddCopy(BlockFacing.EAST);
			PutBlock(host, "game:rock-granite", Wall);
			PutBlock(host, "game:rock-granite", wall2);
			HoldFilled(host, alice, "Black Bart");
			alice.Interact(Wall, BlockFacing.SOUTH);
			alice.Interact(wall2, BlockFacing.SOUTH);
			host.Run(200);

			var render = alice.Client.Render;
			Assert.Equal(2, alice.Client.Event.Renderers[EnumRenderStage.Opaque].OfType<WantedRenderer>().Count());
			var sheet = Assert.Single(render.Textures.Values, t => t.Source == "cairo" && t.Width == 720);
			Assert.Equal(1080, sheet.Height);
			Assert.Equal(2, render.Frame.Count(d => d.Kind == "mesh" && d.TextureId == sheet.Id));

			alice.BreakBlock(OnWall);
			host.Run(100);
			Assert.Single(alice.Client.Event.Renderers[EnumRenderStage.Opaque].OfType<WantedRenderer>());
			Assert.Contains(sheet.Id, render.Textures.Keys);

			alice.BreakBlock(onWall2);
			host.Run(100);
			Assert.Empty(alice.Client.Event.Renderers[EnumRenderStage.Opaque].OfType<WantedRenderer>());
			Assert.DoesNotContain(sheet.Id, render.Textures.Keys);
			NoErrors(host);
		}

		[Fact]
		public void WarHornBlowsTheCallOrWithShiftTheAlarmToPlayersInRange()
		{
			using var host = HostTests.StartHost();
			var horatio = host.Join("Horatio");
			var bob = host.Join("Bob");
			horatio.TakeInHand("lhinsignia:warhorn");
			host.Run(100);

			Assert.True(horatio.Interact(new BlockPos(512, 109, 512, 0)));
			host.Run(2000);
			string call = Lang.GetL("en", "lhinsignia:horn-call-heard", "Horatio");
			Assert.Contains(call, bob.Told);
			Assert.Contains(call, horatio.Told);
			Assert.Equal(2, host.Server.World.Sounds.Count(s => s.StartsWith("lhinsignia:sounds/item/horn-call@512.5,111.2,512.5")));

			// The alarm's own 10 s cooldown counts from the call.
			host.Run(8000);
			horatio.Sneak(true);
			horatio.Interact(new BlockPos(512, 109, 512, 0));
			host.Run(6000);
			Assert.Contains(Lang.GetL("en", "lhinsignia:horn-alarm-heard", "Horatio"), bob.Told);
			Assert.Equal(7, host.Server.World.Sounds.Count(s => s.StartsWith("lhinsignia:sounds/item/horn-call@")));
			NoErrors(host);
		}

		[Fact]
		public void WarHornRefusesASecondBlowWithinTheCooldownAndReachesOnlyPlayersInRange()
		{
			using var host = HostTests.StartHost();
			var hilda = host.Join("Hilda");
			var near = host.Join("Near");
			var far = host.Join("Far");
			far.Entity.TeleportTo(new Vec3d(512.5 + 200, 110, 512.5));
			hilda.TakeInHand("lhinsignia:warhorn");
			host.Run(100);
			string call = Lang.GetL("en", "lhinsignia:horn-call-heard", "Hilda");

			hilda.Interact(new BlockPos(512, 109, 512, 0));
			host.Run(4000);
			hilda.Interact(new BlockPos(512, 109, 512, 0));
			host.Run(1500);
			Assert.Equal(1, near.Told.Count(l => l == call));
			Assert.DoesNotContain(call, far.Told);

			// Past the 6 s cooldown it sounds again.
			host.Run(1000);
			hilda.Interact(new BlockPos(512, 109, 512, 0));
			host.Run(100);
			Assert.Equal(2, near.Told.Count(l => l == call));
			NoErrors(host);
		}

		[Fact]
		public void WallLampHangsOnTheWallItWasPlacedAgainstAndDropsTheNorthVariant()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			PutBlock(host, "game:rock-granite", Wall);
			alice.TakeInHand("lhinsignia:walllamp-north", 2);
			host.Run(100);

			// Against the wall's east face: the lamp hangs on its west side.
			var lamp = Wall.AddCopy(BlockFacing.EAST);
			Assert.True(alice.PlaceBlock(lamp, BlockFacing.EAST));
			var ba = host.Server.World.BlockAccessor;
			Assert.Equal("walllamp-west", ba.GetBlock(lamp).Code.Path);

			Assert.True(alice.BreakBlock(lamp));
			Assert.Equal("walllamp-north", Assert.Single(Drops(host)).Itemstack.Collectible.Code.Path);
			NoErrors(host);
		}

		[Fact]
		public void WallLampTriesTheLookedAtWallThenTheOthersThenStandsFree()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			alice.WorldData.CurrentGameMode = EnumGameMode.Creative;
			alice.TakeInHand("lhinsignia:walllamp-north");
			host.Run(100);
			var ba = host.Server.World.BlockAccessor;

			// A top-face click with a wall ahead (east of the player, the look direction from it): the east wall.
			var a = new BlockPos(515, 110, 512, 0);
			PutBlock(host, "game:rock-granite", a.AddCopy(BlockFacing.EAST));
			alice.PlaceBlock(a, BlockFacing.UP);
			Assert.Equal("walllamp-east", ba.GetBlock(a).Code.Path);

			// Looking south with no wall there, one to the west: that one.
			var b = new BlockPos(515, 110, 520, 0);
			PutBlock(host, "game:rock-granite", b.AddCopy(BlockFacing.WEST));
			alice.PlaceBlock(b, BlockFacing.UP);
			Assert.Equal("walllamp-west", ba.GetBlock(b).Code.Path);

			// No wall at all: free-standing, facing the look direction.
			var c = new BlockPos(512, 110, 505, 0);
			alice.PlaceBlock(c, BlockFacing.UP);
			Assert.Equal("walllamp-north", ba.GetBlock(c).Code.Path);
			NoErrors(host);
		}

		static ItemSlot Wear(HostPlayer p, string code, EnumCharacterDressType slot)
		{
			var inv = p.InventoryManager.GetOwnInventory("character");
			var s = inv[(int)slot];
			s.Itemstack = new ItemStack((CollectibleObject)p.Entity.World.GetItem(new AssetLocation(code)));
			s.MarkDirty();
			return s;
		}

		static float Health(HostPlayer p) => p.Entity.GetBehavior<EntityBehaviorHealth>().Health;

		[Fact]
		public void AccessoryTakesAHitInItsBandAndWears()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			var amulet = Wear(alice, "lhinsignia:amulet-iron", EnumCharacterDressType.Neck);
			bob.TakeInHand("game:knife-flint");
			// A level blow lands at 1.5, in the amulet's band (1.2..1.7 above the feet).
			bob.Entity.Pos.Yaw = (float)(Math.PI / 2);
			host.Run(100);

			float before = Health(alice);
			Assert.True(bob.Attack(alice.Entity));
			// 1.5 damage less 0.5 flat, then 20% off.
			Assert.Equal(before - 0.8f, Health(alice), 3);
			Assert.True(amulet.Itemstack.Collectible.GetRemainingDurability(amulet.Itemstack) < 200);
			NoErrors(host);
		}

		[Fact]
		public void AccessoryGivesNothingOutsideItsBandOrUnderDisallowedBodyArmour()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var bob = host.Join("Bob");
			var amulet = Wear(alice, "lhinsignia:amulet-iron", EnumCharacterDressType.Neck);
			bob.TakeInHand("game:knife-flint");
			bob.Entity.Pos.Yaw = (float)(Math.PI / 2);
			bob.Entity.Pos.Pitch = -0.5f;
			host.Run(100);

			// A blow aimed low lands below the band.
			float before = Health(alice);
			bob.Attack(alice.Entity);
			Assert.Equal(before - 1.5f, Health(alice), 3);

			// Level, but under chain armour the amulet gives nothing.
			bob.Entity.Pos.Pitch = 0;
			Wear(alice, "game:armor-body-chain-iron", EnumCharacterDressType.ArmorBody);
			before = Health(alice);
			bob.Attack(alice.Entity);
			Assert.Equal(before - 1.5f, Health(alice), 3);
			Assert.Equal(200, amulet.Itemstack.Collectible.GetRemainingDurability(amulet.Itemstack));
			NoErrors(host);
		}

		[Fact]
		public void BodyArmourPutOnOverAnAccessoryIsTakenOffAgain()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			Wear(alice, "lhinsignia:amulet-iron", EnumCharacterDressType.Neck);
			host.Run(300);

			var body = Wear(alice, "game:armor-body-chain-iron", EnumCharacterDressType.ArmorBody);
			host.Run(300);

			Assert.Null(body.Itemstack);
			// Not into the hand: the next free hotbar slot.
			Assert.Equal("armor-body-chain-iron", alice.InventoryManager.GetHotbarInventory()[1].Itemstack?.Collectible.Code.Path);
			Assert.NotNull(alice.InventoryManager.GetOwnInventory("character")[(int)EnumCharacterDressType.Neck].Itemstack);
			Assert.Contains(alice.Told, l => l.Contains(Lang.Get("lhinsignia:acc-body-error")));
			NoErrors(host);
		}

		[Fact]
		public void AccessoryPutOnUnderDisallowedArmourGoesToTheBackpackOrTheGround()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			Wear(alice, "game:armor-body-chain-iron", EnumCharacterDressType.ArmorBody);
			host.Run(300);
			// Hotbar full but for the hand and the off hand: the accessory goes to the backpack.
			var hotbar = alice.InventoryManager.GetHotbarInventory();
			for (int i = 1; i < hotbar.Count - 1; i++) hotbar[i].Itemstack = new ItemStack(host.Server.World.GetItem(new AssetLocation("game:knife-flint")));

			var neck = Wear(alice, "lhinsignia:amulet-iron", EnumCharacterDressType.Neck);
			host.Run(300);
			Assert.Null(neck.Itemstack);
			Assert.Equal("amulet-iron", alice.InventoryManager.GetOwnInventory("backpack")[0].Itemstack?.Collectible.Code.Path);
			Assert.Contains(alice.Told, l => l.Contains(Lang.Get("lhinsignia:acc-wear-error")));

			// Nowhere to put it: dropped, marked as the player's.
			foreach (var s in alice.InventoryManager.GetOwnInventory("backpack")) s.Itemstack ??= new ItemStack(host.Server.World.GetItem(new AssetLocation("game:knife-flint")));
			Wear(alice, "lhinsignia:amulet-iron", EnumCharacterDressType.Neck);
			host.Run(300);
			var drop = Assert.Single(Drops(host));
			Assert.Equal("amulet-iron", drop.Itemstack.Collectible.Code.Path);
			Assert.Equal(alice.PlayerUID, drop.WatchedAttributes.GetString("byPlayerUid"));
			NoErrors(host);
		}

		[Fact]
		public void AccessoryTooltipShowsItsProtectionAsPercentages()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice");
			var stack = alice.TakeInHand("lhinsignia:amulet-iron");
			host.Run(100);

			var dsc = new StringBuilder();
			var slot = alice.ClientPlayer.InventoryManager.ActiveHotbarSlot;
			slot.Itemstack.Collectible.GetHeldItemInfo(slot, dsc, alice.Client.World, false);

			Assert.Contains(Lang.Get("lhinsignia:acc-protection", 2, 0.5f, 20, 100), dsc.ToString());
			Assert.Contains(Lang.Get("lhinsignia:acc-under"), dsc.ToString());
			NoErrors(host);
		}
	}
}
