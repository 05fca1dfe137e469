/*
 * Renderer of the tray menu: the professional renderer with the app's dark colours, light text and
 * a light check mark.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TaltaNo
{
    internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        private static readonly Color Background = Color.FromArgb(21, 26, 38);
        private static readonly Color Selected = Color.FromArgb(37, 52, 84);
        private static readonly Color Border = Color.FromArgb(56, 68, 96);
        private static readonly Color Text = Color.FromArgb(236, 240, 248);
        private static readonly Color DisabledText = Color.FromArgb(110, 120, 140);

        public DarkMenuRenderer() : base(new DarkColorTable())
        {
            RoundedEdges = false;
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(Background))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Text : DisabledText;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            using (Pen pen = new Pen(Text, 2f))
            {
                Rectangle r = e.ImageRectangle;
                e.Graphics.DrawLines(pen, new[]
                {
                    new Point(r.Left + 3, r.Top + r.Height / 2),
                    new Point(r.Left + r.Width / 2 - 1, r.Bottom - 4),
                    new Point(r.Right - 3, r.Top + 3)
                });
            }
        }

        private sealed class DarkColorTable : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Background; } }
            public override Color MenuBorder { get { return Border; } }
            public override Color MenuItemBorder { get { return Selected; } }
            public override Color MenuItemSelected { get { return Selected; } }
            public override Color MenuItemSelectedGradientBegin { get { return Selected; } }
            public override Color MenuItemSelectedGradientEnd { get { return Selected; } }
            public override Color SeparatorDark { get { return Border; } }
            public override Color SeparatorLight { get { return Background; } }
        }
    }
}
