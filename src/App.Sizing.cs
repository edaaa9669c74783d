/*
 * Lets the user resize the main window by dragging an edge or the footer grip while a separate
 * outline window previews the new bounds, and applies the real bounds only once, on release,
 * Escape, loss of capture or closing. Mouse moves go to ApplyManualResize, which only records a
 * pending rectangle and starts resizeTimer; the timer's FlushManualResize moves the outline, and
 * FinishManualResize commits it. BeginManualResize must run first, because it records the cursor
 * origin and starting bounds that every later step measures from. Preset sizes in the context menu
 * go through SetWindowSize, and the expanded size is saved on close. TestWindowInteraction drives
 * these paths and throws on any broken expectation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public partial class App : Form
{
    static readonly string[] CollapseStyles = { "横向胶囊", "竖向侧签", "迷你圆点", "紧凑方块" };

    internal void TestWindowInteraction()
    {
        Show();
        WindowRegression.Pump();
        // Cycles the secondary category buttons 60 times; choosing index 0 must leave sub empty,
        // and any other index must leave it equal to that button's text.
        for (int i = 0; i < 60; i++)
        {
            int index = i % subButtons.Count;
            subButtons.Choose(index);
            WindowRegression.Pump();
            if (sub != (index == 0 ? "" : subButtons.Item(index))) throw new Exception("Secondary category button selection");
        }
        if (!resizeGrip.Visible || !resizeGrip.Parent.ClientRectangle.Contains(resizeGrip.Bounds)) throw new Exception("Resize handle visibility");

        // During a drag, only the outline may move: after a flush the window must still have its
        // old bounds and hold capture. It takes the new size only after FinishManualResize.
        var before = Bounds;
        BeginManualResize(17);
        ApplyManualResize(new Point(resizeOrigin.X + 30, resizeOrigin.Y - 15));
        FlushManualResize();
        if (!manualResizing || !Capture || Bounds != before || resizeGuide == null || !resizeGuide.Visible) throw new Exception("Outline resize changed main window during drag");
        ApplyManualResize(new Point(resizeOrigin.X + 60, resizeOrigin.Y - 30));
        FinishManualResize();
        if (Size != new Size(before.Width + 60, before.Height - 30) || resizeGuide.Visible) throw new Exception("Grip resize final commit");

        // Every edge code from 10 to 17 must respect the minimum size. Edges that move the left or
        // top side must keep the opposite right or bottom side fixed.
        for (int edge = 10; edge <= 17; edge++)
        {
            var start = new Rectangle(100, 100, 400, 600);
            var result = ResizeRectangle(start, new Point(35, 45), edge, WindowPreferences.Minimum);
            if (result.Width < WindowPreferences.Minimum.Width || result.Height < WindowPreferences.Minimum.Height) throw new Exception("Resize minimum");
            bool fromLeft = edge == 10 || edge == 13 || edge == 16;
            if (fromLeft && result.Right != start.Right) throw new Exception("Left anchor");
            bool fromTop = edge == 12 || edge == 13 || edge == 14;
            if (fromTop && result.Bottom != start.Bottom) throw new Exception("Top anchor");
        }

        // With size 320 × 730, the point (315, 725) falls inside both the 19-pixel right and
        // bottom corner bands, so it gives 17. A collapsed window always gives 1.
        if (ResizeHit(new Point(315, 725), new Size(320, 730), false) != 17
            || ResizeHit(new Point(4, 300), new Size(320, 730), false) != 10
            || ResizeHit(new Point(10, 10), new Size(320, 730), false) != 13
            || ResizeHit(new Point(4, 4), new Size(144, 46), true) != 1)
            throw new Exception("Edge hit testing");

        // Edge 13 shrinks the window as the cursor moves right and down, so a huge positive offset
        // must clamp the window to MinimumSize.
        BeginManualResize(13);
        ApplyManualResize(new Point(resizeOrigin.X + 9999, resizeOrigin.Y + 9999));
        FinishManualResize();
        if (Size != MinimumSize) throw new Exception("Minimum resize enforcement");

        // Sets the redraw budget: 1000 moves within one drag may commit the bounds at most twice
        // and update the region at most three times, with no extra render calls.
        SetWindowSize(new Size(380, 640));
        int regionBefore = FrameRegionUpdates;
        int boundsBefore = ResizeBoundsUpdates;
        int rendersBefore = RenderCalls;
        var watch = Stopwatch.StartNew();
        BeginManualResize(17);
        for (int i = 0; i < 1000; i++)
            ApplyManualResize(new Point(resizeOrigin.X + i % 120, resizeOrigin.Y + i % 70));
        FinishManualResize();
        watch.Stop();
        if (ResizeBoundsUpdates - boundsBefore > 2 || FrameRegionUpdates - regionBefore > 3 || RenderCalls != rendersBefore) throw new Exception("Resize event coalescing/redraw budget");
        Console.WriteLine("Resize burst: 1000 moves -> " + (ResizeBoundsUpdates - boundsBefore) + " bounds update(s), " + (FrameRegionUpdates - regionBefore) + " region update(s), " + watch.ElapsedMilliseconds + " ms");

        SetWindowSize(new Size(380, 640));
        Collapse();
        if (resizeGrip.Visible || Size != new Size(144, 46)) throw new Exception("Capsule should not show resize handle");
        Expand();
        if (Size != new Size(380, 640) || !resizeGrip.Visible) throw new Exception("Expand restores customized size");
        Collapse();
        // The exit item does not close the window within PerformClick; the window is checked as
        // disposed only after the message pump runs.
        menu.Show(this, new Point(0, 0));
        menu.Items.Cast<ToolStripItem>().First(i => i.Text == "退出话术宝").PerformClick();
        WindowRegression.Pump();
        if (!IsDisposed) throw new Exception("Deferred menu exit");
    }

    void InitializeWindowSizing()
    {
        MinimumSize = WindowPreferences.Minimum;
        // Passes the current client size and the screen's working area to Load together with the
        // store directory, and uses its result as the starting size.
        ClientSize = WindowPreferences.Load(store.DirectoryPath, ClientSize, Screen.FromControl(this).WorkingArea);
        resizeTimer.Tick += (s, e) => FlushManualResize();
        FormClosed += (s, e) =>
        {
            resizeTimer.Dispose();
            if (resizeGuide != null) resizeGuide.Dispose();
        };
        // A drag still in progress when the form closes is committed first, so the FormClosed
        // handler below saves the size the user last dragged to.
        FormClosing += (s, e) => FinishManualResize();

        resizeGrip = new ResizeGrip { Dock = DockStyle.Right };
        resizeGrip.ResizeRequested += () => BeginManualResize(17);
        var footer = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        root.Controls.Remove(status);
        status.Dock = DockStyle.Fill;
        footer.Controls.Add(status);
        footer.Controls.Add(resizeGrip);
        root.Controls.Add(footer, 0, 9);
        tips.SetToolTip(resizeGrip, "拖动调整窗口大小，关闭后自动记住尺寸");
        status.Padding = Padding.Empty;

        var sizeMenu = new ToolStripMenuItem("窗口大小");
        var presets = new[]
        {
            new { Text = "紧凑 · 300 × 560", Size = new Size(300, 560) },
            new { Text = "标准 · 320 × 730", Size = new Size(320, 730) },
            new { Text = "宽屏 · 400 × 760", Size = new Size(400, 760) },
            new { Text = "正文阅读 · 620 × 640", Size = new Size(620, 640) }
        };
        foreach (var preset in presets)
        {
            var item = new ToolStripMenuItem(preset.Text);
            item.Click += (s, e) => SetWindowSize(preset.Size);
            sizeMenu.DropDownItems.Add(item);
        }
        menu.Items.Insert(0, sizeMenu);

        FormClosed += (s, e) =>
        {
            if (previewing) return;
            try
            {
                // When the window is collapsed, its Size is the small capsule, so the expanded
                // size is saved in its place.
                WindowPreferences.Save(store.DirectoryPath, collapsed ? expandedSize : Size);
            }
            catch (Exception ex)
            {
                RuntimeErrors.Log(ex, "保存窗口尺寸");
            }
        };
    }

    void SetWindowSize(Size requested)
    {
        // Expands first, so that the new size applies to the full layout and not to the capsule.
        if (collapsed) Expand();
        ClientSize = WindowPreferences.Clamp(requested, Screen.FromControl(this).WorkingArea);
        if (following)
        {
            FollowTarget();
        }
        else
        {
            // Keeps the window inside the working area. For example, with an area that spans 0 to
            // 1920, Left 1700 and Width 400, Left becomes min(1700, 1520) = 1520.
            var area = Screen.FromControl(this).WorkingArea;
            Location = new Point(
                Math.Max(area.Left, Math.Min(Left, area.Right - Width)),
                Math.Max(area.Top, Math.Min(Top, area.Bottom - Height)));
        }
        status.Text = "窗口尺寸：" + Width + " × " + Height;
    }

    /// <summary>
    /// Corner bands are 19 pixels wide and are tested before the 8-pixel edge bands, so a point
    /// near a corner always gives a corner code. A point in no band gives 1.
    /// </summary>
    internal static int ResizeHit(Point p, Size size, bool isCollapsed)
    {
        if (isCollapsed) return 1;
        bool nearLeft = p.X < 8;
        bool nearRight = p.X >= size.Width - 8;
        bool nearTop = p.Y < 8;
        bool nearBottom = p.Y >= size.Height - 8;
        bool cornerLeft = p.X < 19;
        bool cornerRight = p.X >= size.Width - 19;
        bool cornerTop = p.Y < 19;
        bool cornerBottom = p.Y >= size.Height - 19;
        if (cornerLeft && cornerTop) return 13;
        if (cornerRight && cornerTop) return 14;
        if (cornerLeft && cornerBottom) return 16;
        if (cornerRight && cornerBottom) return 17;
        return nearTop ? 12 : nearBottom ? 15 : nearLeft ? 10 : nearRight ? 11 : 1;
    }

    /// <summary>
    /// Keeps the side opposite the dragged one fixed. For example, with start (100, 100, 400, 600),
    /// delta (35, 45) and edge 13: width 365, X = 500 − 365 = 135, height 555, Y = 700 − 555 = 145,
    /// assuming the minimum is not hit.
    /// </summary>
    internal static Rectangle ResizeRectangle(Rectangle start, Point delta, int edge, Size minimum)
    {
        bool fromLeft = edge == 10 || edge == 13 || edge == 16;
        bool fromRight = edge == 11 || edge == 14 || edge == 17;
        bool fromTop = edge == 12 || edge == 13 || edge == 14;
        bool fromBottom = edge == 15 || edge == 16 || edge == 17;
        int width = Math.Max(minimum.Width, start.Width + (fromLeft ? -delta.X : fromRight ? delta.X : 0));
        int height = Math.Max(minimum.Height, start.Height + (fromTop ? -delta.Y : fromBottom ? delta.Y : 0));
        return new Rectangle(fromLeft ? start.Right - width : start.Left, fromTop ? start.Bottom - height : start.Top, width, height);
    }

    void BeginManualResize(int edge)
    {
        // Ignores the call while collapsed and for any code outside 10 to 17, so a plain client
        // hit never starts a drag.
        if (collapsed || edge < 10 || edge > 17) return;
        if (following) StopFollow("已暂停跟随，可调整窗口");
        resizeOrigin = Cursor.Position;
        resizeBounds = Bounds;
        pendingResizeBounds = Bounds;
        resizeEdge = edge;
        manualResizing = true;
        resizePending = false;
        userLayout = true;
        // Capturing the mouse keeps OnMouseMove and OnMouseUp arriving even after the cursor
        // leaves the window.
        Capture = true;
        if (resizeGuide == null || resizeGuide.IsDisposed) resizeGuide = new ResizeGuide();
        resizeGuide.Display(this, resizeBounds);
    }

    void ApplyManualResize(Point screenPoint)
    {
        if (!manualResizing) return;
        // Always measures from the bounds and cursor position saved at the start of the drag, not
        // from the last move, so rounding errors do not add up.
        var next = ResizeRectangle(resizeBounds, new Point(screenPoint.X - resizeOrigin.X, screenPoint.Y - resizeOrigin.Y), resizeEdge, MinimumSize);
        // A move that gives the same rectangle as the pending one, or as the current bounds when
        // nothing is pending, does nothing. This keeps the timer from starting again.
        if (resizePending && next == pendingResizeBounds || !resizePending && next == Bounds) return;
        pendingResizeBounds = next;
        resizePending = true;
        if (!resizeTimer.Enabled) resizeTimer.Start();
    }

    /// <summary>
    /// Moves only the outline; the main window's bounds stay unchanged until FinishManualResize.
    /// </summary>
    void FlushManualResize()
    {
        resizeTimer.Stop();
        if (!manualResizing || !resizePending) return;
        resizePending = false;
        if (resizeGuide != null) resizeGuide.Display(this, pendingResizeBounds);
    }

    void FinishManualResize()
    {
        // Calling this again is harmless. manualResizing is cleared before Capture is released
        // below, so the capture-change event that release may raise returns at once.
        if (!manualResizing) return;
        resizeTimer.Stop();
        resizePending = false;
        if (resizeGuide != null && !resizeGuide.IsDisposed) resizeGuide.Hide();
        if (Bounds != pendingResizeBounds)
        {
            // Suspending the root layout while Bounds is set makes the controls lay out once, at
            // ResumeLayout, rather than at each change of size and position.
            root.SuspendLayout();
            try
            {
                Bounds = pendingResizeBounds;
                ResizeBoundsUpdates++;
            }
            finally
            {
                root.ResumeLayout(true);
            }
        }
        manualResizing = false;
        userLayout = false;
        Capture = false;
        UpdateFrame();
        UpdateSecondaryHeight();
        Invalidate(true);
        Update();
        status.Text = "窗口尺寸：" + Width + " × " + Height;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (manualResizing) ApplyManualResize(Cursor.Position);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left) FinishManualResize();
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Commits the drag if capture is taken away by something other than the mouse button being
        // released.
        if (manualResizing && !Capture) FinishManualResize();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (manualResizing && keyData == Keys.Escape)
        {
            // Resets the pending rectangle to the starting bounds, so FinishManualResize finds
            // nothing changed and leaves the window where it was.
            resizePending = false;
            pendingResizeBounds = resizeBounds;
            FinishManualResize();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    class PreparedImage : IDisposable
    {
        public Bitmap Bitmap;
        public byte[] Png;

        /// <summary>
        /// Only the Bitmap holds a resource to release; Png is a plain byte array.
        /// </summary>
        public void Dispose()
        {
            if (Bitmap != null) Bitmap.Dispose();
        }
    }
}
