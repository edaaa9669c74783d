/*
 * The phrase jobs (5–13 of shared/jobs.md), each driven through a main window built behind the
 * licence gate: browsing, using, copying and pinning phrases, the editor, managing categories,
 * importing and exporting tables, and converting an older phrases.xml.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

/// <summary>
/// Each test starts a main window over a scratch directory through Gui.Window, drives its private
/// members by name through the Gui reflection helpers, and checks both what the window shows and
/// what a fresh Store reads back from disk.
/// </summary>
public class PhraseJobs
{
    /// <summary>
    /// The starting group tree of Library.Fresh() in the form Tree produces: groups are joined by
    /// commas, each is its name, a colon and its children joined by plus signs. Tests compare
    /// against it to show that a step left the categories as they were, or only appended to them.
    /// </summary>
    const string FreshTree = "自营问题:商品咨询+订单物流+售后处理,分销问题:入驻合作+佣金结算+推广素材";
    /// <summary>
    /// Builds a new Store over the directory on every call, so assertions see what was written to
    /// disk rather than the window's in-memory library; the migrated flag is ignored.
    /// </summary>
    static Library Saved(string dir) { bool migrated; return new Store(dir).Load(out migrated); }
    /// <summary>
    /// Keeps group and child order, so a group 售后服务 with the one child 退货 renders as "售后服务:退货", and
    /// a group with no children ends in a bare colon, as in "售后服务:".
    /// </summary>
    static string Tree(Library library) { return string.Join(",", library.Groups.Select(g => g.Name + ":" + string.Join("+", g.Children))); }
    static PhraseList List(App app) { return Gui.Get<PhraseList>(app, "list"); }
    static string Status(App app) { return Gui.Get<Label>(app, "status").Text; }
    /// <summary>
    /// BeginInvoke queues the action on the control's thread, so it runs only after the current
    /// handler, such as a dialog-shown callback, has returned.
    /// </summary>
    static void Later(Control control, Action action) { control.BeginInvoke((MethodInvoker)delegate { action(); }); }
    static void ChooseGroup(App app, string name) { Gui.Get<ComboBox>(app, "groups").SelectedItem = name; }

    /// <summary>
    /// The list row (header rows count) that shows the first phrase matching, or -1.
    /// </summary>
    static int Row(PhraseList list, Func<Phrase, bool> match)
    {
        // Rows whose Phrase value is not a Phrase, such as group headers, are skipped but still
        // counted in i, so the index is the row as the list draws it, headers included.
        var display = (IList)Gui.Get(list, "display");
        for (int i = 0; i < display.Count; i++)
            if (Gui.Get(display[i], "Phrase") is Phrase phrase && match(phrase)) return i;
        return -1;
    }

    /// <summary>
    /// Releases a mouse button over a row: on its text, its pin zone ("pin") or a header's ＋ ("plus").
    /// </summary>
    static void Press(PhraseList list, int row, MouseButtons button, string where = "")
    {
        // The right edge of the row area, 11 px in when the thin scrollbar is showing, so the pin
        // and plus zones are measured from the edge the user sees.
        int right = list.ClientSize.Width - (Gui.Get<Control>(list, "scroll").Visible ? 11 : 0);
        // The pin zone is 20 px and the header ＋ 42 px in from that edge, and plain text is hit at
        // 60 px. For example, a 300 px wide client area with the scrollbar shown gives right 289,
        // pin x 269 and plus x 247.
        int x = where == "pin" ? right - 20 : where == "plus" ? right - 42 : 60;
        // Converts the row to a y inside the visible area, 5 px below its top: with scroll Value
        // 1, row 3 lands at 2 × RowHeight + 5. Only the release is sent, and no press before it.
        Gui.Call(list, "OnMouseUp", new MouseEventArgs(button, 1, x, (row - Gui.Get<ThinScroll>(list, "scroll").Value) * PhraseList.RowHeight + 5, 0));
    }

    /// <summary>
    /// A right release opens the row's context menu. The item is then found by its exact text
    /// (First throws if there is none) and clicked.
    /// </summary>
    static void MenuItem(PhraseList list, int row, string text)
    {
        Press(list, row, MouseButtons.Right);
        var menu = Gui.Get<ContextMenuStrip>(list, "menu");
        menu.Close();
        menu.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
    }

    /// <summary>
    /// Opens a dialog and answers it: each Sheet is filled, then the button fill names is pressed
    /// (null, or an error in fill, closes it); message boxes get Yes and the colour dialog #123456.
    /// Gives their titles.
    /// </summary>
    static List<string> Dialogs(Action open, Func<Form, string> fill)
    {
        var titles = new List<string>();
        Exception error = null;
        // The callback sees each form shown while open() runs. It returns false for a form that is
        // neither a Sheet, the colour dialog nor a message box it can answer, so such a form is
        // left unhandled and its title is not recorded.
        using (Gui.Answer(delegate (Form f)
        {
            if (f is Sheet)
            {
                string button = null;
                // An exception from fill leaves button null, so the sheet is still closed and
                // open() can return. Only the first exception is kept.
                try { button = fill(f); }
                catch (Exception e) { error = error ?? e; }
                // The press or close is queued on the sheet itself, so it happens after this
                // callback returns and the sheet has finished showing.
                Later(f, () => { if (button == null) f.Close(); else Gui.Click(f, button); });
            }
            else if (f.GetType().Name == "DialogForm")
            {
                ((ColorDialog)Gui.Get(f, "owner")).Color = Color.FromArgb(0x12, 0x34, 0x56);
                // The colour is set on the ColorDialog behind the form before OK, so the editor's
                // custom badge colour comes back as #123456.
                f.DialogResult = DialogResult.OK;
            }
            else if (!Gui.MessageBoxAnswer(f, DialogResult.Yes)) return false;
            // Titles are recorded in the order the forms appear, nested ones included. An editor
            // whose 删除 raises a confirmation gives "编辑话术" and then "话术宝".
            titles.Add(f.Text);
            return true;
        }))
            open();
        // ExceptionDispatchInfo rethrows the first failure from fill with its original stack once
        // open() has returned, so an assertion inside fill still fails the test.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return titles;
    }

    /// <summary>
    /// The editor's content box is the multiline TextBox; the other text boxes are single-line.
    /// </summary>
    static TextBox Body(Form editor) { return Gui.Find<TextBox>(editor, t => t.Multiline); }

    [Fact]
    public void BrowseTabsSubcategoriesSearchAndGroupedList()
    {
        var dir = Gui.Scratch();
        var seed = Library.Fresh();
        // Pins the fifth phrase (index 4), so the 全部问题 view shows one pinned phrase and the
        // counter gains "· 置顶 1".
        seed.Phrases[4].Pinned = true;
        new Store(dir).Save(seed);
        Gui.Run(delegate
        {
            using (var app = Gui.Window(dir))
            {
                var list = List(app);
                var tabs = Gui.Get<CategoryTabs>(app, "categoryTabs");
                var subs = Gui.Get<SubcategoryButtons>(app, "subButtons");
                var counter = Gui.Get<Label>(app, "counter");
                var search = Gui.Get<TextBox>(app, "search");
                Assert.Equal("常用回复 3", counter.Text);

                // The overflow menu lists every tab; 全部问题 shows six groups, the pinned one first.
                Gui.Call(tabs, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, tabs.Width - 5, 10, 0));
                // A release 5 px from the strip's right edge opens the overflow menu;
                // PopupMenus.Current returns the menu shown for the tabs.
                var overflow = (ContextMenuStrip)Gui.Call(Gui.Type("PopupMenus"), "Current", tabs);
                Assert.Equal(new[] { "全部问题", "自营问题", "分销问题" }, overflow.Items.Cast<ToolStripItem>().Select(i => i.Text));
                overflow.Close();
                overflow.Items[0].PerformClick();
                // The counter updates after the tab change, so the test waits up to 1000 ms for
                // it.
                Assert.True(Gui.Until(() => counter.Text == "常用回复 6 · 置顶 1", 1000), counter.Text);
                Assert.Equal(6, list.GroupHeaders);
                // Row 1 because the first group header is row 0. A left press on that header
                // toggles the group: the pinned row leaves the display, and the second press
                // brings it back at row 1.
                Assert.Equal(1, Row(list, p => p.Pinned));
                Press(list, 0, MouseButtons.Left);
                Assert.Equal(-1, Row(list, p => p.Pinned));
                Press(list, 0, MouseButtons.Left);
                Assert.Equal(1, Row(list, p => p.Pinned));

                // In the smallest window, a press dragged below the list and released there hits
                // no row, though rows lie below.
                app.Height = app.MinimumSize.Height;
                Gui.Pump(50);
                var display = (IList)Gui.Get(list, "display");
                // below is 5 px past the bottom of the list's client area, a y at which a row
                // would exist if the list reached that far.
                int rows = display.Count, below = list.ClientSize.Height + 5;
                Assert.True(rows > below / PhraseList.RowHeight);
                // Any dialog that opens is closed at once, and Assert.Empty shows that none did.
                // The row count and the -1 selection show the release neither ran a phrase nor
                // selected one.
                Assert.Empty(Dialogs(() => Gui.Call(list, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 60, below, 0)), f => null));
                Assert.Equal(rows, display.Count);
                Assert.Equal(-1, Gui.Get<int>(list, "selected"));

                // A click on the 分销问题 tab, then a sub-category button.
                var widths = Gui.Get<List<float>>(tabs, "widths");
                // The tab widths are summed and the strip's scroll offset subtracted, to land 5 px
                // inside the third tab, which is 分销问题 in the overflow order.
                Gui.Call(tabs, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, (int)(widths[0] + widths[1] + 5) - Gui.Get<int>(tabs, "offset"), 10, 0));
                // Index 0 clears the sub-category filter and 1–3 are the group's sub-categories,
                // so 3 is 推广素材. Choose(0) below restores the whole group before the search.
                Assert.Equal("推广素材", subs.Item(3));
                subs.Choose(3);
                Assert.Equal("常用回复 1", counter.Text);
                Assert.Equal(1, Row(list, p => p.Category == "推广素材"));
                subs.Choose(0);

                // Search waits for typing to pause; Ctrl+F selects its text.
                search.Text = "佣金";
                // Straight after typing, the counter still shows the whole 分销问题 group. The
                // filtered count arrives only after the pause, so the test waits up to 2000 ms.
                Assert.Equal("常用回复 3 · 置顶 1", counter.Text);
                Assert.True(Gui.Until(() => counter.Text == "常用回复 1 · 置顶 1", 2000), counter.Text);
                search.Select(0, 0);
                Gui.Call(app, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.F));
                // A selection length of 2 is the whole of "佣金", the search text.
                Assert.Equal(2, search.SelectionLength);
            }
        });
    }

    [Fact]
    public void UsePhrasePastesIntoTheBoundWindow()
    {
        Gui.Run(delegate
        {
            IntPtr chat;
            // OtherWindow runs another program's window and gives its handle in chat. The finally
            // below kills that process if an assertion fails first.
            using (var other = Gui.OtherWindow("chat-use", out chat))
            using (var app = Gui.Window(Gui.Scratch()))
            {
                try
                {
                    var list = List(app);
                    var phrases = Gui.Get<Library>(app, "library").Phrases;

                    // No target yet: the window picker opens.
                    Assert.Equal(new[] { "选择要回复的窗口" }, Dialogs(() => Press(list, 1, MouseButtons.Left), f => null));
                    Assert.Equal("请先选择聊天窗口", Status(app));

                    // Bound: clipboard, the chat window in front, paste and Enter.
                    Gui.Call(app, "Bind", chat);
                    Press(list, 1, MouseButtons.Left);
                    // The paste finishes after the press returns, so the status is polled. The
                    // clipboard must hold phrases[0] and the chat window must be in front.
                    Assert.True(Gui.Until(() => Status(app) == "已执行粘贴和回车"), Status(app));
                    Assert.Equal(phrases[0].Content, Clipboard.GetText());
                    Assert.Equal(chat, (IntPtr)Gui.Call(Gui.Type("Win"), "GetForegroundWindow"));

                    // Enter on the next phrase with auto-send off pastes only.
                    Gui.Get<CheckBox>(app, "autoSend").Checked = false;
                    // Down moves the selection to the next phrase, and Return uses it as a click
                    // would, here with phrases[1].
                    Gui.Call(list, "OnKeyDown", new KeyEventArgs(Keys.Down));
                    Gui.Call(list, "OnKeyDown", new KeyEventArgs(Keys.Return));
                    Assert.True(Gui.Until(() => Status(app) == "已执行粘贴"), Status(app));
                    Assert.Equal(phrases[1].Content, Clipboard.GetText());

                    // A held modifier refuses before touching the clipboard.
                    Clipboard.SetText("unchanged");
                    // xdotool holds Control down in the X server. The finally releases it even if
                    // the press throws, so the key is not left held for later tests.
                    Process.Start("xdotool", "keydown Control_L").WaitForExit();
                    try { Press(list, 1, MouseButtons.Left); }
                    finally { Process.Start("xdotool", "keyup Control_L").WaitForExit(); }
                    Assert.Equal("请松开修饰键后重试", Status(app));
                    // The clipboard keeps "unchanged", which shows the refusal happened before
                    // anything was copied.
                    Assert.Equal("unchanged", Clipboard.GetText());

                    // The window closes before it comes to the front: the paste gives up and frees the next one.
                    Press(list, 1, MouseButtons.Left);
                    other.Kill();
                    other.WaitForExit();
                    Assert.True(Gui.Until(() => Status(app) == "已执行粘贴 · 未插入，目标窗口未能前置"), Status(app));
                    // busy being false after the failed paste means a following press is not
                    // turned away.
                    Assert.False(Gui.Get<bool>(app, "busy"));
                }
                finally { if (!other.HasExited) other.Kill(); }
            }
        });
    }

    [Fact]
    public void CopyPhraseFromTheMenu()
    {
        Gui.Run(delegate
        {
            using (var app = Gui.Window(Gui.Scratch()))
            {
                Clipboard.SetText("before");
                // In the starting view, row 3 shows the second stored phrase, as the next
                // assertion expects.
                MenuItem(List(app), 3, "复制");
                Assert.Equal(Gui.Get<Library>(app, "library").Phrases[1].Content, Clipboard.GetText());
                Assert.Equal("已复制到剪贴板", Status(app));
            }
        });
    }

    [Fact]
    public void PinAndUnpinAreSavedAndPromoteByPreference()
    {
        var dir = Gui.Scratch();
        Func<Phrase, bool> commission = p => p.Category == "佣金结算";
        // Both runs share one directory. Each writes ui-options.xml before starting the window,
        // and with a threshold of 1 a single pin is enough to promote.
        foreach (var promote in new[] { false, true })
        {
            // ui-options.xml is read as the window starts.
            using (var stream = File.Create(Path.Combine(dir, "ui-options.xml")))
                new XmlSerializer(typeof(UserPreferences)).Serialize(stream, new UserPreferences { AutoPromoteCategories = promote, PromotionThreshold = 1 });
            Gui.Run(delegate
            {
                using (var app = Gui.Window(dir))
                {
                    var list = List(app);
                    ChooseGroup(app, "分销问题");
                    // Row finds the 佣金结算 phrase wherever it is drawn, and the release lands in its
                    // pin zone.
                    Press(list, Row(list, commission), MouseButtons.Left, "pin");
                    Assert.Equal("已置顶，常用回复优先显示", Status(app));
                    Assert.True(Saved(dir).Phrases.Single(commission).Pinned);
                    // With promotion on, 分销问题 moves to the front of the groups and 佣金结算 to the
                    // front of its children. With promotion off, the tree stays FreshTree.
                    Assert.Equal(promote ? "分销问题:佣金结算+入驻合作+推广素材,自营问题:商品咨询+订单物流+售后处理" : FreshTree, Tree(Saved(dir)));

                    MenuItem(list, Row(list, commission), "取消置顶");
                    Assert.Equal("已取消置顶", Status(app));
                    Assert.False(Saved(dir).Phrases.Single(commission).Pinned);
                }
            });
        }
    }

    [Fact]
    public void EditorCreatesEditsAndDeletesPhrases()
    {
        var dir = Gui.Scratch();
        Gui.Run(delegate
        {
            using (var app = Gui.Window(dir))
            {
                var list = List(app);
                // New: category pair, badge with a custom colour, 保存并继续 then 保存.
                string progress = null;
                Dialogs(() => Gui.Get<Button>(app, "newContentButton").PerformClick(), delegate (Form f)
                {
                    // The first combo is taken as the group and the second as the sub-category;
                    // both are set by their visible item text.
                    var combos = Gui.All(f).OfType<ComboBox>().ToList();
                    combos[0].SelectedItem = "分销问题";
                    combos[1].SelectedItem = "推广素材";
                    // The badge box is found by its MaxLength of 16. 自选 opens the colour dialog,
                    // which Dialogs answers with #123456.
                    Gui.Find<TextBox>(f, t => t.MaxLength == 16).Text = "新品";
                    Gui.Click(f, "自选");
                    Body(f).Text = "新品上架啦\n第二行";
                    Gui.Click(f, "保存并继续");
                    // After 保存并继续, the editor must show the saved count and an empty body. The
                    // second phrase is then saved with 保存, which closes the editor.
                    progress = Gui.Find<Label>(f, l => l.Text.StartsWith("已保存")).Text + "|" + Body(f).Text;
                    Body(f).Text = "第二条";
                    return "保存";
                });
                Assert.Equal("已保存 1 条|", progress);
                var saved = Saved(dir).Phrases;
                // The fresh library has six phrases, so the two new ones are indices 6 and 7. The
                // title is the badge, " · ", then the first content line.
                Assert.Equal(new[] { "分销问题", "推广素材", "新品", "#123456", "新品 · 新品上架啦", "新品上架啦\n第二行" },
                    new[] { saved[6].Group, saved[6].Category, saved[6].BadgeText, saved[6].BadgeColor, saved[6].Title, saved[6].Content });
                // The second phrase has no badge, so its title is just its content. The badge text
                // does not carry over from the first save.
                Assert.Equal(new[] { "推广素材", "", "第二条" }, new[] { saved[7].Category, saved[7].BadgeText, saved[7].Title });

                // Edit keeps the phrase in its place; 删除 asks first.
                Dialogs(() => MenuItem(list, 1, "编辑 / 删除"), f => { Body(f).Text = "已改写"; return "保存"; });
                saved = Saved(dir).Phrases;
                // Row 1 is phrases[0]. After the edit it stays at index 0 with its title following
                // the new content, and the count stays 8.
                Assert.Equal(new[] { "已改写", "已改写", "8" }, new[] { saved[0].Content, saved[0].Title, saved.Count.ToString() });
                Assert.Equal(new[] { "编辑话术", "话术宝" }, Dialogs(() => MenuItem(list, 1, "编辑 / 删除"), delegate (Form f)
                {
                    // A click lands on whatever the layout shows at the button's centre.
                    var remove = Gui.Find<Button>(f, b => b.Text == "删除");
                    Assert.Same(remove, f.GetChildAtPoint(new Point(remove.Left + remove.Width / 2, remove.Top + remove.Height / 2)));
                    return "删除";
                }));
                // 删除 was confirmed through the message box, so exactly the seven untouched phrases
                // remain.
                Assert.Equal(7, Saved(dir).Phrases.Count(p => p.Content != "已改写"));

                // ＋ on the 订单物流 header opens the editor on that category.
                string pair = null;
                // The row just above the first 订单物流 phrase is that category's header, and the
                // release hits its ＋.
                Dialogs(() => Press(list, Row(list, p => p.Category == "订单物流") - 1, MouseButtons.Left, "plus"), delegate (Form f)
                {
                    pair = string.Join("/", Gui.All(f).OfType<ComboBox>().Select(c => c.Text));
                    Body(f).Text = "物流加一条";
                    return "保存";
                });
                Assert.Equal("自营问题/订单物流", pair);
                Assert.Equal("订单物流", Saved(dir).Phrases.Single(p => p.Content == "物流加一条").Category);
            }
        });
    }

    [Fact]
    public void ManageCategoriesAddRenameAndDelete()
    {
        var dir = Gui.Scratch();
        // Consumed in order: the three name prompts take 售后服务, 退换货 and 退货, then the two migration
        // sheets take 佣金结算 and 订单物流 as the targets for the phrases they move.
        var answers = new Queue<string>(new[] { "售后服务", "退换货", "退货", "佣金结算", "订单物流" });
        string renamed = null;
        Func<Form, string> answer = delegate (Form f)
        {
            if (f.Text == "删除类目并迁移话术")
            {
                var combo = Gui.Find<ComboBox>(f);
                var sub = answers.Dequeue();
                // The target is picked by the CategoryChoice whose Sub matches; First throws if no
                // choice has that name.
                combo.SelectedItem = combo.Items.Cast<CategoryChoice>().First(c => c.Sub == sub);
                return "迁移并删除";
            }
            // Any sheet that is neither the migration sheet nor the manager is a name prompt: new
            // major, new minor or rename.
            if (f.Text != "管理问题分类")
            {
                Gui.Find<TextBox>(f).Text = answers.Dequeue();
                return "确定";
            }
            var tree = Gui.Find<TreeView>(f);
            Action<string, string, string> act = delegate (string major, string minor, string button)
            {
                // Majors are matched by the node's Tag and minors by the child's Text. A null
                // minor selects the major itself.
                var node = tree.Nodes.Cast<TreeNode>().First(n => (string)n.Tag == major);
                tree.SelectedNode = minor == null ? node : node.Nodes.Cast<TreeNode>().First(c => c.Text == minor);
                Gui.Click(f, button);
            };
            Gui.Click(f, "＋ 大类");
            act("售后服务", null, "＋ 小类");
            act("售后服务", "退换货", "重命名");
            // The tree is read from disk between the rename and the deletions, so it captures the
            // state after the rename alone.
            renamed = Tree(Saved(dir));
            act("售后服务", "退货", "删除类目");
            act("自营问题", "商品咨询", "删除类目");
            act("分销问题", null, "删除类目");
            return "完成";
        };
        List<string> seen = null;
        Gui.Run(delegate
        {
            using (var app = Gui.Window(dir))
                seen = Dialogs(() => Gui.Get<ContextMenuStrip>(app, "menu").Items.Cast<ToolStripItem>().First(i => i.Text == "管理问题分类…").PerformClick(), answer);
        });
        Assert.Equal(FreshTree + ",售后服务:退货", renamed);
        // Deleting the empty 退货 asks first; the others ask where their phrases go.
        Assert.Equal(new[] { "新建大类", "新建小类", "重命名", "删除类目", "删除类目并迁移话术", "删除类目并迁移话术", "管理问题分类" }, seen);
        var saved = Saved(dir);
        // 商品咨询 and the whole 分销问题 group are gone, 售后服务 remains with no children, and the migrated
        // phrases now sit under 订单物流.
        Assert.Equal("自营问题:订单物流+售后处理,售后服务:", Tree(saved));
        Assert.Equal(5, saved.Phrases.Count(p => p.Category == "订单物流"));
    }

    /// <summary>
    /// Runs the window's import or export with the file dialog answered, and gives the status it ends with.
    /// </summary>
    static string Transfer(App app, string method, string names, bool current = false)
    {
        // Every dialog opened during the call is answered as a file dialog with names, which may
        // hold several quoted paths.
        using (Gui.Answer(f => Gui.FileDialog(f, names)))
        {
            // ImportPhrases takes no arguments, while ExportPhrases takes one flag that limits the
            // export to the current view.
            Gui.Call(app, method, method == "ImportPhrases" ? new object[0] : new object[] { current });
            // Waits up to 10 s for ioBusy to clear and for the status to stop starting with 正在.
            // The wait's result is ignored, so a timeout shows up as the status returned.
            Gui.Until(() => !Gui.Get<bool>(app, "ioBusy") && !Status(app).StartsWith("正在"), 10000);
        }
        return Status(app);
    }

    [Fact]
    public void ImportTablesMergeAllOrNothing()
    {
        var dir = Gui.Scratch();
        var files = Gui.Scratch();
        Func<string, string, string> file = delegate (string name, string text)
        {
            var path = Path.Combine(files, name);
            File.WriteAllText(path, text);
            // Each path is quoted and followed by a space, so several of them can be joined into
            // one names string.
            return "\"" + path + "\" ";
        };
        var workbook = Path.Combine(files, "lo.xlsx");
        File.Copy(Path.Combine(Gui.Repo, "tests", "data", "lo-sample.xlsx"), workbook);
        var xml = new Library { Phrases = { new Phrase { Group = "导入大类", Category = "导入小类", Content = "XML 新增" }, new Phrase { Group = "自营问题", Category = "新小类", Content = "表格新增" } } };
        // The XML file's second phrase repeats the CSV's new row, and the CSV's second row repeats
        // the content of the first fresh phrase.
        xml.Normalize();
        LibraryTransfer.Write(Path.Combine(files, "more.xml"), xml, false);
        var first = "\"" + workbook + "\" " + file("more.csv", "大类,小类,话术内容\n自营问题,新小类,表格新增\n自营问题,商品咨询," + Library.Fresh().Phrases[0].Content + "\n")
            + "\"" + Path.Combine(files, "more.xml") + "\"";
        // good.csv is valid on its own, but bad.csv has no content column, so the whole second
        // import must be refused.
        var second = file("good.csv", "话术内容\n不会留下\n") + file("bad.csv", "标题\n没有内容列\n");
        Gui.Run(delegate
        {
            using (var app = Gui.Window(dir))
            {
                // Six phrases, five from the workbook, one each from the table and XML (two duplicates).
                Assert.Equal("导入完成：13", Transfer(app, "ImportPhrases", first));
                var saved = Saved(dir);
                var sample = saved.Phrases.Single(p => p.BadgeText == "新品");
                Assert.Equal(new[] { "售后", "未分类", "第一行\n第二行 \"引号\"", "True" }, new[] { sample.Group, sample.Category, sample.Content, sample.Pinned.ToString() });
                Assert.Contains(saved.Phrases, p => p.Group == "导入话术" && p.Content == "13800138000");
                // The table's 新小类 is appended after the existing children of 自营问题.
                Assert.Equal("商品咨询+订单物流+售后处理+新小类", string.Join("+", saved.Groups[0].Children));
                // LibraryTransfer.Key gives 13 distinct values across the 13 phrases, so neither
                // duplicate was stored.
                Assert.Equal(13, saved.Phrases.Select(LibraryTransfer.Key).Distinct().Count());

                // A bad file among good ones changes nothing.
                var before = File.ReadAllBytes(Path.Combine(dir, "library-v3.xml"));
                Assert.StartsWith("导入已取消：", Transfer(app, "ImportPhrases", second));
                Assert.Equal(before, File.ReadAllBytes(Path.Combine(dir, "library-v3.xml")));
                Assert.Equal(13, Gui.Get<Library>(app, "library").Phrases.Count);
            }
        });
    }

    [Fact]
    public void ExportAllOrFilteredTables()
    {
        var files = Gui.Scratch();
        Gui.Run(delegate
        {
            using (var app = Gui.Window(Gui.Scratch()))
            {
                foreach (var name in new[] { "all.xlsx", "all.xml", "all.csv" })
                {
                    var path = Path.Combine(files, name);
                    // Each format round-trips: the contents read back from xlsx, xml and csv match
                    // the library in the same order.
                    Assert.Equal("已导出：" + path, Transfer(app, "ExportPhrases", path));
                    Assert.Equal(Gui.Get<Library>(app, "library").Phrases.Select(p => p.Content), LibraryTransfer.Read(path).Data.Phrases.Select(p => p.Content));
                }
                ChooseGroup(app, "分销问题");
                // Choose(2) is the second sub-category of 分销问题, so the current-view export holds
                // only the one phrase under 佣金结算.
                Gui.Get<SubcategoryButtons>(app, "subButtons").Choose(2);
                Transfer(app, "ExportPhrases", Path.Combine(files, "current.csv"), true);
                var phrase = LibraryTransfer.Read(Path.Combine(files, "current.csv")).Data.Phrases.Single();
                Assert.Equal("分销问题/佣金结算", phrase.Group + "/" + phrase.Category);
            }
        });
    }

    [Fact]
    public void OlderPhrasesBecomeHistory()
    {
        var dir = Gui.Scratch();
        // The older format has no Group, and its second phrase has no Category.
        File.WriteAllText(Path.Combine(dir, "phrases.xml"), "<?xml version=\"1.0\"?><ArrayOfPhrase>"
            + "<Phrase><Category>售后</Category><Title>退款</Title><Content>旧话术一</Content><Pinned>true</Pinned></Phrase>"
            + "<Phrase><Title>问候</Title><Content>旧话术二</Content></Phrase></ArrayOfPhrase>");
        Gui.Run(delegate
        {
            using (var app = Gui.Window(dir))
                Assert.Equal("旧话术已保留在「历史话术」", Status(app));
            var saved = Saved(dir);
            // Converted phrases go into a new group 历史话术, and a missing category becomes 未分类.
            Assert.Equal(FreshTree + ",历史话术:售后+未分类", Tree(saved));
            Assert.Equal(new[] { "历史话术/售后/旧话术一/True", "历史话术/未分类/旧话术二/False" }, saved.Phrases.Select(p => p.Group + "/" + p.Category + "/" + p.Content + "/" + p.Pinned));
            // On a second start the converted library is loaded normally, so the status is back to
            // the default hint.
            using (var app = Gui.Window(dir))
                Assert.Equal("点击话术发送 · 右键编辑", Status(app));
        });
    }
}
