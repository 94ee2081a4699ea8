/*
 * Paints the tray's context menus in the colors of a Theme. The renderer fills each strip and
 * margin with the background color and strokes a rounded border. It colors every item's
 * background, text and arrow from its Enabled, Selected and Tag values, and the static Round clips
 * a drop-down to the same rounded outline. A separate unselectable item draws the header row,
 * where GetPreferredSize and OnPaint measure the same strings with the same padding.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DsiTray {
    /// <summary>
    /// Paints the tray menu and its submenus in the colors of a Theme. The item's Tag, as TrayApp
    /// sets it, picks the style: "primary", "accent", "danger", or a Color for a service row, whose
    /// AccessibleDescription is drawn at the right of the row in that color.
    /// </summary>
    internal class MenuRenderer : ToolStripProfessionalRenderer {
        /// <summary>
        /// Width and height of each corner arc, so corners round with a 5 px radius.
        /// </summary>
        private const int Corner = 10;
        private readonly Theme theme;

        public MenuRenderer(Theme theme) {
            this.theme = theme;
        }

        /// <summary>
        /// Uses the drop-down's current size, so it must be called again after any resize. The new
        /// region is assigned before the old one is disposed, so the control never holds a disposed
        /// region.
        /// </summary>
        public static void Round(ToolStripDropDown dd) {
            using (GraphicsPath path = RoundRect(new Rectangle(0, 0, dd.Width, dd.Height))) {
                Region old = dd.Region;
                dd.Region = new Region(path);
                if (old != null) old.Dispose();
            }
        }

        /// <summary>
        /// Adds the four corner arcs clockwise from the top-left, each starting 90 degrees on, and
        /// CloseFigure fills in the straight edges. For (0, 0, 200, 100) the arcs sit at (0, 0),
        /// (190, 0), (190, 90) and (0, 90).
        /// </summary>
        private static GraphicsPath RoundRect(Rectangle r) {
            GraphicsPath path = new GraphicsPath();
            path.AddArc(r.Left, r.Top, Corner, Corner, 180, 90);
            path.AddArc(r.Right - Corner, r.Top, Corner, Corner, 270, 90);
            path.AddArc(r.Right - Corner, r.Bottom - Corner, Corner, Corner, 0, 90);
            path.AddArc(r.Left, r.Bottom - Corner, Corner, Corner, 90, 90);
            path.CloseFigure();
            return path;
        }

        private void Fill(Graphics g, Color color, Rectangle r) {
            using (SolidBrush brush = new SolidBrush(color)) g.FillRectangle(brush, r);
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
            Fill(e.Graphics, theme.Bg, e.AffectedBounds);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) {
            Fill(e.Graphics, theme.Bg, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The outline is one pixel smaller than the strip so that its right and bottom strokes
            // fall inside the painted area.
            using (Pen pen = new Pen(theme.Border))
            using (GraphicsPath path = RoundRect(new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1))) {
                e.Graphics.DrawPath(pen, path);
            }
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
            int y = e.Item.Height / 2;
            using (Pen pen = new Pen(theme.Border)) e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
            // Starts 2 px in from each side. A primary item is always filled like a button, shrunk
            // a further 4 px across and 2 px down, so a 200 by 22 item fills (6, 2, 188, 18).
            // Other items are filled only while selected and enabled.
            Rectangle r = new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height);
            if ("primary".Equals(e.Item.Tag)) {
                r.Inflate(-4, -2);
                Fill(e.Graphics, e.Item.Selected ? theme.AccentHover : theme.Accent, r);
            } else if (e.Item.Selected && e.Item.Enabled) {
                Fill(e.Graphics, theme.Hover, r);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            object tag = e.Item.Tag;
            // Disabled is tested first, so it beats any Tag. A Color tag falls through to the
            // normal text color and is kept for the state text.
            if (!e.Item.Enabled) e.TextColor = theme.Muted;
            else if ("primary".Equals(tag)) e.TextColor = theme.OnAccent;
            else if ("accent".Equals(tag)) e.TextColor = theme.Accent;
            else if ("danger".Equals(tag)) e.TextColor = theme.DangerText;
            else e.TextColor = theme.Text;
            base.OnRenderItemText(e);
            string state = e.Item.AccessibleDescription;
            // For a 300 px row whose label ends at x 120, the state is right-aligned in a box that
            // starts at 120 and is 158 px wide.
            if (tag is Color && !string.IsNullOrEmpty(state)) {
                // The state text ends before the submenu arrow.
                Rectangle r = new Rectangle(e.TextRectangle.Right, 0, e.Item.Width - e.TextRectangle.Right - 22, e.Item.Height);
                TextRenderer.DrawText(e.Graphics, state, e.TextFont, r, (Color)tag, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
            e.ArrowColor = e.Item.Enabled ? theme.Text : theme.Muted;
            base.OnRenderArrow(e);
        }
    }

    /// <summary>
    /// The first row of the menu, not a command: the program's name with its version, and under
    /// it the state line that SetState changes.
    /// </summary>
    internal class HeaderItem : ToolStripItem {
        private const string Caption = "DS-integration";
        private const int Pad = 10;
        private const int MinWidth = 300;
        private readonly Theme theme;
        private readonly string version;
        private string state = "";
        private Color stateColor;

        public HeaderItem(Theme theme, string version) {
            this.theme = theme;
            this.version = version;
            stateColor = theme.Muted;
        }

        /// <summary>
        /// Returning false keeps hover and keyboard moves from highlighting the header.
        /// </summary>
        public override bool CanSelect {
            get { return false; }
        }

        /// <summary>
        /// Invalidate only repaints, and the size is measured again at the next layout. Until then,
        /// a longer state is cut off with an ellipsis.
        /// </summary>
        public void SetState(string text, Color color) {
            state = text;
            stateColor = color;
            Invalidate();
        }

        private string Version() {
            // A null or empty version gives no text at all rather than a lone "v".
            return string.IsNullOrEmpty(version) ? "" : "v" + version;
        }

        /// <summary>
        /// Takes the wider of caption plus version and the state line, adds Pad on both sides, and
        /// keeps at least MinWidth. For example, 110 + 40 against 200 gives 220, which is raised to
        /// 300.
        /// </summary>
        public override Size GetPreferredSize(Size constrainingSize) {
            using (Font bold = new Font(Font, FontStyle.Bold)) {
                Size name = TextRenderer.MeasureText(Caption, bold);
                Size ver = TextRenderer.MeasureText(Version(), Font);
                Size line = TextRenderer.MeasureText(state, Font);
                int width = Math.Max(name.Width + ver.Width, line.Width) + 2 * Pad;
                return new Size(Math.Max(MinWidth, width), name.Height + line.Height + Pad + 4);
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(theme.Bg)) g.FillRectangle(bg, 0, 0, Width, Height);
            using (Font bold = new Font(Font, FontStyle.Bold)) {
                Size name = TextRenderer.MeasureText(Caption, bold);
                TextRenderer.DrawText(g, Caption, bold, new Rectangle(Pad, Pad / 2, name.Width + Pad, name.Height + 4), theme.Text, TextFormatFlags.Left);
                TextRenderer.DrawText(g, Version(), Font, new Rectangle(Pad + name.Width, Pad / 2, Width, name.Height + 4), theme.Muted, TextFormatFlags.Left);
                // The state line starts 2 px below the caption and leaves Pad free on both sides.
                Rectangle line = new Rectangle(Pad, Pad / 2 + name.Height + 2, Width - 2 * Pad, Height - name.Height - Pad);
                TextRenderer.DrawText(g, state, Font, line, stateColor, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
