/*
 * Paints the tray's WinForms context menu with colours taken from the WPF application's brush
 * resources. Apply sets the menu's base colours, font and item padding, while the renderer and its
 * colour table supply the rest whenever the menu paints.
 */
using System.Drawing;
using System.Windows.Forms;
using Wpf = System.Windows;
using Wpfm = System.Windows.Media;

namespace Lanlevex.Companion;

/// The tray menu in the app's own palette, read from the live resource
/// dictionary.
internal sealed class TrayRenderer : ToolStripProfessionalRenderer
{
	public TrayRenderer() : base(new Colors()) => RoundedEdges = false;

	private static Color Themed(string key)
	{
		// A missing key, or a resource that is not a SolidColorBrush, falls back to gray; the
		// alpha channel is dropped, so every returned colour is opaque.
		var c = (Wpf.Application.Current.Resources[key] as Wpfm.SolidColorBrush)?.Color ?? Wpfm.Colors.Gray;
		return Color.FromArgb(c.R, c.G, c.B);
	}

	/// colours, font and padding for the menu and each of its items.
	public static void Apply(ContextMenuStrip menu)
	{
		menu.BackColor = Themed("Card2");
		menu.ShowImageMargin = false;
		menu.Font = new Font("Segoe UI", 9.5f);
		// Only top-level items are styled here, and the enabled state is read once, so
		// OnRenderItemText makes the same choice again at paint time.
		foreach (ToolStripItem item in menu.Items) {
			item.ForeColor = Themed(item.Enabled ? "Text" : "Muted");
			if (item is ToolStripMenuItem) item.Padding = new Padding(6, 5, 18, 5);
		}
	}

	protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
	{
		e.TextColor = Themed(e.Item.Enabled ? "Text" : "Muted");
		TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, e.TextColor, e.TextFormat);
	}

	/// <summary>
	/// Every property looks its colour up when it is read instead of storing it.
	/// </summary>
	private sealed class Colors : ProfessionalColorTable
	{
		public override Color ToolStripDropDownBackground => Themed("Card2");
		public override Color MenuBorder => Themed("Faint");
		public override Color MenuItemBorder => Themed("Action");

		public override Color MenuItemSelected => Themed("Bg");
		public override Color MenuItemSelectedGradientBegin => Themed("Bg");
		public override Color MenuItemSelectedGradientEnd => Themed("Bg");

		public override Color ImageMarginGradientBegin => Themed("Card2");
		public override Color ImageMarginGradientMiddle => Themed("Card2");
		public override Color ImageMarginGradientEnd => Themed("Card2");

		public override Color SeparatorDark => Themed("Faint");
		public override Color SeparatorLight => Themed("Card2");
	}
}
