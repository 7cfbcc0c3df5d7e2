/*
 * Paints a rounded card on a plain Panel. The corners are first filled with the parent's
 * background, or StationPalette.Canvas when there is no parent, so they blend into the
 * surroundings. A rounded rectangle filled with SurfaceColor and outlined with BorderColor is then
 * drawn over that background. Changing both tones through SetSurfaceTones triggers a repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyveRel.Station
{
    internal sealed class StationCard : Panel
    {
        internal StationCard()
        {
            BackColor = Color.White;
            // UserPaint with double buffering keeps painting entirely in OnPaintBackground, and
            // ResizeRedraw repaints the whole card when its size changes, so the corners redraw
            // correctly.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (var parentBrush = new SolidBrush(Parent == null ? StationPalette.Canvas : Parent.BackColor))
            {
                e.Graphics.FillRectangle(parentBrush, ClientRectangle);
            }
            // Pen width and radius follow the graphics DPI, for example 144 DPI gives a scale of
            // 1.5 and a radius of 18.
            var scale = e.Graphics.DpiX / 96f;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is inset by half the pen width so the stroke is not clipped at the
            // edges; Math.Max keeps it from going negative on a tiny control.
            var rect = new RectangleF(
                scale / 2f,
                scale / 2f,
                Math.Max(0f, Width - scale),
                Math.Max(0f, Height - scale));
            using (var path = StationPalette.RoundRectangle(rect, 12f * scale))
            using (var fill = new SolidBrush(SurfaceColor))
            using (var stroke = new Pen(BorderColor, scale))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(stroke, path);
            }
        }

        internal Color SurfaceColor { get; set; } = Color.White;

        internal Color BorderColor { get; set; } = StationPalette.Border;

        /// <summary>
        /// Setting the properties directly does not repaint; this method invalidates.
        /// </summary>
        internal void SetSurfaceTones(Color surface, Color border)
        {
            SurfaceColor = surface;
            BorderColor = border;
            Invalidate();
        }
    }
}
