/*
 * Gives the station's controls a shared look: a colour palette, a rounded-rectangle path builder,
 * an owner-drawn button and context-menu styling with small drawn icons. StationButton paints
 * everything itself. It covers its area with the parent's colour, draws a rounded surface whose
 * fill follows its state flags, then adds the text and a focus ring. Its mouse and key handlers
 * track hover and press and repaint. StationMenus.Apply styles a menu and ties disposal of its
 * font and item images to the menu's own disposal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyveRel.Station {
  internal static class StationPalette {
    internal static readonly Color Canvas=Color.FromArgb(247,247,245), Chocolate=Color.FromArgb(59,43,32), Muted=Color.FromArgb(123,119,115), Yellow=Color.FromArgb(255,198,41), Coral=Color.FromArgb(255,91,91), Border=Color.FromArgb(231,229,224), Segment=Color.FromArgb(236,235,231);
    internal static GraphicsPath RoundRectangle(RectangleF bounds,float radius){
      // The diameter is capped at the shorter side, so radius 8 on a 10-by-30 rectangle gives
      // diameter 10 and fully round ends. A zero or negative radius or size returns an empty path
      // that the caller still disposes.
      var path=new GraphicsPath();float diameter=Math.Min(radius*2,Math.Min(bounds.Width,bounds.Height));
      if(diameter<=0)return path;
      // The arcs go clockwise from the top-left corner, and GraphicsPath joins consecutive arcs
      // with straight edges, which form the sides.
      path.AddArc(bounds.Left,bounds.Top,diameter,diameter,180,90);path.AddArc(bounds.Right-diameter,bounds.Top,diameter,diameter,270,90);path.AddArc(bounds.Right-diameter,bounds.Bottom-diameter,diameter,diameter,0,90);path.AddArc(bounds.Left,bounds.Bottom-diameter,diameter,diameter,90,90);path.CloseFigure();return path;
    }
  }
  internal class StationButton : Button {
    /// <summary>
    /// Hovered and Pressed are set only by the input handlers below and are read when painting.
    /// </summary>
    private bool primary,destructive,engaged,running,selected;protected bool Hovered,Pressed;
    /// <summary>
    /// Compact only changes the padding and floor height in GetPreferredSize, and unlike the flags
    /// below, setting it does not repaint.
    /// </summary>
    internal bool Compact {get;set;}
    internal bool Running {get{return running;}set{running=value;Invalidate();}}
    internal bool Primary {get{return primary;}set{primary=value;Invalidate();}}
    internal bool Destructive {get{return destructive;}set{destructive=value;Invalidate();}}
    internal bool Engaged {get{return engaged;}set{engaged=value;Invalidate();}}
    internal bool Selected {get{return selected;}set{selected=value;Invalidate();}}
    internal StationButton(){
      FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;BackColor=StationPalette.Canvas;ForeColor=StationPalette.Chocolate;
      // UserPaint with double buffering lets OnPaint draw the whole control without flicker.
      Cursor=Cursors.Hand;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
    }
    public override Size GetPreferredSize(Size proposedSize){
      // Until the button has a window it is measured on the screen: a window made here, before its parent has one,
      // stays outside the parent under Mono when the button is hidden as the parent shows, and it never appears.
      using(var graphics=IsHandleCreated?CreateGraphics():Graphics.FromHwnd(IntPtr.Zero)){
        float scale=graphics.DpiX/96f;
        var content=TextRenderer.MeasureText(graphics,Text,Font,Size.Empty,TextFormatFlags.SingleLine|TextFormatFlags.NoPadding);
        // The padding is 32 pixels at 96 DPI, or 20 when compact, scaled to the device. At 144 DPI
        // with text 60 wide this gives 60 + 48 = 108.
        int width=Math.Max(MinimumSize.Width,content.Width+(int)Math.Ceiling((Compact?20f:32f)*scale));
        // The height is the larger of text plus 14 (8 when compact) and a floor of 36 (28 when
        // compact), all scaled, and never below MinimumSize.
        int height=Math.Max(MinimumSize.Height,Math.Max(content.Height+(int)Math.Ceiling((Compact?8f:14f)*scale),(int)Math.Ceiling((Compact?28f:36f)*scale)));
        // MaximumSize caps the result only when it is set, and the cap is never allowed below
        // MinimumSize.
        if(MaximumSize.Width>0)width=Math.Min(width,Math.Max(MinimumSize.Width,MaximumSize.Width));
        if(MaximumSize.Height>0)height=Math.Min(height,Math.Max(MinimumSize.Height,MaximumSize.Height));
        return new Size(width,height);
      }
    }
    /// <summary>
    /// The parent's colour shows through the corners that the rounded surface leaves uncovered.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e){using(var backdrop=new SolidBrush(Parent==null?BackColor:Parent.BackColor))e.Graphics.FillRectangle(backdrop,ClientRectangle);}
    protected override void OnPaint(PaintEventArgs e){
      using(var backdrop=new SolidBrush(Parent==null?BackColor:Parent.BackColor))e.Graphics.FillRectangle(backdrop,ClientRectangle);
      float scale=e.Graphics.DpiX/96f;
      // The rectangle is inset by half the pen width, so the border stroke stays inside the client
      // area.
      var rect=new RectangleF(scale/2f,scale/2f,Math.Max(0,Width-scale),Math.Max(0,Height-scale));
      // Later checks override earlier ones: disabled beats running, running beats engaged, engaged
      // beats selected, and selected beats the base, hover and press fills.
      Color fill=primary?StationPalette.Yellow:Color.White;
      if(Hovered)fill=primary?Color.FromArgb(255,207,70):Color.FromArgb(245,243,238);
      if(Pressed)fill=primary?Color.FromArgb(240,181,21):Color.FromArgb(235,232,225);
      if(selected)fill=Pressed?Color.FromArgb(247,209,94):Hovered?Color.FromArgb(255,226,139):Color.FromArgb(255,237,182);
      if(engaged)fill=Pressed?Color.FromArgb(174,49,49):Hovered?Color.FromArgb(196,58,58):Color.FromArgb(210,65,65);
      if(running)fill=Pressed?Color.FromArgb(31,91,56):Hovered?Color.FromArgb(39,109,67):Color.FromArgb(47,122,78);
      if(!Enabled)fill=Color.FromArgb(242,241,238);
      // Destructive changes only the text colour, and white text is used only for engaged or
      // running buttons while enabled.
      Color textColor=!Enabled?Color.FromArgb(166,162,155):destructive?Color.FromArgb(185,62,55):StationPalette.Chocolate;
      if(engaged&&Enabled)textColor=Color.White;
      if(running&&Enabled)textColor=Color.White;
      e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
      using(var surface=StationPalette.RoundRectangle(rect,8*scale))
      using(var brush=new SolidBrush(fill))
      using(var pen=new Pen(selected&&Enabled?StationPalette.Yellow:primary&&Enabled?fill:StationPalette.Border,scale)){e.Graphics.FillPath(brush,surface);e.Graphics.DrawPath(pen,surface);}
      TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,textColor,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
      DrawKeyboardFocus(e.Graphics,scale);
    }
    protected void DrawKeyboardFocus(System.Drawing.Graphics graphics,float scale){
      if(!Focused||!ShowFocusCues||!Enabled)return;
      // The dotted ring sits 3 scaled pixels inside the edge, with a smaller radius so it follows
      // the surface's curve.
      var inner=new RectangleF(3*scale,3*scale,Math.Max(0,Width-6*scale),Math.Max(0,Height-6*scale));
      using(var path=StationPalette.RoundRectangle(inner,6*scale))
      using(var pen=new Pen(Color.FromArgb(140,StationPalette.Chocolate),scale)){pen.DashStyle=DashStyle.Dot;graphics.DrawPath(pen,path);}
    }
    protected override void OnMouseEnter(EventArgs e){Hovered=true;base.OnMouseEnter(e);Invalidate();}
    protected override void OnMouseLeave(EventArgs e){Hovered=false;Pressed=false;base.OnMouseLeave(e);Invalidate();}
    protected override void OnMouseDown(MouseEventArgs e){if(e.Button==MouseButtons.Left)Pressed=true;base.OnMouseDown(e);Invalidate();}
    protected override void OnMouseUp(MouseEventArgs e){Pressed=false;base.OnMouseUp(e);Invalidate();}
    /// <summary>
    /// The Space key shows the pressed look just as the left mouse button does.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Space)Pressed=true;base.OnKeyDown(e);Invalidate();}
    protected override void OnKeyUp(KeyEventArgs e){Pressed=false;base.OnKeyUp(e);Invalidate();}
    protected override void OnEnter(EventArgs e){base.OnEnter(e);Invalidate();}
    /// <summary>
    /// Pressed is cleared on leave and on enable changes, so a press interrupted by a focus or
    /// state change does not stay drawn.
    /// </summary>
    protected override void OnLeave(EventArgs e){Pressed=false;base.OnLeave(e);Invalidate();}
    protected override void OnEnabledChanged(EventArgs e){Pressed=false;base.OnEnabledChanged(e);Invalidate();}
  }
  internal static class StationMenus {
    internal static void Apply(System.Windows.Forms.ContextMenuStrip menu){
      // Each call creates its own font, which the Disposed handler below releases.
      var font=new Font("Segoe UI",10f);menu.Font=font;
      menu.BackColor=Color.White;menu.ForeColor=StationPalette.Chocolate;menu.Padding=new Padding(5);menu.ShowImageMargin=true;menu.ImageScalingSize=new Size(20,20);
      menu.Renderer=new StationMenuRenderer();
      var images=new List<Image>();
      // Separators keep their padding. Only images present at this moment are collected, so items
      // added later are not disposed here.
      foreach(ToolStripItem item in menu.Items){if(!(item is ToolStripSeparator))item.Padding=new Padding(8,7,12,7);if(item.Image!=null)images.Add(item.Image);}
      // The collected images are disposed with the menu, so they must not be shared with anything
      // that outlives it.
      menu.Disposed+=delegate{foreach(var image in images)image.Dispose();font.Dispose();};
    }
    /// <summary>
    /// Returns a new 20-by-20 bitmap owned by the caller. It is drawn in red for "delete" and
    /// "exit", and in the text colour otherwise.
    /// </summary>
    internal static Bitmap Icon(string kind){
      var icon=new Bitmap(20,20);
      using(var graphics=Graphics.FromImage(icon))
      using(var pen=new Pen(kind=="delete"||kind=="exit"?Color.FromArgb(185,62,55):StationPalette.Chocolate,1.6f)){
        graphics.SmoothingMode=SmoothingMode.AntiAlias;
        if(kind=="print"){graphics.DrawRectangle(pen,3,7,14,7);graphics.DrawRectangle(pen,6,2,8,5);graphics.DrawRectangle(pen,6,11,8,7);}
        else if(kind=="check"){graphics.DrawEllipse(pen,2,2,16,16);graphics.DrawLines(pen,new[]{new Point(5,10),new Point(9,14),new Point(15,6)});}
        else if(kind=="delete"){graphics.DrawLine(pen,3,5,17,5);graphics.DrawRectangle(pen,7,2,6,3);graphics.DrawLines(pen,new[]{new Point(5,6),new Point(6,18),new Point(14,18),new Point(15,6)});}
        else if(kind=="exit"){graphics.DrawArc(pen,3,3,14,14,-55,290);graphics.DrawLine(pen,10,1,10,10);}
        else{graphics.DrawRectangle(pen,2,3,16,14);graphics.DrawLine(pen,2,7,18,7);}
      }
      return icon;
    }
  }
}
