/*
 * Wraps a caller-supplied TextBox in a padded panel that draws a rounded white field around it.
 * The border turns Chocolate while the TextBox has focus. Its Enter and Leave handlers invalidate
 * the panel, and clicking the padding moves focus into the TextBox. Preferred height scales with
 * the font, while horizontal padding scales with the device DPI.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyveRel.Station
{
    internal sealed class StationTextField : Panel
    {
        private readonly TextBox input;

        internal StationTextField(TextBox value)
        {
            input = value;
            input.BorderStyle = BorderStyle.None;
            input.BackColor = Color.White;
            input.ForeColor = StationPalette.Chocolate;
            input.Margin = Padding.Empty;
            input.Dock = DockStyle.Fill;
            Controls.Add(input);
            BackColor = Color.White;
            Dock = DockStyle.Fill;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(0, 2, 6, 4);
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            // Focus changes only affect the border colour, so the panel is repainted on each
            // change.
            input.Enter += (_, __) => Invalidate();
            input.Leave += (_, __) => Invalidate();
            Click += (_, __) => input.Focus();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // Width is fixed at 120. For a font height of 16 the scale is 1; a PreferredHeight of
            // 20 gives max(30, 32) = 32.
            var scale = Math.Max(0.5f, input.Font.Height / 16f);
            return new Size(
                120,
                Math.Max(
                    input.PreferredHeight + (int)Math.Ceiling(10f * scale),
                    (int)Math.Ceiling(32f * scale)));
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // This guard covers any layout pass that runs before the constructor assigns input.
            if (input == null)
            {
                base.OnLayout(e);
                return;
            }
            var scale = LayoutDpi() / 96f;
            // The top padding centres the TextBox vertically, with a floor of 2. For example,
            // Height 32 and PreferredHeight 20 give a top padding of 6.
            Padding = new Padding(
                (int)Math.Ceiling(10f * scale),
                Math.Max(2, (Height - input.PreferredHeight) / 2),
                (int)Math.Ceiling(10f * scale),
                2);
            base.OnLayout(e);
        }

        /// <summary>
        /// Mono lacks Control.DeviceDpi (MissingMethodException when the reading method is
        /// compiled), so there the 96 DPI baseline is used.
        /// </summary>
        private int LayoutDpi()
        {
            try { return DeviceDpiOf(this); }
            catch (MissingMethodException) { return 96; }
        }

        /// <summary>
        /// Without inlining, the DeviceDpi access is compiled only when this method is called, so
        /// LayoutDpi can catch the resulting exception.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int DeviceDpiOf(Control control) { return control.DeviceDpi; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? Color.White : Parent.BackColor);
            var scale = e.Graphics.DpiX / 96f;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // This uses the same half-pen inset as the card, with a smaller radius of 8 scaled
            // pixels.
            using (var path = StationPalette.RoundRectangle(
                new RectangleF(scale / 2f, scale / 2f, Width - scale, Height - scale),
                8f * scale))
            using (var fill = new SolidBrush(Color.White))
            using (var stroke = new Pen(input.Focused ? StationPalette.Chocolate : StationPalette.Border, scale))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(stroke, path);
            }
        }
    }
}
