/*
 * Draws a small floating launcher badge in one of four fixed-coordinate layouts chosen by the
 * Style string, and turns left-button input into either an Expand or a Drag event. A press records
 * the screen cursor position. Moving more than 5 pixels on either axis while the button is held
 * marks the gesture as a drag and raises Drag once. Releasing raises Expand only when no drag was
 * marked. Hover changes only the fill of the default layout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public class Capsule : Control {
    public string Style = "横向胶囊"; private bool hover; private bool drag; private Point start;
    public event Action Expand; public event Action Drag;
    public Capsule() { DoubleBuffered = true; Cursor = Cursors.Hand; }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.FromArgb(25,40,65));
        // Any Style value other than the three strings tested here, including the initial "横向胶囊",
        // falls through to the default layout in the final branch.
        if (Style == "竖向侧签") {
            Ui.Fill(g, new RectangleF(7,9,28,28), 9, Ui.Blue); Ui.Icon(g, "bubble", new RectangleF(12,14,18,18), Color.White);
            Ui.Text(g, "话\n术\n宝", Ui.Title, Color.White, new RectangleF(5,44,32,65), true,true); Ui.Icon(g,"arrow",new RectangleF(13,111,16,16),Color.FromArgb(163,181,210));
        } else if (Style == "迷你圆点") { Ui.Fill(g,new RectangleF(8,8,30,30),10,Ui.Blue); Ui.Icon(g,"bubble",new RectangleF(13,13,20,20),Color.White); }
        else if (Style == "紧凑方块") {
            Ui.Fill(g,new RectangleF(22,7,23,23),7,Ui.Blue); Ui.Icon(g,"bubble",new RectangleF(25,10,17,17),Color.White);
            Ui.Text(g,"话术",Ui.Small,Color.White,new RectangleF(0,34,Width,20),true,false);
        } else {
            // A corner radius of Height/2 fully rounds both ends, and the background lightens
            // while the pointer is over the control.
            Ui.Fill(g, new RectangleF(.5f,.5f,Width-1,Height-1), Height/2, hover ? Color.FromArgb(39,57,85) : Color.FromArgb(25,40,65));
            Ui.Fill(g, new RectangleF(9,9,28,28), 9, Ui.Blue); Ui.Icon(g, "bubble", new RectangleF(14,14,18,18), Color.White);
            Ui.Text(g, "话术宝", Ui.Title, Color.White, new RectangleF(46,0,74,Height), false, false); Ui.Icon(g, "arrow", new RectangleF(Width-29,(Height-18)/2,18,18), Color.FromArgb(163,181,210));
        }
    }
    protected override void OnMouseEnter(EventArgs e) { hover=true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover=false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Screen coordinates are used, so the 5-pixel test is unaffected if the control itself is
    /// moved while the button is held.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); start=Cursor.Position; drag=false; }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if(e.Button==MouseButtons.Left&&!drag&&(Math.Abs(Cursor.Position.X-start.X)>5||Math.Abs(Cursor.Position.Y-start.Y)>5)) { drag=true; if(Drag!=null) Drag(); } }
    /// <summary>
    /// For example, a press followed by a 3-pixel move and a release raises Expand, while a 6-pixel
    /// move raises Drag and the release then raises nothing.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if(e.Button==MouseButtons.Left&&!drag&&Expand!=null) Expand(); }
}
