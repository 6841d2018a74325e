// Stand-in for the game engine's Cairo helpers on the client: text drawn with line breaking into a box, and a PNG asset loaded into a Cairo image surface.
namespace Vintagestory.API.Client
{
	/// <summary>Draws text with Cairo, broken into lines that fit a width.</summary>
	public partial class TextDrawUtil
	{
		/// <summary>
		/// Breaks the text into lines at spaces (a word wider than the box stands on a line of its own), draws each line with the
		/// font from posY down, centred in the box or from posX, and returns the height used: the font's line height per line.
		/// </summary>
		public double AutobreakAndDrawMultilineTextAt(Context ctx, CairoFont font, string text, double posX, double posY, double boxWidth, EnumTextOrientation orientation)
		{
			font.SetupContext(ctx);
			var lines = new List<string>();
			foreach (string para in (text ?? "").Replace("\r", "").Split('\n'))
			{
				string line = "";
				foreach (string word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				{
					string longer = line.Length == 0 ? word : line + " " + word;
					if (line.Length > 0 && ctx.TextExtents(longer).XAdvance > boxWidth) { lines.Add(line); line = word; }
					else line = longer;
				}
				lines.Add(line);
			}
			FontExtents fe = ctx.FontExtents;
			for (int i = 0; i < lines.Count; i++)
			{
				double w = ctx.TextExtents(lines[i]).XAdvance;
				double x = orientation == EnumTextOrientation.Center ? posX + (boxWidth - w) / 2 : posX;
				ctx.MoveTo(x, posY + i * fe.Height + fe.Ascent);
				ctx.ShowText(lines[i]);
			}
			return lines.Count * fe.Height;
		}
	}

	public static partial class GuiElement
	{
		/// <summary>
		/// The PNG asset (its path under "textures/") as a Cairo image surface, its alpha multiplied by mulAlpha/255;
		/// a missing or unreadable file throws.
		/// </summary>
		public static ImageSurface getImageSurfaceFromAsset(ICoreClientAPI capi, AssetLocation textureLoc, int mulAlpha)
		{
			string path = textureLoc.Path.StartsWith("textures/") ? textureLoc.Path : "textures/" + textureLoc.Path;
			string file = (capi as GameHost.ClientApi)?.AssetFile(new AssetLocation(textureLoc.Domain, path))
				?? throw new FileNotFoundException("no texture asset " + textureLoc);
			using var bmp = SKBitmap.Decode(file) ?? throw new InvalidDataException("not a PNG: " + file);
			var surface = new ImageSurface(Format.Argb32, bmp.Width, bmp.Height);
			surface.Flush();
			var row = new byte[surface.Stride];
			for (int y = 0; y < bmp.Height; y++)
			{
				for (int x = 0; x < bmp.Width; x++)
				{
					SKColor c = bmp.GetPixel(x, y);
					int a = c.Alpha * Math.Clamp(mulAlpha, 0, 255) / 255;
					// Cairo's ARGB32 is premultiplied, B G R A in memory.
					row[x * 4] = (byte)(c.Blue * a / 255); row[x * 4 + 1] = (byte)(c.Green * a / 255);
					row[x * 4 + 2] = (byte)(c.Red * a / 255); row[x * 4 + 3] = (byte)a;
				}
				System.Runtime.InteropServices.Marshal.Copy(row, 0, surface.DataPtr + y * surface.Stride, surface.Stride);
			}
			surface.MarkDirty();
			return surface;
		}
	}
}
