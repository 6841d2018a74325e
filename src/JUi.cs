/*
 * Small layout helpers for the loot window, built from the shared widget set. Each helper returns
 * a finished widget, so a window can be assembled from these parts.
 */
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Basic;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using Vintagestory.API.Common;
using VSGui = Gui;
using LHCore.Ui;

namespace ElbeVan;

/// <summary>
/// Every helper builds its widget fresh on each call and keeps no state.
/// </summary>
public static class JUi
{
	public static Widget Section(string caps, float width, string tip = null) =>
		W.Col(2, W.Tip(W.Caps(caps), tip), W.Rule(width));
	/// <summary>
	/// A null string becomes empty text, so a missing note still takes its width.
	/// </summary>
	public static Widget Note(string s, float width) => new SizedBox(width, null, new Text(s ?? "", T.Body(14, Pal.Muted)));
	public static Widget NoteC(string s, float width) => new SizedBox(width, null, new Text(s ?? "", T.Centered(T.Body(14, Pal.Muted))));
	/// <summary>
	/// An empty slot still shows the framed 48 by 48 cell, just with nothing inside it.
	/// </summary>
	public static Widget ItemCell(ItemStack st, string tip = null) => W.Tip(new Surface(Looks.Slot,
		new Padding(EdgeInsets.All(2), new SizedBox(48, 48,
			st == null ? null : new VSGui.Widgets.Inventory.ItemStackDisplay(st, 48, 48, 48, true)))), tip);
	/// <summary>
	/// The spacer pushes the left and right widgets apart to the two ends of the row.
	/// </summary>
	public static Widget Actions(float width, Widget left, Widget right) => new SizedBox(width, null,
		new Row(12, children: new[] { left, new Spacer(), right }));
}
