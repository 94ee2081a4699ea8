/*
 * Drives MenuRenderer directly onto a bitmap without showing the menu. It checks that a primary
 * item's center is filled with the accent color and that a Color-tagged row draws its state text
 * in that color.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace DsiTray.Tests
{
    public class RendererTests
    {
        [Fact]
        public void TagPicksTheColors()
        {
            Theme theme = Theme.Current();
            var renderer = new MenuRenderer(theme);
            using (var menu = new ContextMenuStrip { Renderer = renderer })
            using (var bmp = new Bitmap(300, 24))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                var primary = new ToolStripMenuItem("Открыть") { Tag = "primary" };
                var row = new ToolStripMenuItem("Алиса") { Tag = theme.DangerText, AccessibleDescription = "остановлена" };
                menu.Items.AddRange(new ToolStripItem[] { primary, row });
                // Layout gives the items the widths and heights that the rectangles below use.
                menu.PerformLayout();

                renderer.DrawMenuItemBackground(new ToolStripItemRenderEventArgs(g, primary));
                Assert.Equal(theme.Accent.ToArgb(), bmp.GetPixel(primary.Width / 2, primary.Height / 2).ToArgb());

                // Clearing removes the accent fill, so only the text drawn next can match.
                g.Clear(theme.Bg);
                // The label's box ends at x 90, so matching pixels in the row's right half come
                // from the state text.
                renderer.DrawItemText(new ToolStripItemTextRenderEventArgs(g, row, row.Text,
                    new Rectangle(30, 0, 60, row.Height), theme.Text, row.Font, TextFormatFlags.Left));
                Assert.True(Shows(bmp, theme.DangerText, row.Width / 2, row.Width), "state text in the row's color");
            }
        }

        /// <summary>
        /// Returns true at the first pixel in columns from to to-1 whose ARGB equals the color
        /// exactly.
        /// </summary>
        static bool Shows(Bitmap bmp, Color color, int from, int to)
        {
            for (int x = from; x < to; x++)
                for (int y = 0; y < bmp.Height; y++)
                    if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb()) return true;
            return false;
        }
    }
}
