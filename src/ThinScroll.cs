/*
 * Implements a minimal vertical scroll bar that paints only a rounded thumb. Value is always
 * clamped to the range 0 to Maximum−LargeChange+1, and ValueChanged fires only when the clamped
 * value actually changes. Setting Maximum or LargeChange re-applies the current Value, so it stays
 * in range. A mouse press jumps the thumb proportionally to the click position, and dragging then
 * moves it relative to that jump.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public class ThinScroll : Control {
    private int val, maximum, large = 1, startY, startVal; private bool dragging;
    public event EventHandler ValueChanged;
    /// <summary>
    /// For example, with Maximum 100 and LargeChange 20 the top value is 81, so setting 90 stores
    /// 81.
    /// </summary>
    public int Value { get { return val; } set { int v = Math.Max(0, Math.Min(Math.Max(0, maximum - large + 1), value)); if (v == val) return; val = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); } }
    public int Maximum { get { return maximum; } set { maximum = Math.Max(0, value); Value = val; Invalidate(); } }
    public int LargeChange { get { return large; } set { large = Math.Max(1, value); Value = val; Invalidate(); } }
    public int SmallChange { get; set; }
    public ThinScroll() { DoubleBuffered = true; BackColor = Ui.Canvas; Cursor = Cursors.Default; }
    protected override void OnPaint(PaintEventArgs e) {
        // Thumb height follows the ratio LargeChange/(Maximum+1), with a minimum of 26 px and a
        // maximum of the full height. For example, Height 200, LargeChange 20 and Maximum 99 give
        // a 40 px thumb, and y spreads Value over the remaining 160 px.
        float h = Math.Min(Height, Math.Max(26f, Height * large / (float)Math.Max(1, maximum + 1))); float y = val * (Height - h) / Math.Max(1, maximum - large + 1);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; Ui.Fill(e.Graphics, new RectangleF(1, y, Math.Max(2, Width - 2), h), 3, Color.FromArgb(199, 209, 224));
    }
    /// <summary>
    /// Capture keeps move events arriving outside the bounds. startVal is re-read after the jump,
    /// so later moves offset from the jumped position.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); dragging = true; Capture = true; startY = e.Y; startVal = Value; Value = (int)((maximum - large + 1) * e.Y / (float)Math.Max(1, Height)); startVal = Value; }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (dragging) Value = startVal + (int)((e.Y - startY) * (maximum + 1) / (float)Math.Max(1, Height)); }
    protected override void OnMouseUp(MouseEventArgs e) { dragging = false; Capture = false; base.OnMouseUp(e); }
}
