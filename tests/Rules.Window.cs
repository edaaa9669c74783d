/*
 * The rules the window jobs rest on: the resize rectangle and border hit codes, the panel's place
 * beside the bound window, the foreground truth table and the target's window family, the saved
 * window size's clamping and fallbacks, and the collapsed size of each capsule style.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

public class WindowRules
{
    /// <summary>
    /// The smallest size ResizeRectangle may return, passed to it as the minimum.
    /// </summary>
    static readonly Size Minimum = new Size(280, 430);

    /// <summary>
    /// Codes 10 to 17 each move their own sides by the (35,45) drag: code 10 gives x 100+35=135 and
    /// width 400−35=365, code 17 grows width and height to 435 and 645; code 1 changes nothing.
    /// </summary>
    [Theory]
    [InlineData(10, 135, 100, 365, 600)]
    [InlineData(11, 100, 100, 435, 600)]
    [InlineData(12, 100, 145, 400, 555)]
    [InlineData(13, 135, 145, 365, 555)]
    [InlineData(14, 100, 145, 435, 555)]
    [InlineData(15, 100, 100, 400, 645)]
    [InlineData(16, 135, 100, 365, 645)]
    [InlineData(17, 100, 100, 435, 645)]
    [InlineData(1, 100, 100, 400, 600)]
    public void ResizeMovesOnlyTheDraggedSides(int edge, int x, int y, int width, int height)
    {
        var start = new Rectangle(100, 100, 400, 600);
        Assert.Equal(new Rectangle(x, y, width, height), (Rectangle)Gui.Call(typeof(App), "ResizeRectangle", start, new Point(35, 45), edge, Minimum));
        // Past the minimum the far sides stay anchored.
        var shrunk = (Rectangle)Gui.Call(typeof(App), "ResizeRectangle", start, new Point(edge == 1 ? 0 : 300, edge == 1 ? 0 : 300), edge, Minimum);
        // Top-left would shrink to 100×300, so it stops at 280×430 with the right and bottom edges
        // still at 500 and 700.
        if (edge == 13) Assert.Equal(new Rectangle(220, 270, 280, 430), shrunk);
        // Growing has no cap: 400+300 by 600+300.
        if (edge == 17) Assert.Equal(new Rectangle(100, 100, 700, 900), shrunk);
        // Bottom-left: width stops at 280 keeping the right edge at 500, while height grows to
        // 900.
        if (edge == 16) Assert.Equal(new Rectangle(220, 100, 280, 900), shrunk);
        Assert.True(shrunk.Width >= 280 && shrunk.Height >= 430);
    }

    /// <summary>
    /// On a 320×730 window the top, bottom and right bands are 8 pixels deep (y 0–7, y 722–729, x
    /// 312–319); along a border, points within 19 pixels of an end, such as (18,3) or (301,7),
    /// count as the corner, and 1 means no border.
    /// </summary>
    [Theory]
    [InlineData(5, 5, 13)]
    [InlineData(18, 3, 13)]
    [InlineData(3, 18, 13)]
    [InlineData(19, 3, 12)]
    [InlineData(315, 5, 14)]
    [InlineData(301, 7, 14)]
    [InlineData(300, 7, 12)]
    [InlineData(5, 725, 16)]
    [InlineData(315, 725, 17)]
    [InlineData(4, 300, 10)]
    [InlineData(8, 300, 1)]
    [InlineData(312, 300, 11)]
    [InlineData(311, 300, 1)]
    [InlineData(160, 7, 12)]
    [InlineData(160, 8, 1)]
    [InlineData(160, 722, 15)]
    [InlineData(160, 721, 1)]
    [InlineData(160, 300, 1)]
    public void BorderHitsGiveTheSizingCodes(int x, int y, int code)
    {
        Assert.Equal(code, (int)Gui.Call(typeof(App), "ResizeHit", new Point(x, y), new Size(320, 730), false));
        // A collapsed capsule has no sizing border at all.
        Assert.Equal(1, (int)Gui.Call(typeof(App), "ResizeHit", new Point(x, y), new Size(320, 730), true));
    }

    /// <summary>
    /// The panel goes beside the window's right edge, or left when asked, then is clamped into the
    /// area: at wx 100 on the left, 100−320=−220 clamps to 0; at wy 500, 500+730 exceeds 1000 so y
    /// becomes 270.
    /// </summary>
    [Theory]
    [InlineData(100, 100, false, 0, 0, 1600, 1000, 320, 730, 500, 100, 320, 730)]
    [InlineData(600, 100, true, 0, 0, 1600, 1000, 320, 730, 280, 100, 320, 730)]
    [InlineData(1100, 100, false, 0, 0, 1600, 1000, 320, 730, 1280, 100, 320, 730)]
    [InlineData(100, 100, true, 0, 0, 1600, 1000, 320, 730, 0, 100, 320, 730)]
    [InlineData(600, 500, false, 0, 0, 1600, 1000, 320, 730, 1000, 270, 320, 730)]
    [InlineData(600, -50, false, 0, 0, 1600, 1000, 320, 730, 1000, 0, 320, 730)]
    [InlineData(600, 100, false, 0, 0, 1600, 1000, 2000, 1200, 0, 0, 1600, 1000)]
    [InlineData(-1000, 100, false, -1920, 0, 1920, 1080, 320, 730, -600, 100, 320, 730)]
    [InlineData(-1000, 100, true, -1920, 0, 1920, 1080, 320, 730, -1320, 100, 320, 730)]
    [InlineData(-1900, 100, true, -1920, -200, 1920, 1080, 320, 730, -1920, 100, 320, 730)]
    [InlineData(-500, -300, false, -1920, -200, 1920, 1080, 320, 730, -320, -200, 320, 730)]
    public void PanelSitsBesideTheWindowInsideTheArea(int wx, int wy, bool left, int ax, int ay, int aw, int ah, int pw, int ph, int x, int y, int width, int height)
    {
        // The window is always 400×300; a 2000×1200 panel shrinks to the whole 1600×1000 area, and
        // areas with negative origins clamp the same way, so −2220 becomes −1920.
        var window = new Rectangle(wx, wy, 400, 300);
        Assert.Equal(new Rectangle(x, y, width, height), App.Position(window, new Rectangle(ax, ay, aw, ah), new Size(pw, ph), left));
    }

    [Fact]
    public void ForegroundOnlyHidesOnlyWhenNeitherTargetNorOwnWindowIsInFront()
    {
        // ShouldShow is false in just one of the 16 combinations: following and enabled while
        // neither the target nor the app's own UI is active.
        var policy = Gui.Type("ForegroundPolicy");
        foreach (var following in new[] { false, true })
            foreach (var enabled in new[] { false, true })
                foreach (var targetActive in new[] { false, true })
                    foreach (var ownUi in new[] { false, true })
                        Assert.Equal(!(following && enabled && !targetActive && !ownUi),
                            (bool)Gui.Call(policy, "ShouldShow", following, enabled, targetActive, ownUi));
    }

    [Fact]
    public void TargetFamilyTakesTheWindowItsChildrenAndOwnedWindows()
    {
        Gui.Run(delegate
        {
            var policy = Gui.Type("ForegroundPolicy");
            var win = Gui.Type("Win");
            Func<string, IntPtr> top = title => ((System.Collections.Generic.List<IntPtr>)Gui.Call(win, "VisibleWindows")).Single(h => (string)Gui.Call(win, "Title", h) == title);
            Func<IntPtr, IntPtr, bool> family = (foreground, target) => (bool)Gui.Call(policy, "TargetFamily", foreground, target);
            IntPtr stranger;
            // The returned process supplies a top-level window outside both forms, and finally
            // kills it even if an assertion fails.
            var other = Gui.OtherWindow("无关窗口", out stranger);
            try
            {
                using (var owner = new Form { Text = "目标主窗口" })
                using (var owned = new Form { Text = "目标子对话框", Owner = owner })
                {
                    var button = new Button();
                    owner.Controls.Add(button);
                    owner.Show();
                    owned.Show();
                    // Handles are found by title among Win.VisibleWindows, so the test waits for
                    // the owned form to show and pumps messages before searching.
                    Gui.Until(() => (bool)Gui.Call(win, "IsWindowVisible", owned.Handle), 3000);
                    Gui.Pump(200);
                    IntPtr target = top("目标主窗口"), dialog = top("目标子对话框");
                    // The family runs one way: the target's child button and owned dialog belong
                    // to it, but the target does not belong to the dialog's, and a stranger or
                    // zero handle on either side never matches.
                    Assert.True(family(target, target));
                    Assert.True(family(button.Handle, target));
                    Assert.True(family(dialog, target));
                    Assert.False(family(target, dialog));
                    Assert.False(family(stranger, target));
                    Assert.False(family(target, stranger));
                    Assert.False(family(IntPtr.Zero, target));
                    Assert.False(family(target, IntPtr.Zero));
                }
            }
            finally { other.Kill(); }
        });
    }

    [Theory]
    [InlineData(200, 1000, 0, 0, 1920, 900, 280, 900)]
    [InlineData(500, 600, 0, 0, 1920, 1080, 500, 600)]
    [InlineData(100, 100, 0, 0, 1920, 1080, 280, 430)]
    [InlineData(2500, 1500, -1920, 0, 1920, 1080, 1920, 1080)]
    [InlineData(500, 600, 0, 0, 250, 400, 250, 400)]
    public void SavedSizeIsClampedBetweenMinimumAndArea(int w, int h, int ax, int ay, int aw, int ah, int width, int height)
    {
        // Width and height are clamped separately: 200 rises to 280 and 1000 falls to 900, while
        // an area smaller than the minimum, such as 250×400, wins over it.
        var clamp = (Size)Gui.Call(Gui.Type("WindowPreferences"), "Clamp", new Size(w, h), new Rectangle(ax, ay, aw, ah));
        Assert.Equal(new Size(width, height), clamp);
    }

    [Fact]
    public void LoadingTheSizeFallsBackOnAMissingOrBrokenFile()
    {
        var prefs = Gui.Type("WindowPreferences");
        var dir = Gui.Scratch();
        var file = Path.Combine(dir, "window-layout.xml");
        var area = new Rectangle(0, 0, 1600, 600);
        Func<Size> load = () => (Size)Gui.Call(prefs, "Load", dir, new Size(320, 730), area);
        // With no file, the 320×730 default is clamped to the 600-high area; a truncated file
        // gives the same result.
        Assert.Equal(new Size(320, 600), load());
        File.WriteAllText(file, "<WindowLayout><Width>abc");
        Assert.Equal(new Size(320, 600), load());
        File.WriteAllText(file, "<WindowLayout><Width>50</Width><Height>5000</Height></WindowLayout>");
        // Saved values are clamped too: 50×5000 becomes 280×600.
        Assert.Equal(new Size(280, 600), load());
        Gui.Call(prefs, "Save", dir, new Size(410, 520));
        Assert.Equal(new Size(410, 520), load());
        // Save leaves no .tmp file beside window-layout.xml.
        Assert.False(File.Exists(file + ".tmp"));
    }

    [Theory]
    [InlineData("横向胶囊", "横向胶囊", 144, 46)]
    [InlineData("竖向侧签", "竖向侧签", 42, 132)]
    [InlineData("迷你圆点", "迷你圆点", 46, 46)]
    [InlineData("紧凑方块", "紧凑方块", 66, 58)]
    [InlineData("不存在的样式", "横向胶囊", 144, 46)]
    [InlineData(null, "横向胶囊", 144, 46)]
    public void EachStyleCollapsesToItsOwnSize(string saved, string style, int width, int height)
    {
        Gui.Run(delegate
        {
            var dir = Gui.Scratch();
            var options = Path.Combine(dir, "ui-options.xml");
            // In the null case the file is written as truncated XML, which like an unknown name
            // falls back to 横向胶囊.
            if (saved == null) File.WriteAllText(options, "<UserPreferences><CollapseStyle>");
            else using (var stream = File.Create(options)) new XmlSerializer(typeof(UserPreferences)).Serialize(stream, new UserPreferences { CollapseStyle = saved });
            using (var app = Gui.Window(dir))
            {
                var expanded = app.Bounds;
                Gui.Call(app, "Collapse");
                Assert.Equal(style, Gui.Get<Capsule>(app, "collapseWidget").Style);
                Assert.Equal(new Size(width, height), app.Size);
                // Collapsing keeps the right edge and sits 62 below the expanded top, so a
                // 144-wide capsule starts at expanded.Right−144.
                Assert.Equal(new Point(expanded.Right - width, expanded.Top + 62), app.Location);
                // The resize grip is hidden while collapsed.
                Assert.False(Gui.Get<ResizeGrip>(app, "resizeGrip").Visible);
                Gui.Call(app, "Expand");
                // Expand restores exactly the bounds from before Collapse.
                Assert.Equal(expanded, app.Bounds);
            }
        });
    }
}
