/*
 * Jobs 17–20, the window jobs, driven through a main window built behind the gate and another
 * program's window (xmessage) that the user32 stand-in reads from the X server: choosing and
 * dropping the chat window, following its edges, the capsule and the tray, and the window size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowJobs
{
    /// <summary>
    /// The Win type is resolved once by name for the window calls below.
    /// </summary>
    static readonly Type Win = Gui.Type("Win");

    /// <summary>
    /// Searches depth-first through items and their submenus and returns the first match or null.
    /// OfType skips separators and other non-menu items.
    /// </summary>
    static ToolStripMenuItem Item(ToolStripItemCollection items, string text)
    {
        foreach (var item in items.OfType<ToolStripMenuItem>())
        {
            var found = item.Text == text ? item : Item(item.DropDownItems, text);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Throws NullReferenceException when no item in the main menu or its submenus has that text.
    /// </summary>
    static void Click(App app, string text) { Item(Gui.Get<ContextMenuStrip>(app, "menu").Items, text).PerformClick(); }

    static Rectangle Bounds(IntPtr h) { return (Rectangle)Gui.Call(Win, "Bounds", h); }

    /// <summary>
    /// The process id comes back through an out parameter, so it is read from args[1] after the
    /// reflected call.
    /// </summary>
    static uint Pid(IntPtr h)
    {
        var args = new object[] { h, 0u };
        Gui.Call(Win, "GetWindowThreadProcessId", args);
        return (uint)args[1];
    }

    static void Kill(Process process) { if (process != null && !process.HasExited) process.Kill(); }

    [Fact]
    public void ChoosesTheChatWindow()
    {
        Gui.Run(delegate
        {
            IntPtr first, second = IntPtr.Zero;
            Process later = null;
            // An X geometry: 300 × 200 at 100, 100. The second window is placed far to the right
            // at 900, 150.
            var other = Gui.OtherWindow("聊天甲", out first, "300x200+100+100");
            try
            {
                using (var app = Gui.Window(Gui.Scratch()))
                {
                    var bar = Gui.Get<Button>(app, "targetButton");
                    List<IntPtr> before = null, after = null;
                    Func<ListBox, List<IntPtr>> handles = list => list.Items.Cast<object>().Select(i => Gui.Get<IntPtr>(i, "Handle")).ToList();
                    using (Gui.Answer(form =>
                    {
                        if (form.Text != "选择要回复的窗口") return false;
                        var list = Gui.Find<ListBox>(form);
                        before = handles(list);
                        // The second window starts while the picker is already open, so it can
                        // only appear in the list after 刷新.
                        later = Gui.OtherWindow("聊天乙", out second, "300x200+900+150");
                        Gui.Click(form, "刷新");
                        after = handles(list);
                        list.SelectedIndex = after.IndexOf(second);
                        Gui.Click(form, "绑定窗口");
                        // If binding did not close the picker, it is cancelled so that
                        // bar.PerformClick can return.
                        if (form.Visible) form.DialogResult = DialogResult.Cancel;
                        return true;
                    }))
                        bar.PerformClick();
                    var own = (uint)Process.GetCurrentProcess().Id;
                    // VisibleWindows does include this process's own windows, while the check
                    // after it shows that the picker's list leaves them out.
                    Assert.Contains((List<IntPtr>)Gui.Call(Win, "VisibleWindows"), h => Pid(h) == own);
                    Assert.Contains(first, before);
                    Assert.DoesNotContain(second, before);
                    Assert.DoesNotContain(after, h => Pid(h) == own);
                    Assert.Contains(second, after);
                    var hex = second.ToInt64().ToString("X");
                    // The button shows "#", the last four hex digits of the handle, " · " and the
                    // title. Handle 0x1A00003 gives "#0003 · 聊天乙".
                    Assert.Equal("#" + hex.Substring(hex.Length - 4) + " · 聊天乙", bar.Text);

                    // No window manager: the focused X window is the one in front.
                    Gui.Call(Win, "SetForegroundWindow", first);
                    Click(app, "3 秒后绑定当前窗口");
                    // The bind happens after a delay, so the test polls for up to 5 s and then
                    // asserts.
                    Gui.Until(() => Gui.Get<IntPtr>(app, "target") == first, 5000);
                    Assert.Equal(first, Gui.Get<IntPtr>(app, "target"));

                    var near = Bounds(second);
                    // The panel is placed 10 px left of the second window. Snapping binds that
                    // window and moves the panel until its right edge meets the window's left
                    // edge.
                    app.Location = new Point(near.Left - app.Width - 10, near.Top);
                    Click(app, "吸附最近窗口");
                    Assert.Equal(second, Gui.Get<IntPtr>(app, "target"));
                    Gui.Until(() => app.Location == new Point(near.Left - app.Width, near.Top));
                    Assert.Equal(new Point(near.Left - app.Width, near.Top), app.Location);

                    string details = null;
                    using (Gui.Answer(form =>
                    {
                        if (!Gui.MessageBoxAnswer(form, DialogResult.OK)) return false;
                        // The text of the OK-answered message box is read from its private
                        // msgbox_text field.
                        details = Gui.Get<string>(form, "msgbox_text");
                        return true;
                    }))
                        Click(app, "当前绑定窗口详情");
                    Assert.StartsWith("聊天乙\n", details);
                    Assert.Contains("窗口编号：0x" + hex, details);
                    Assert.Contains("位置：" + near.Left + ", " + near.Top + " · " + near.Width + " × " + near.Height, details);

                    Click(app, "暂停跟随");
                    // With following paused, closing the bound window still clears the binding,
                    // the target and the button text within 4 s.
                    later.Kill();
                    Assert.True(Gui.Until(() => bar.Text == "选择聊天窗口", 4000));
                    Assert.Equal(IntPtr.Zero, Gui.Get<IntPtr>(app, "target"));
                    Assert.False(Gui.Get<bool>(app, "following"));
                }
            }
            finally { Kill(other); Kill(later); }
        });
    }

    [Fact]
    public void FollowsTheBoundWindow()
    {
        Gui.Run(delegate
        {
            IntPtr chat;
            var other = Gui.OtherWindow("跟随目标", out chat, "400x300+500+150");
            try
            {
                using (var app = Gui.Window(Gui.Scratch()))
                {
                    // Win32 SetWindowPos with NOSIZE, NOZORDER and NOACTIVATE (0x1, 0x4, 0x10)
                    // changes only the chat window's position.
                    Action<int, int> move = (x, y) => Gui.Call(Win, "SetWindowPos", chat, IntPtr.Zero, x, y, 0, 0, 0x1u | 0x4u | 0x10u);
                    // Left docking puts the panel's right edge on the chat window's left edge, and
                    // right docking puts the panel's left edge on its right edge, both at its top.
                    Func<bool, Point> docked = left => new Point(left ? Bounds(chat).Left - app.Width : Bounds(chat).Right, Bounds(chat).Top);
                    // No WinEvent hooks under X: the 1.5 s health timer brings the panel back.
                    Gui.Call(app, "Bind", chat);
                    Click(app, "无缝跟随右侧");
                    Gui.Until(() => app.Location == docked(false));
                    Assert.Equal(docked(false), app.Location);
                    move(600, 200);
                    Gui.Until(() => app.Location == docked(false), 4000);
                    Assert.Equal(docked(false), app.Location);
                    Click(app, "无缝跟随左侧");
                    Gui.Until(() => app.Location == docked(true));
                    // After the switch the panel sits at x 600 − width and y 200, which shows the
                    // earlier move took effect.
                    Assert.Equal(new Point(600 - app.Width, 200), app.Location);

                    Click(app, "暂停跟随");
                    move(700, 100);
                    // The pump runs longer than the health timer's 1.5 s, so a paused panel that
                    // still followed would have moved.
                    Gui.Pump(2000);
                    Assert.Equal(new Point(600 - app.Width, 200), app.Location);
                    Click(app, "无缝跟随左侧");
                    Gui.Until(() => app.Location == docked(true));
                    Assert.Equal(docked(true), app.Location);

                    // In Win32 ShowWindow, 6 minimizes and 9 restores. The panel hides with the
                    // minimized target and shows again with the restored one.
                    Gui.Call(Win, "ShowWindow", chat, 6);
                    Assert.True(Gui.Until(() => !app.Visible, 4000));
                    Gui.Call(Win, "ShowWindow", chat, 9);
                    Assert.True(Gui.Until(() => app.Visible, 4000));

                    var front = IntPtr.Zero;
                    // The foreground query is replaced with a closure over front, so the test
                    // decides which window counts as in front.
                    Gui.Set(app, "ForegroundReader", (Func<IntPtr>)(() => front));
                    Click(app, "仅在目标窗口前台时显示");
                    Assert.False(app.Visible);
                    front = chat;
                    Assert.True(Gui.Until(() => app.Visible, 4000));
                    Assert.Equal(docked(true), app.Location);
                }
            }
            finally { Kill(other); }
        });
    }

    [Fact]
    public void CollapsesToTheCapsule()
    {
        Gui.Run(delegate
        {
            var dir = Gui.Scratch();
            using (var app = Gui.Window(dir))
            {
                var capsule = Gui.Get<Capsule>(app, "collapseWidget");
                Click(app, "迷你圆点");
                // The chosen style is written to ui-options.xml straight away, and the second
                // window below reads it back.
                Assert.Contains("<CollapseStyle>迷你圆点</CollapseStyle>", File.ReadAllText(Path.Combine(dir, "ui-options.xml")));
                var expanded = app.Bounds;
                Click(app, "收起为悬浮胶囊");
                Assert.Equal(new Size(46, 46), app.Size);
                Assert.True(capsule.Visible);
                var press = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
                Gui.Call(capsule, "OnMouseDown", press);
                Gui.Call(capsule, "OnMouseUp", press);
                // A press and release at the same point count as a click, and the panel comes back
                // exactly at its earlier bounds.
                Assert.Equal(expanded, app.Bounds);
                Assert.False(capsule.Visible);

                // A real drag with the X pointer: the capsule hands it to the stand-in's window drag,
                // and the panel then opens with its right edge on the capsule, 62 px higher.
                Click(app, "收起为悬浮胶囊");
                var at = app.Location;
                // 23 is half of the 46 px capsule, so the pointer starts at its centre.
                var center = new Point(at.X + 23, at.Y + 23);
                var drag = Process.Start(new ProcessStartInfo("xdotool",
                    "mousemove " + center.X + " " + center.Y + " mousedown 1 sleep 0.5 mousemove " + (center.X + 20) + " " + (center.Y + 10) +
                    " sleep 0.5 mousemove " + (center.X - 80) + " " + (center.Y + 110) + " sleep 0.5 mouseup 1") { UseShellExecute = false });
                // The panel ends up 100 px left and 100 px down, which is the move from the
                // pointer's second position (+20, +10) to its third (−80, +110).
                Assert.True(Gui.Until(() => drag.HasExited && app.Location == new Point(at.X - 100, at.Y + 100), 5000));
                Gui.Pump(300);
                Assert.True(capsule.Visible);
                Gui.Call(capsule, "OnMouseDown", press);
                Gui.Call(capsule, "OnMouseUp", press);
                // The panel's right edge lines up with the capsule's right edge, and its top is 62
                // px above the capsule's top. A capsule at 400, 300 and a 400 px wide panel give
                // 46, 238.
                Assert.Equal(new Rectangle(at.X - 100 + 46 - expanded.Width, at.Y + 100 - 62, expanded.Width, expanded.Height), app.Bounds);

                // Hidden while following (as for a minimized target), the tray item shows it and pauses.
                Gui.Set(app, "following", true);
                app.Hide();
                Item(Gui.Get<ContextMenuStrip>(app, "trayMenu").Items, "显示话术宝（暂停跟随）").PerformClick();
                Assert.True(Gui.Until(() => app.Visible));
                Assert.False(Gui.Get<bool>(app, "following"));
            }
            using (var again = Gui.Window(dir))
            {
                // A new window in the same directory restores the 迷你圆点 style, and the capsule
                // still collapses to 46 × 46.
                Assert.Equal("迷你圆点", Gui.Get<Capsule>(again, "collapseWidget").Style);
                Click(again, "收起为悬浮胶囊");
                Assert.Equal(new Size(46, 46), again.Size);
            }
        });
    }

    [Fact]
    public void ResizesAndRemembersTheSize()
    {
        Gui.Run(delegate
        {
            var dir = Gui.Scratch();
            using (var app = Gui.Window(dir))
            {
                Click(app, "宽屏 · 400 × 760");
                Assert.Equal(new Size(400, 760), app.Size);
                var start = app.Bounds;
                Action<int, int> move = (dx, dy) =>
                {
                    // The real cursor is moved and then an empty mouse-move is sent, so the resize
                    // must read Cursor.Position rather than the event's zero coordinates.
                    Cursor.Position = new Point(Cursor.Position.X + dx, Cursor.Position.Y + dy);
                    Gui.Call(app, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
                };
                Func<Rectangle> outline = delegate
                {
                    var guide = Gui.Get<Form>(app, "resizeGuide");
                    // Empty while the guide form is missing or hidden, so outlined only matches a
                    // guide that is on screen.
                    return guide != null && guide.Visible ? guide.Bounds : Rectangle.Empty;
                };
                Action<Rectangle> outlined = r => { Gui.Until(() => outline() == r); Assert.Equal(r, outline()); };

                // The top-left corner dragged far past the minimum: the outline stops at 280 × 430.
                Cursor.Position = new Point(start.Left + 2, start.Top + 2);
                // WM_NCLBUTTONDOWN (0xA1) with hit-test 13 (HTTOPLEFT) starts a resize from the
                // top-left corner.
                Gui.Call(app, "WndProc", Message.Create(app.Handle, 0xA1, new IntPtr(13), IntPtr.Zero));
                move(2000, 2000);
                // The outline stops at the 280 × 430 minimum with its bottom-right corner fixed,
                // while the window keeps its bounds until the release.
                outlined(new Rectangle(start.Right - 280, start.Bottom - 430, 280, 430));
                Assert.Equal(start, app.Bounds);
                Gui.Call(app, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.Equal(new Rectangle(start.Right - 280, start.Bottom - 430, 280, 430), app.Bounds);
                Assert.False(Gui.Get<Form>(app, "resizeGuide").Visible);
                // Lets Mono take the end of the last pointer grab before the next drag grabs again.
                Gui.Pump(200);

                start = app.Bounds;
                Cursor.Position = new Point(start.Left + 2, start.Top + 200);
                // Hit-test 10 (HTLEFT) drags the left edge only. 80 px to the left makes the
                // outline 280 + 80 = 360 wide at the same height.
                Gui.Call(app, "WndProc", Message.Create(app.Handle, 0xA1, new IntPtr(10), IntPtr.Zero));
                move(-80, 0);
                outlined(new Rectangle(start.Left - 80, start.Top, 360, 430));
                // WM_KEYDOWN (0x100) with Escape (27) is handled, so ProcessCmdKey returns true.
                // The outline disappears and the bounds stay as they were.
                Assert.True((bool)Gui.Call(app, "ProcessCmdKey", Message.Create(app.Handle, 0x100, new IntPtr(27), IntPtr.Zero), Keys.Escape));
                Assert.False(Gui.Get<Form>(app, "resizeGuide").Visible);
                Assert.Equal(start, app.Bounds);
                Gui.Pump(200);

                Cursor.Position = new Point(start.Right - 5, start.Bottom - 5);
                // The grip's press starts a bottom-right resize. Moving by 45, 65 from 280 × 430
                // gives 325 × 495, with the top-left corner fixed.
                Gui.Call(Gui.Get<ResizeGrip>(app, "resizeGrip"), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                move(45, 65);
                outlined(new Rectangle(start.Left, start.Top, 325, 495));
                Assert.Equal(start, app.Bounds);
                Gui.Call(app, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.Equal(new Size(325, 495), app.Size);
                // The size is remembered once the window closes, and a new window over the same
                // directory opens at 325 × 495.
                app.Close();
            }
            using (var again = Gui.Window(dir))
                Assert.Equal(new Size(325, 495), again.Size);
        });
    }
}
