/*
 * Custom Windows Forms painting and behaviour for the station's controls: a menu renderer, a
 * ListView whose icon grid pitch follows a card size, two StationButton variants that paint a grid
 * glyph or a segmented-tab look, and a drop-down list that draws itself. The drop-down keeps its
 * own items and selected index, and every selection change goes through SelectedIndex, which
 * range-checks the value and raises SelectedIndexChanged. Opening it builds a ToolStripDropDown
 * that hosts an owner-drawn ListBox filled from the items. Return or a row click writes the list's
 * index back, and ClosePopup disposes the popup and clears both popup fields. Most sizes outside
 * the menu renderer are multiplied by DPI over 96, so 96 DPI is the unit scale.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyveRel.Station {
    /// <summary>
    /// Flat menu look: a white strip, no image-margin band, a filled highlight only behind selected
    /// enabled items, and a one-pixel border rectangle.
    /// </summary>
    internal sealed class StationMenuRenderer : ToolStripProfessionalRenderer {
        internal StationMenuRenderer() {
            // Turned off so the strip border stays the plain rectangle that
            // OnRenderToolStripBorder draws.
            RoundedEdges = false;
        }
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
            using (SolidBrush brush = new SolidBrush(Color.White)) e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }
        /// <summary>
        /// Left empty so no gutter band is painted, and the white background shows through where
        /// images and checks sit.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
            // The check stroke is placed by fractions of the image rectangle. For a 20x20
            // rectangle at the origin, integer division gives the points (4,10), (8,15) and
            // (16,5): a short stroke down, then a long one up.
            Rectangle b = e.ImageRectangle;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (System.Drawing.Drawing2D.GraphicsPath path = StationPalette.RoundRectangle(b, 4)) {
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(255, 237, 182))) e.Graphics.FillPath(brush, path);
            }
            using (Pen pen = new Pen(StationPalette.Chocolate, 2f)) {
                e.Graphics.DrawLines(pen, new Point[] {
                    new Point(b.Left + b.Width / 5, b.Top + b.Height / 2),
                    new Point(b.Left + b.Width * 2 / 5, b.Top + b.Height * 3 / 4),
                    new Point(b.Left + b.Width * 4 / 5, b.Top + b.Height / 4)
                });
            }
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
            // Base is never called here, so unselected or disabled items keep the strip's white
            // background.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Item coordinates are inset one pixel on each side. An item 120x22 gives the
            // rectangle (1,1,118,20).
            Rectangle rect = new Rectangle(1, 1, e.Item.Width - 2, e.Item.Height - 2);
            using (System.Drawing.Drawing2D.GraphicsPath path = StationPalette.RoundRectangle(rect, 6))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(255, 237, 182))) e.Graphics.FillPath(brush, path);
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            // Only the colour is replaced here; base still does the measuring and drawing.
            e.TextColor = e.Item.Enabled ? StationPalette.Chocolate : Color.FromArgb(145, 141, 135);
            base.OnRenderItemText(e);
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
            // The separator is a horizontal line at half height with a 10px inset at each end. A
            // 150x7 separator draws from (10,3) to (140,3).
            using (Pen pen = new Pen(StationPalette.Border)) e.Graphics.DrawLine(pen, 10, e.Item.Height / 2, e.Item.Width - 10, e.Item.Height / 2);
        }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
            // Width and height are reduced by one because DrawRectangle with a one-pixel pen
            // covers one extra pixel; otherwise the right and bottom edges fall outside the strip.
            using (Pen pen = new Pen(StationPalette.Border)) e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }
    }

    /// <summary>
    /// The grid pitch is CardSize+12 in both directions. CardSize is stored even before a handle
    /// exists, and it is pushed to the native control once the handle is created.
    /// </summary>
    internal sealed class StationGallery : ListView {
        internal int CardSize { get; private set; }
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The size is kept first, because the spacing message needs a handle; without one,
        /// OnHandleCreated applies the stored value later.
        /// </summary>
        internal void SetTileSize(int size) {
            CardSize = size;
            if (IsHandleCreated) ApplySpacing();
            Invalidate();
        }
        /// <summary>
        /// Only the first item is measured. Any height beyond the pitch is taken off the image
        /// list's height, and the method returns true only when it changed something. With CardSize
        /// 160, a first item 190 tall gives extra = 190-172 = 18, so an image height of 160 becomes
        /// 142. Math.Max keeps the height at least 1.
        /// </summary>
        internal bool NormalizeCardLayout(ImageList images) {
            if (Items.Count == 0 || CardSize <= 0) return false;
            int extra = Items[0].Bounds.Height - (CardSize + 12);
            if (extra <= 0) return false;
            images.ImageSize = new Size(CardSize, Math.Max(1, images.ImageSize.Height - extra));
            ApplySpacing();
            Invalidate();
            return true;
        }
        private void ApplySpacing() {
            // The low word of lParam carries the horizontal pitch and the high word the vertical
            // one. CardSize 160 gives 172 | (172 << 16).
            int spacing = CardSize + 12;
            // LVM_SETICONSPACING sets the grid pitch, not the card box.
            SendMessage(Handle, 0x1035, IntPtr.Zero, new IntPtr(spacing | (spacing << 16)));
        }
        /// <summary>
        /// A handle created after SetTileSize carries no spacing yet, so the stored size is sent
        /// here; a zero CardSize leaves the native default.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (CardSize > 0) ApplySpacing();
        }
        internal Image GridImage { get; set; }
    }

    /// <summary>The View choice with a grid of up to three by three cells.</summary>
    internal sealed class StationViewButton : StationButton {
        /// <summary>
        /// Read only at paint time, where it is clamped to 1..3: zero or negative values draw one
        /// cell and anything above 3 draws three.
        /// </summary>
        internal int GridSize { get; set; }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Base paints the button first, and the grid is drawn on top of it.
            float scale = e.Graphics.DpiX / 96f;
            float mark = 18 * scale;
            int cells = Math.Max(1, Math.Min(3, GridSize));
            float gap = 2 * scale;
            // The gaps come out of the 18px mark before it is divided into cells. At 96 DPI with
            // three cells: (18-2*2)/3 ≈ 4.67 px; at 144 DPI: (27-3*2)/3 = 7 px.
            float cell = (mark - gap * (cells - 1)) / cells;
            // Centres the square mark in the button, whatever its size.
            float left = (Width - mark) / 2, top = (Height - mark) / 2;
            using (SolidBrush brush = new SolidBrush(Enabled ? StationPalette.Chocolate : StationPalette.Muted))
                for (int row = 0; row < cells; row++) for (int column = 0; column < cells; column++) {
                    RectangleF rect = new RectangleF(left + column * (cell + gap), top + row * (cell + gap), cell, cell);
                    // The corner radius equals the scale, so it is about 1px at 96 DPI.
                    using (System.Drawing.Drawing2D.GraphicsPath path = StationPalette.RoundRectangle(rect, scale))
                        e.Graphics.FillPath(brush, path);
                }
        }
    }

    /// <summary>A StationButton that paints its own active state as a segmented option.</summary>
    internal sealed class StationSectionButton : StationButton {
        private bool active;
        /// <summary>
        /// The setter repaints on every assignment, even when the value is unchanged.
        /// </summary>
        internal bool Active { get { return active; } set { active = value; Invalidate(); } }
        internal StationSectionButton() { BackColor = StationPalette.Segment; }
        /// <summary>
        /// Base painting is not called; the whole surface, fill, text and focus cue, is drawn here.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            float scale = e.Graphics.DpiX / 96f;
            using (SolidBrush brush = new SolidBrush(StationPalette.Segment))
                e.Graphics.FillRectangle(brush, ClientRectangle);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The highlight surface is inset 3 scaled px on every side; Math.Max keeps the size
            // non-negative on a button smaller than the inset.
            RectangleF surface = new RectangleF(3*scale, 3*scale, Math.Max(0, Width-6*scale), Math.Max(0, Height-6*scale));
            // Fill precedence: Pressed overrides everything, then active gives white, and plain
            // hover gets the lighter grey.
            if (active || Hovered || Pressed) {
                Color fill = active ? Color.White : Color.FromArgb(244, 243, 240);
                if (Pressed) fill = Color.FromArgb(231, 228, 222);
                using (System.Drawing.Drawing2D.GraphicsPath path = StationPalette.RoundRectangle(surface, 8*scale))
                using (SolidBrush brush = new SolidBrush(fill)) e.Graphics.FillPath(brush, path);
            }
            // Disabled wins over active, so a disabled active section still shows the disabled
            // grey, though in bold.
            Color textColor = !Enabled ? Color.FromArgb(166, 162, 155)
                            : active ? StationPalette.Chocolate : StationPalette.Muted;
            // A derived font is made for each paint and disposed after drawing; active text is
            // bold.
            using (Font font = new Font(Font, active ? FontStyle.Bold : FontStyle.Regular))
                TextRenderer.DrawText(e.Graphics, Text, font, ClientRectangle, textColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            // Drawn last so the focus cue sits on top of the fill and the text.
            DrawKeyboardFocus(e.Graphics, scale);
        }
    }

    /// <summary>A drop-down list drawn at the screen's scale factor and in the station's
    /// palette, opening a list that commits on Return or a click.</summary>
    internal sealed class StationComboBox : Control {
        /// <summary>
        /// Every mutation ends in ItemsChanged, so the field repaints unless a BeginUpdate batch is
        /// open. AddRange adds one item at a time, so only a batch around it gives a single
        /// repaint.
        /// </summary>
        internal sealed class ItemCollection : System.Collections.ObjectModel.Collection<object> {
            private readonly StationComboBox owner;
            internal ItemCollection(StationComboBox owner) { this.owner = owner; }
            internal void AddRange(object[] values) { foreach (object value in values) Add(value); }
            protected override void InsertItem(int index, object value) { base.InsertItem(index,value); owner.ItemsChanged(); }
            protected override void SetItem(int index, object value) { base.SetItem(index,value); owner.ItemsChanged(); }
            /// <summary>
            /// Selection is reset after clearing, when -1 is the only index the setter accepts;
            /// this raises SelectedIndexChanged if something was selected.
            /// </summary>
            protected override void ClearItems() { base.ClearItems(); owner.SelectedIndex=-1; owner.ItemsChanged(); }
            /// <summary>
            /// The index is only pulled back into range. With three items and index 2 selected,
            /// removing item 2 leaves Count 2 and sets SelectedIndex to 1.
            /// </summary>
            protected override void RemoveItem(int index) { base.RemoveItem(index); if(owner.selectedIndex>=Count) owner.SelectedIndex=Count-1; owner.ItemsChanged(); }
        }
        internal readonly ItemCollection Items;
        /// <summary>
        /// Nesting count of BeginUpdate calls; EndUpdate never takes it below zero, and it repaints
        /// once the count reaches zero.
        /// </summary>
        private int updateDepth;
        /// <summary>
        /// Set when a click on the field itself closed the popup; it tells OnMouseDown to swallow
        /// that same click instead of reopening.
        /// </summary>
        private bool fieldClickClosedPopup;
        private ToolStripDropDown popup;
        private PopupList popupList;
        private int selectedIndex = -1;

        internal event EventHandler SelectedIndexChanged;
        internal event EventHandler DropDownClosed;

        internal bool Compact { get; set; }
        internal ComboBoxStyle DropDownStyle { get; set; }
        internal FlatStyle FlatStyle { get; set; }
        internal int SelectedIndex {
            get { return selectedIndex; }
            set {
                // The only accepted range is -1 (no selection) through Count-1. Assigning the
                // current value returns early, so no event fires for it.
                if (value<-1 || value>=Items.Count) throw new ArgumentOutOfRangeException("value");
                if (value==selectedIndex) return;
                selectedIndex=value;
                Invalidate();
                EventHandler handler=SelectedIndexChanged;
                if(handler!=null)handler(this,EventArgs.Empty);
            }
        }
        internal object SelectedItem {
            get { return selectedIndex>=0 && selectedIndex<Items.Count ? Items[selectedIndex] : null; }
            // IndexOf matches by Equals and returns the first match, so duplicates select the
            // earliest one, and a value not in the list clears the selection to -1.
            set { SelectedIndex = Items.IndexOf(value); }
        }
        public override string Text {
            // With no selection, Convert.ToString(null) gives an empty string. Setting Text only
            // selects an item equal to the given string.
            get { return Convert.ToString(SelectedItem); }
            set { SelectedItem = value; }
        }
        internal bool DroppedDown {
            // True only while a popup exists and is shown; a popup closed by the framework but not
            // yet cleared reads false.
            get { return popup != null && popup.Visible; }
            set { if (value) OpenPopup(); else ClosePopup(); }
        }
        internal void BeginUpdate() { updateDepth++; }
        internal void EndUpdate() { if (updateDepth>0) updateDepth--; if (updateDepth==0) Invalidate(); }
        private void ItemsChanged() { if (updateDepth==0) Invalidate(); }

        internal StationComboBox() {
            Items=new ItemCollection(this);
            DropDownStyle=ComboBoxStyle.DropDownList;
            FlatStyle=FlatStyle.Flat;
            BackColor=Color.White;
            ForeColor=StationPalette.Chocolate;
            AccessibleRole=AccessibleRole.ComboBox;
            TabStop=true;
            // UserPaint with AllPaintingInWmPaint and double buffering means OnPaint alone
            // produces every pixel.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoSize=true;
            Height=36;
        }
        /// <summary>
        /// The proposed size is ignored, so only the height is computed and the current width is
        /// kept. At 96 DPI with a font height of 16: max(36, 16+14) = 36. At 144 DPI with a height
        /// of 24: max(54, 24+21) = 54.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) {
            using (Graphics graphics=CreateGraphics()) {
                float scale=graphics.DpiY/96f;
                // The field is at least 36px (28px when compact), or taller when the font needs it.
                int height = Math.Max((int)Math.Ceiling((Compact ? 28f : 36f) * scale),
                    (int)Math.Ceiling(Font.GetHeight(graphics)) + (int)Math.Ceiling((Compact ? 8f : 14f) * scale));
                return new Size(Width, height);
            }
        }
        /// <summary>
        /// The preferred height depends on DPI and font, so it is recomputed after each scaling
        /// pass and each font change.
        /// </summary>
        protected override void ScaleControl(SizeF factor, BoundsSpecified specified) {
            base.ScaleControl(factor,specified);
            Height=GetPreferredSize(Size.Empty).Height;
        }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Height=GetPreferredSize(Size.Empty).Height; Invalidate(); }

        /// <summary>
        /// Does nothing while disabled, already open, or empty; the latch is reset so a stale value
        /// cannot eat the next field click.
        /// </summary>
        private void OpenPopup() {
            if (!Enabled || DroppedDown || Items.Count==0) return;
            ClosePopup(); // close before reopening so an earlier open popup is never left running
            fieldClickClosedPopup=false;
            Focus();
            float scale; using (Graphics graphics=CreateGraphics()) scale=graphics.DpiY/96f;
            // Row height is the font height plus 14 scaled px, but never below 24. A font 15 high
            // at 96 DPI gives 29.
            int itemHeight=Math.Max(Font.Height+(int)Math.Ceiling(14f*scale),24);
            Rectangle screen=Screen.FromControl(this).WorkingArea;
            Point top=PointToScreen(Point.Empty);
            // At most 8 rows, limited by the larger space above or below the field, with at least
            // one row. With 12 items, below = 200, above = 500 and rows of 29: min(8, 498/29 = 17)
            // = 8.
            int below=screen.Bottom-(top.Y+Height), above=top.Y-screen.Top;
            int spaceSide=Math.Max(below,above);
            int visibleItems=Math.Max(1,Math.Min(Math.Min(Items.Count,8),(spaceSide-2)/itemHeight));
            int popupHeight=visibleItems*itemHeight+2; // list rectangle plus a 1-px frame
            popupList=new PopupList {
                BorderStyle=BorderStyle.None, DrawMode=DrawMode.OwnerDrawFixed, IntegralHeight=false, ItemHeight=itemHeight,
                Font=Font, BackColor=Color.White, ForeColor=ForeColor,
                Size=new Size(Math.Min(Width-2,screen.Width-2),popupHeight-2)
            };
            // The list keeps its own copy of the entries, so changes to Items while it is open do
            // not show until it reopens.
            foreach (object item in Items) popupList.Items.Add(item);
            // Dropping down from no selection highlights the first item rather than nothing.
            popupList.SelectedIndex=SelectedIndex>=0 ? SelectedIndex : 0;
            // Selected rows get the highlight fill. Text is inset 10 scaled px on each side and
            // drawn with NoPrefix, so an ampersand in an item shows literally.
            popupList.DrawItem+=delegate(object sender, DrawItemEventArgs e) {
                if (e.Index<0) return;
                using (SolidBrush brush=new SolidBrush((e.State & DrawItemState.Selected)!=0 ? Color.FromArgb(255, 245, 209) : Color.White))
                    e.Graphics.FillRectangle(brush,e.Bounds);
                Rectangle textBounds=Rectangle.Inflate(e.Bounds,-(int)Math.Ceiling(10.0*scale),0);
                TextRenderer.DrawText(e.Graphics,Convert.ToString(popupList.Items[e.Index]),Font,textBounds,ForeColor,
                    TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix);
            };
            popupList.MouseClick+=delegate(object sender, MouseEventArgs e) {
                // Clicks on the blank area below the last row return a negative index and do not
                // commit.
                if (e.Button==MouseButtons.Left && popupList.IndexFromPoint(e.Location)>=0) CommitPopup();
            };
            // These keys arrive through PopupList.ProcessCmdKey. Escape, F4 and Alt+Up close the
            // list without changing the selection, and Tab closes it and moves focus forward, or
            // backward with Shift.
            popupList.KeyDown+=delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode==Keys.Return) { CommitPopup(); e.SuppressKeyPress=e.Handled=true; }
                else if (e.KeyCode==Keys.Escape || e.KeyCode==Keys.F4 || (e.Alt && e.KeyCode==Keys.Up)) {
                    ClosePopup();
                    Focus(); // hand the keyboard straight back rather than leaving focus on the list
                    e.SuppressKeyPress=e.Handled=true;
                }
                else if (e.KeyCode==Keys.Tab) {
                    ClosePopup();
                    if (Parent!=null) Parent.SelectNextControl(this,!e.Shift,true,true,true);
                    e.SuppressKeyPress=e.Handled=true;
                }
            };
            // AutoSize is off so the host and the popup keep the sizes computed above instead of
            // measuring their content.
            ToolStripControlHost host=new ToolStripControlHost(popupList){
                AutoSize=false, Size=popupList.Size, Margin=Padding.Empty, Padding=Padding.Empty };
            popup=new ToolStripDropDown {
                AutoSize=false, Size=new Size(popupList.Width+2,popupHeight), Padding=new Padding(1), Margin=Padding.Empty,
                BackColor=Color.White, DropShadowEnabled=false
            };
            popup.Items.Add(host);
            // Also runs on commit and on closes made by the framework. The latch is true only when
            // an outside click landed on this field's own screen rectangle.
            popup.Closed+=delegate(object sender, ToolStripDropDownClosedEventArgs e) {
                fieldClickClosedPopup=(e.CloseReason==ToolStripDropDownCloseReason.AppClicked)
                    && RectangleToScreen(ClientRectangle).Contains(Cursor.Position);
                Invalidate();
                EventHandler handler=DropDownClosed;
                if(handler!=null)handler(this,EventArgs.Empty);
            };
            // A second handler on the same event, run for each close of this popup.
            popup.Closed+=ReleaseKeyboardCapture;
            // Clamped so the popup stays inside the working area horizontally. Vertically it goes
            // below when there is room, otherwise above, then it is clamped. With the field top at
            // 900, height 36, screen bottom 1040 and popupHeight 234: below = 104 < 234, so y =
            // 666.
            int x=Math.Max(screen.Left,Math.Min(top.X,screen.Right-popup.Width));
            int preferredY=below>=popupHeight ? top.Y+Height : top.Y-popupHeight;
            Point location=new Point(x,Math.Max(screen.Top,Math.Min(preferredY,screen.Bottom-popupHeight)));
            // Show takes coordinates relative to the control, so the screen position is converted
            // back.
            popup.Show(this,PointToClient(location));
            popupList.Focus();
            Invalidate();
        }
        private void CommitPopup() {
            // Read before ClosePopup, which disposes the list and sets the field to null.
            int chosen=popupList==null ? -1 : popupList.SelectedIndex;
            ClosePopup();
            if (chosen>=0 && chosen<Items.Count) SelectedIndex=chosen;
            Focus(); // commit-then-focus: the keyboard lands back in the field
        }
        /// <summary>
        /// Mono keeps a closed drop-down as the application's keyboard capture and reads its handle
        /// on the next click or key, which throws once ClosePopup has disposed it. The framework has
        /// no such member, so on Windows nothing changes.
        /// </summary>
        private static void ReleaseKeyboardCapture(object sender, ToolStripDropDownClosedEventArgs e) {
            // Looked up by name through reflection on every close. With no such property nothing
            // happens, and capture is cleared only when it still points at this very drop-down.
            System.Reflection.PropertyInfo capture=typeof(Application).GetProperty("KeyboardCapture",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic);
            if (capture!=null && ReferenceEquals(capture.GetValue(null,null),sender)) capture.SetValue(null,null,null);
        }
        private void ClosePopup() {
            // Works on a local copy. The fields are cleared only if they still refer to the popup
            // just closed, so a popup that a Closed handler opened during Close or Dispose is
            // kept.
            if (popup!=null) { ToolStripDropDown control=popup; control.Close(); control.Dispose(); if(ReferenceEquals(popup,control)){popup=null;popupList=null;} }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Only the left button toggles the popup; other buttons do nothing beyond the base
            // handling.
            if (e.Button==MouseButtons.Left) {
                // The click that closed the popup also lands here; without this latch it would
                // reopen it on the spot instead of merely dismissing it.
                if (fieldClickClosedPopup) { fieldClickClosedPopup=false; Focus(); }
                else if (DroppedDown) ClosePopup(); else OpenPopup();
            }
        }
        protected override void OnMouseWheel(MouseEventArgs e) { } // a scroll over a closed list picks no row the user did not ask for
        protected override bool IsInputKey(Keys keyData) {
            // Without these, the dialog would treat arrow keys, Return and Space as navigation or
            // accept keys, and OnKeyDown would never see them.
            switch (keyData & Keys.KeyCode) { case Keys.Up: case Keys.Down: case Keys.F4: case Keys.Return: case Keys.Space: return true; }
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Up and Down open the list rather than stepping the selection, so the index changes
            // only through the popup.
            if (e.KeyCode==Keys.F4 || e.KeyCode==Keys.Down || e.KeyCode==Keys.Up || e.KeyCode==Keys.Return || e.KeyCode==Keys.Space) { OpenPopup(); e.SuppressKeyPress=e.Handled=true; }
            else if (e.KeyCode==Keys.Escape) { ClosePopup(); e.SuppressKeyPress=e.Handled=true; }
        }
        protected override void OnPaintBackground(PaintEventArgs e) { } // the whole surface is drawn in OnPaint, with nothing left to erase

        protected override void OnPaint(PaintEventArgs e) { DrawClosedControl(e.Graphics); }

        private void DrawClosedControl(Graphics graphics) {
            if (Width<2 || Height<2) return;
            float scale=graphics.DpiX/96f;
            // The state is saved so the clip and smoothing set here do not leak into later drawing
            // on the same Graphics.
            System.Drawing.Drawing2D.GraphicsState saved=graphics.Save();
            graphics.SetClip(ClientRectangle,System.Drawing.Drawing2D.CombineMode.Intersect);
            // The parent's colour is painted first so the corners outside the rounded field match
            // it; that is why OnPaintBackground can stay empty.
            using (SolidBrush parentBrush=new SolidBrush(Parent==null?Color.White:Parent.BackColor))
                graphics.FillRectangle(parentBrush,ClientRectangle);
            graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Inset by half a pen width so the scaled border stroke lies wholly inside the
            // control: at 96 DPI, (0.5, 0.5, W-1, H-1).
            RectangleF outer=new RectangleF(scale/2,scale/2,Width-scale,Height-scale);
            using (System.Drawing.Drawing2D.GraphicsPath path=StationPalette.RoundRectangle(outer,7*scale))
            using (SolidBrush fieldBrush=new SolidBrush(Enabled?Color.White:StationPalette.Canvas))
            using (Pen border=new Pen(Focused||DroppedDown?Color.FromArgb(195,173,132):StationPalette.Border,scale)) {
                graphics.FillPath(fieldBrush,path); graphics.DrawPath(border,path);
            }
            const TextFormatFlags format=TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter;
            int leftInset=(int)Math.Round(12*scale);
            // The right 36 scaled px are kept free for the arrow, and Math.Max stops the text
            // width going negative on a narrow field.
            Rectangle textBounds=new Rectangle(leftInset,0,Math.Max(0,Width-leftInset-(int)Math.Round(36*scale)),Height);
            TextRenderer.DrawText(graphics,Text,Font,textBounds,
                Enabled?ForeColor:StationPalette.Muted,format);
            // The chevron is centred 18 scaled px from the right edge, 8 px wide and 4 px tall at
            // unit scale.
            float arrowX=Width-18*scale, arrowY=Height/2f;
            using (Pen arrow=new Pen(Enabled?StationPalette.Muted:StationPalette.Border,1.5f*scale)) {
                arrow.StartCap=System.Drawing.Drawing2D.LineCap.Round;
                arrow.EndCap=System.Drawing.Drawing2D.LineCap.Round;
                arrow.LineJoin=System.Drawing.Drawing2D.LineJoin.Round;
                graphics.DrawLines(arrow,new PointF[]{new PointF(arrowX-4*scale,arrowY-2*scale),new PointF(arrowX,arrowY+2*scale),new PointF(arrowX+4*scale,arrowY-2*scale)});
            }
            graphics.Restore(saved);
        }
        protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }
        protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
        /// <summary>
        /// Disabling, hiding or disposing the field closes any open popup, so none outlives its
        /// field or stays usable while the field is not.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); if (!Enabled) ClosePopup(); Invalidate(); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (!Visible) ClosePopup(); }
        protected override void Dispose(bool disposing) { if (disposing) ClosePopup(); base.Dispose(disposing); }

        /// <summary>
        /// The popup's ListBox: it claims Tab, Return, Escape and F4 as input keys and routes them,
        /// with Alt+Up, to its KeyDown handlers.
        /// </summary>
        private sealed class PopupList : ListBox {
            internal PopupList() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
            protected override bool IsInputKey(Keys keyData) {
                switch (keyData & Keys.KeyCode) { case Keys.Tab: case Keys.Return: case Keys.Escape: case Keys.F4: return true; }
                return base.IsInputKey(keyData);
            }
            /// <summary>
            /// Command keys are normally handled before KeyDown fires. Raising OnKeyDown here lets
            /// the handler added in OpenPopup act first, and a handled key stops default
            /// processing.
            /// </summary>
            protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
                Keys key = keyData & Keys.KeyCode;
                if (key==Keys.Tab || key==Keys.Return || key==Keys.Escape || key==Keys.F4 || (key==Keys.Up && (keyData&Keys.Alt)!=0)) {
                    KeyEventArgs e = new KeyEventArgs(keyData);
                    OnKeyDown(e);
                    if (e.Handled) return true;
                }
                return base.ProcessCmdKey(ref message,keyData);
            }
            protected override void OnMouseMove(MouseEventArgs e) {
                base.OnMouseMove(e);
                // Select the hovered row without hit-testing past the last item; mouseover
                // must highlight only where the click itself would commit.
                int index=IndexFromPoint(e.Location);
                // Only a changed index is assigned, so moving within a row causes no repeated
                // selection change or redraw.
                if (index>=0 && SelectedIndex!=index) SelectedIndex=index;
            }
        }
    }
}
