// Stand-in for the game engine's host: grid crafting by the recipes in assets/<domain>/recipes/grid (the mod's and the vanilla folder's), as the game's crafting grid applies them.
using Newtonsoft.Json.Linq;

namespace GameHost
{
	/// <summary>A grid recipe: its pattern (rows of ingredient letters, space or _ for an empty cell), the ingredients by letter and the output.</summary>
	public class HostGridRecipe : IRecipeBase
	{
		public int Width, Height;
		public string[] Rows;
		public Dictionary<char, JObject> Ingredients = new();
		public JObject Output;
		public AssetLocation OutputCode => new AssetLocation((string)Output["code"]);

		/// <summary>Every grid recipe under the mod's and the vanilla folder's assets, in file order.</summary>
		internal static List<HostGridRecipe> All(GameHost host)
		{
			var list = new List<HostGridRecipe>();
			foreach (string folder in new[] { host.VanillaFolder, host.ModFolder })
			{
				string root = System.IO.Path.Combine(folder ?? "", "assets");
				if (!Directory.Exists(root)) continue;
				foreach (string dir in Directory.GetDirectories(root).Select(d => System.IO.Path.Combine(d, "recipes", "grid")).Where(Directory.Exists))
					foreach (string file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
					{
						var json = JToken.Parse(File.ReadAllText(file), new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
						foreach (JObject r in json is JArray arr ? arr.OfType<JObject>() : new[] { (JObject)json }) list.Add(Parse(r));
					}
			}
			return list;
		}

		static HostGridRecipe Parse(JObject r)
		{
			var recipe = new HostGridRecipe { Width = (int?)r["width"] ?? 3, Height = (int?)r["height"] ?? 3, Output = (JObject)r["output"] };
			string pattern = (string)r["ingredientPattern"] ?? "";
			recipe.Rows = pattern.Contains(',') || pattern.Contains('\t') ? pattern.Split(',', '\t')
				: Enumerable.Range(0, recipe.Height).Select(i => pattern.Substring(Math.Min(pattern.Length, i * recipe.Width), Math.Clamp(pattern.Length - i * recipe.Width, 0, recipe.Width))).ToArray();
			foreach (var p in ((JObject)r["ingredients"])?.Properties() ?? Enumerable.Empty<JProperty>()) recipe.Ingredients[p.Name[0]] = (JObject)p.Value;
			return recipe;
		}

		/// <summary>The ingredient of the cell, null for an empty one.</summary>
		JObject Cell(int row, int col)
			=> row < Rows.Length && col < Rows[row].Length && Ingredients.TryGetValue(Rows[row][col], out var ing) ? ing : null;

		/// <summary>Whether the stack is the ingredient: its type and code (wildcards allowed), at least its quantity.</summary>
		internal static bool Matches(JObject ing, ItemStack stack)
		{
			if (stack?.Collectible?.Code == null || ((string)ing["type"] == "block") != stack.Collectible is Block) return false;
			var code = new AssetLocation((string)ing["code"]);
			return code.Domain == stack.Collectible.Code.Domain && HostAssets.WildcardMatch(code.Path, stack.Collectible.Code.Path, code.Domain)
				&& stack.StackSize >= ((int?)ing["quantity"] ?? 1);
		}

		/// <summary>The ingredient of each of the nine grid slots where the recipe fits the grid at some offset (slots outside it empty); null when it fits nowhere.</summary>
		internal JObject[] Match(ItemSlot[] grid)
		{
			for (int top = 0; top + Height <= 3; top++)
				for (int left = 0; left + Width <= 3; left++)
				{
					var cells = new JObject[9];
					bool ok = true;
					for (int i = 0; i < 9 && ok; i++)
					{
						int r = i / 3 - top, c = i % 3 - left;
						cells[i] = r >= 0 && r < Height && c >= 0 && c < Width ? Cell(r, c) : null;
						ok = cells[i] == null ? grid[i].Empty : Matches(cells[i], grid[i].Itemstack);
					}
					if (ok) return cells;
				}
			return null;
		}

		/// <summary>Where the recipe's cells go on an empty grid: the top-left placement.</summary>
		internal JObject[] Layout() => Enumerable.Range(0, 9).Select(i => i / 3 < Height && i % 3 < Width ? Cell(i / 3, i % 3) : null).ToArray();
	}

	public partial class HostPlayer
	{
		IInventory Grid => InventoryManager.GetOwnInventory(GlobalConstants.craftingInvClassName);

		/// <summary>
		/// Crafts what lies in the crafting grid (slots 0-8, three by three) by the first grid recipe it matches, as the game's grid
		/// does: the output stack in slot 9, the output collectible's OnCreatedByCrafting(the nine input slots, the output slot, the
		/// recipe), then each ingredient used up (a tool ingredient stays and wears by one), and the output given to the player
		/// (left in slot 9 when there is no room). Returns the output, or null when no recipe matches.
		/// </summary>
		public ItemStack CraftGrid()
		{
			var grid = Grid;
			var inputs = Enumerable.Range(0, 9).Select(i => grid[i]).ToArray();
			var world = host.Server.World;
			foreach (var recipe in HostGridRecipe.All(host))
			{
				var cells = recipe.Match(inputs);
				if (cells == null) continue;
				var code = recipe.OutputCode;
				CollectibleObject made = (string)recipe.Output["type"] == "block" ? world.GetBlock(code) : world.GetItem(code);
				if (made == null) { host.Server.Logger.Warning("Grid recipe output {0}: no such collectible", code); continue; }
				var output = grid[9];
				output.Itemstack = new ItemStack(made, (int?)recipe.Output["quantity"] ?? 1);
				host.Server.Guard("OnCreatedByCrafting " + code, () => made.OnCreatedByCrafting(inputs, output, recipe));
				for (int i = 0; i < 9; i++)
				{
					if (cells[i] == null) continue;
					var slot = inputs[i];
					if ((bool?)cells[i]["isTool"] == true) slot.Itemstack.Collectible.DamageItem(world, Entity, slot, 1, true);
					else slot.TakeOut((int?)cells[i]["quantity"] ?? 1);
					slot.MarkDirty();
				}
				var stack = output.Itemstack;
				if (stack != null && InventoryManager.TryGiveItemstack(stack, true)) output.Itemstack = null;
				output.MarkDirty();
				return stack;
			}
			return null;
		}

		/// <summary>
		/// Crafts the item or block with this output code from what the player carries: the first recipe for it has its ingredients
		/// taken from the hotbar and backpack and laid into the grid, <see cref="CraftGrid"/> crafts, and whatever stays in the grid
		/// (tools) goes back to the player. Returns the output, or null when there is no recipe or an ingredient is missing.
		/// </summary>
		public ItemStack Craft(string outputCode)
		{
			var recipe = HostGridRecipe.All(host).FirstOrDefault(r => r.OutputCode.Equals(new AssetLocation(outputCode)));
			if (recipe == null) return null;
			var grid = Grid;
			var carried = InventoryManager.GetHotbarInventory().Concat(InventoryManager.GetOwnInventory(GlobalConstants.backpackInvClassName)).ToList();
			var layout = recipe.Layout();
			bool complete = true;
			for (int i = 0; i < 9 && complete; i++)
			{
				if (layout[i] == null) continue;
				var from = carried.FirstOrDefault(s => HostGridRecipe.Matches(layout[i], s.Itemstack));
				if (from == null) { complete = false; break; }
				grid[i].Itemstack = from.TakeOut((int?)layout[i]["quantity"] ?? 1);
				from.MarkDirty();
			}
			var made = complete ? CraftGrid() : null;
			for (int i = 0; i < 9; i++)
				if (grid[i].Itemstack is ItemStack left && InventoryManager.TryGiveItemstack(left, true)) grid[i].Itemstack = null;
			return made;
		}
	}
}
