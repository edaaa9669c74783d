/*
 * Jobs 14–16 and 21 (shared/jobs.md): emoji mode, sticker mode, sticker categories, and the
 * window's always-on-top, data-folder and exit items, each driven through a main window built
 * behind the licence gate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class JobsMedia
{
    // Job 14: the mode tabs' overflow menu switches to 表情, 感谢 narrows the tiles, a click puts
    // 🤗 on the clipboard, and under 微信表情 a click puts the bracketed code [微笑].
    [Fact]
    public void EmojiModeInsertsTheEmojiOrThePlatformCode()
    {
        Gui.Run(delegate
        {
            IntPtr chat;
            using (var other = Gui.OtherWindow("emoji-chat", out chat))
            using (var app = Gui.Window(Gui.Scratch()))
            {
                try
                {
                    Gui.Call(app, "Bind", chat);
                    var tabs = Gui.Get<CategoryTabs>(app, "modeTabs");
                    Gui.Call(tabs, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, tabs.Width - 5, tabs.Height / 2, 0));
                    var menu = (ContextMenuStrip)Gui.Call(Gui.Type("PopupMenus"), "Current", tabs);
                    Assert.Equal(new[] { "话术", "表情", "表情包" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
                    menu.Items[1].PerformClick();
                    Assert.True(Gui.Until(() => (string)Gui.Get(app, "mode") == "表情"));

                    var grid = Gui.Get<MediaGrid>(app, "mediaGrid");
                    var search = Gui.Get<TextBox>(app, "search");
                    int all = grid.Count;
                    search.Text = "感谢";
                    Assert.True(Gui.Until(() => grid.Count == 2));
                    Assert.True(all > 2);
                    Paste(app, grid);
                    Assert.Equal("🤗", Clipboard.GetText());

                    Gui.Get<SubcategoryButtons>(app, "emojiButtons").Choose(1);
                    search.Text = "";
                    Assert.True(Gui.Until(() => grid.Count > 2));
                    Paste(app, grid);
                    Assert.Equal("[微笑]", Clipboard.GetText());
                }
                finally { other.Kill(); }
            }
        });
    }

    // Job 15: two PNGs and a GIF, one chosen twice, become three stickers with thumbnails; the
    // manage dialog renames one and moves it to a category; the category filter and search find
    // it; a click pastes the image, 作为原文件粘贴 the original file, and the earlier clipboard
    // text comes back after each; 移除 drops it.
    [Fact]
    public void StickerModeAddsFiltersPastesAndManagesImages()
    {
        Gui.Run(delegate
        {
            var dir = Gui.Scratch();
            string a = Image(dir, "a.png", Color.Red, ImageFormat.Png), b = Image(dir, "b.png", Color.Blue, ImageFormat.Png), c = Image(dir, "c.gif", Color.Green, ImageFormat.Gif);
            IntPtr chat;
            using (var other = Gui.OtherWindow("sticker-chat", out chat))
            using (var app = Gui.Window(Gui.Scratch()))
            {
                try
                {
                    Gui.Call(app, "Bind", chat);
                    Gui.Call(app, "SetMode", "表情包");
                    var grid = Gui.Get<MediaGrid>(app, "mediaGrid");
                    using (Gui.Answer(f => Gui.FileDialog(f, "\"" + a + "\" \"" + b + "\" \"" + c + "\" \"" + a + "\"")))
                    {
                        Gui.Get<Button>(app, "newContentButton").PerformClick();
                        Assert.True(Gui.Until(() => grid.Count == 3 && !Gui.Get<bool>(app, "ioBusy")));
                    }
                    var library = Gui.Get<StickerLibrary>(app, "stickerLibrary");
                    Assert.Equal(1, library.Items.Count(s => s.Gif));
                    grid.Refresh();
                    Assert.True(Gui.Until(() => grid.CachedThumbnails == 3));

                    var next = library.Clone();
                    next.AddCategory("售后");
                    Assert.True((bool)Gui.Call(app, "SaveStickerLibrary", next));
                    using (Gui.Answer(delegate (Form f)
                    {
                        if (f.Text != "管理表情包") return false;
                        Gui.Find<TextBox>(f).Text = "感谢图";
                        Gui.Find<ComboBox>(f).SelectedItem = "售后";
                        Gui.Click(f, "保存");
                        Gui.Until(() => !Gui.Get<bool>(app, "ioBusy"));
                        f.DialogResult = DialogResult.Cancel;
                        return true;
                    }))
                        Menu(grid, "重命名 / 移除");
                    var buttons = Gui.Get<SubcategoryButtons>(app, "stickerButtons");
                    buttons.Choose(Enumerable.Range(0, buttons.Count).First(i => buttons.Item(i) == "售后"));
                    Assert.Equal(1, grid.Count);
                    buttons.Choose(0);
                    Assert.Equal(3, grid.Count);
                    Gui.Get<TextBox>(app, "search").Text = "感谢";
                    Assert.True(Gui.Until(() => grid.Count == 1));
                    var sticker = Gui.Get<StickerLibrary>(app, "stickerLibrary").Items.Single(s => s.Name == "感谢图");
                    Assert.Equal("售后", sticker.Category);

                    Clipboard.SetText("earlier");
                    Paste(app, grid, () => Assert.True(Clipboard.ContainsImage()));
                    Assert.Equal("earlier", Clipboard.GetText());
                    var store = new StickerStore(Gui.Get<Store>(app, "store").DirectoryPath);
                    Paste(app, grid, delegate
                    {
                        Assert.True(Clipboard.ContainsFileDropList());
                        Assert.Equal(new[] { store.Original(sticker.File) }, Clipboard.GetFileDropList().Cast<string>());
                    }, "作为原文件粘贴");
                    Assert.Equal("earlier", Clipboard.GetText());

                    using (Gui.Answer(f => { if (f.Text != "管理表情包") return false; Gui.Click(f, "从列表移除"); return true; }))
                        Menu(grid, "重命名 / 移除");
                    Assert.Equal(0, grid.Count);
                    Assert.Equal(2, store.Load().Items.Count);
                }
                finally { other.Kill(); }
            }
        });
    }

    // Job 16: in the category dialog a new category is added, 售后 renamed (its message counts
    // its two images) and deleted (the images move to 未分类); cancelled prompts change nothing.
    // ＋ in emoji mode under 微信表情 imports an image into a category named 微信表情.
    [Fact]
    public void StickerCategoriesAreAddedRenamedDeletedAndImportedPerPlatform()
    {
        Gui.Run(delegate
        {
            var dir = Gui.Scratch();
            var store = new StickerStore(dir);
            var seed = new StickerLibrary();
            seed.AddCategory("售后");
            store.Save(store.Add(seed, new[] { Image(dir, "a.png", Color.Red, ImageFormat.Png), Image(dir, "b.png", Color.Blue, ImageFormat.Png) }, null, "售后").Data);
            using (var app = Gui.Window(dir))
            {
                var answers = new Queue<string>(new[] { "新品", null, "感谢", null });
                var messages = new List<string>();
                var steps = new List<string>();
                using (Gui.Answer(delegate (Form f)
                {
                    if (Gui.MessageBoxAnswer(f, DialogResult.OK)) { messages.Add((string)Gui.Get(f, "msgbox_text")); return true; }
                    if (f.Text == "新分类" || f.Text == "重命名分类")
                    {
                        var answer = answers.Dequeue();
                        if (answer == null) { f.DialogResult = DialogResult.Cancel; return true; }
                        Gui.Find<TextBox>(f).Text = answer;
                        Gui.Click(f, "确定");
                        return true;
                    }
                    if (f.Text != "管理表情包分类") return false;
                    // Records the saved categories after each step; asserts wait for the dialog to close.
                    var names = Gui.Find<ListBox>(f);
                    foreach (var step in new[] { "＋ 新分类", "＋ 新分类", "售后:重命名", "感谢:重命名", "删除分类" })
                    {
                        if (step.Contains(":")) names.SelectedItem = step.Split(':')[0];
                        Gui.Click(f, step.Split(':').Last());
                        steps.Add(string.Join(" ", store.Load().Categories));
                    }
                    Gui.Click(f, "完成");
                    return true;
                }))
                {
                    Gui.Call(app, "SetMode", "表情包");
                    Gui.Get<Button>(app, "categoryManageButton").PerformClick();
                }
                Assert.Equal(new[] { "未分类 售后 新品", "未分类 售后 新品", "未分类 感谢 新品", "未分类 感谢 新品", "未分类 新品" }, steps);
                Assert.Empty(answers);
                Assert.Contains("同步 2 张图片", messages[0]);
                Assert.Contains("2 张图片移入", messages[1]);
                Assert.All(store.Load().Items, s => Assert.Equal("未分类", s.Category));

                Gui.Call(app, "SetMode", "表情");
                Gui.Get<SubcategoryButtons>(app, "emojiButtons").Choose(1);
                var c = Image(dir, "c.png", Color.Green, ImageFormat.Png);
                using (Gui.Answer(f => Gui.FileDialog(f, c)))
                {
                    Gui.Get<Button>(app, "categoryManageButton").PerformClick();
                    Assert.True(Gui.Until(() => store.Load().Items.Count == 3 && !Gui.Get<bool>(app, "ioBusy")));
                }
                Assert.Contains("微信表情", store.Load().Categories);
                Assert.Equal("微信表情", store.Load().Items.Last().Category);
                Assert.Equal("表情包", Gui.Get(app, "mode"));
                Assert.Equal(1, Gui.Get<MediaGrid>(app, "mediaGrid").Count);
            }
        });
    }

    // Job 21: 始终置顶 toggles TopMost; 打开数据目录 creates the data folder and hands it to the
    // desktop's opener; 退出话术宝 is refused while a paste (busy) or file work (ioBusy) runs and
    // closes the window once both are clear.
    [Fact]
    public void AlwaysOnTopDataFolderAndExit()
    {
        Gui.Run(delegate
        {
            var data = Path.Combine(Gui.Scratch(), "data");
            using (var app = Gui.Window(data))
            {
                var menu = Gui.Get<ContextMenuStrip>(app, "menu");
                Func<string, ToolStripItem> item = text => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
                item("始终置顶").PerformClick();
                Assert.False(app.TopMost);
                item("始终置顶").PerformClick();
                Assert.True(app.TopMost);

                // Mono opens a folder through xdg-open, which this machine lacks (and Mono 6.8 did not
                // launch a stand-in one put on PATH): the Win32Exception it raises is let pass.
                Assert.False(Directory.Exists(data));
                try { item("打开数据目录").PerformClick(); }
                catch (System.ComponentModel.Win32Exception) { }
                Assert.True(Directory.Exists(data));

                var status = Gui.Get<Label>(app, "status");
                foreach (var flag in new[] { "busy", "ioBusy" })
                {
                    Gui.Set(app, flag, true);
                    item("退出话术宝").PerformClick();
                    Gui.Pump(100);
                    Assert.False(app.IsDisposed);
                    Assert.StartsWith("正在", status.Text);
                    Gui.Set(app, flag, false);
                    status.Text = "";
                }
                item("退出话术宝").PerformClick();
                Assert.True(Gui.Until(() => app.IsDisposed));
            }
        });
    }

    static string Image(string dir, string name, Color color, ImageFormat format)
    {
        var path = Path.Combine(dir, name);
        using (var bitmap = new Bitmap(24, 24))
        {
            using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
            bitmap.Save(path, format);
        }
        return path;
    }

    // Right-clicks the first tile and clicks the item of its menu, pumping until it has run.
    static void Menu(MediaGrid grid, string item)
    {
        Gui.Call(grid, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 10, 10, 0));
        var menu = (ContextMenuStrip)Gui.Call(Gui.Type("PopupMenus"), "Current", grid);
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
        Gui.Pump(100);
    }

    // Clicks the first tile (or its menu item), checks what it put on the clipboard while the
    // paste runs, and waits for the paste to finish.
    static void Paste(App app, MediaGrid grid, Action during = null, string item = null)
    {
        if (item == null) Gui.Call(grid, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
        else Menu(grid, item);
        Assert.True(Gui.Until(() => Gui.Get<bool>(app, "busy")));
        if (during != null) during();
        Assert.True(Gui.Until(() => !Gui.Get<bool>(app, "busy")));
    }
}
