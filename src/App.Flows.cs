/*
 * Runs the panel's main flows: filtering and listing replies, managing categories and replies in
 * modal dialogs, and binding the panel to a chat window and following it. Every edit goes through
 * Commit. Commit applies the change to a copy of the library, saves that copy, swaps it in and
 * then calls RefreshFilters, which rebuilds the group and subgroup selectors and calls Render.
 * Window following uses WinEvent hooks on the bound window's process, which start followTimer.
 * FollowTarget then docks the panel beside the target or hides it. The group and sub fields hold
 * the current filter, and "" means "all".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

public partial class App : Form
{
    private void RefreshFilters()
    {
        // refreshing stays true while the selectors are rebuilt and their selection is set, and
        // the finally block resets it even if a step throws.
        refreshing = true;
        groups.BeginUpdate();
        subs.BeginUpdate();
        try
        {
            groups.Items.Clear();
            groups.Items.Add("全部问题");
            groups.Items.AddRange(library.Groups.Select(topic => topic.Name).Cast<object>().ToArray());
            // A group that was renamed or deleted since the last refresh drops back to "", which
            // selects the "all" entry at index 0.
            if (!groups.Items.Contains(group)) group = "";
            groups.SelectedIndex = group == "" ? 0 : groups.Items.IndexOf(group);

            subs.Items.Clear();
            subs.Items.Add("全部小类");
            // The subgroup list is filled only for a real group, so with "all groups" it holds
            // just its "all" entry and is disabled.
            Topic major = library.Groups.FirstOrDefault(x => x.Name == group);
            if (major != null) subs.Items.AddRange(major.Children.Cast<object>().ToArray());
            if (!subs.Items.Contains(sub)) sub = "";
            subs.SelectedIndex = sub == "" ? 0 : subs.Items.IndexOf(sub);
            subs.Enabled = major != null;
        }
        finally
        {
            groups.EndUpdate();
            subs.EndUpdate();
            refreshing = false;
        }
        // The tab strip and button row are fed from the freshly built combo items, so both always
        // show the same entries as the selectors.
        categoryTabs.SetItems(groups.Items.Cast<object>().Select(x => x.ToString()), group == "" ? "全部问题" : group);
        subButtons.SetItems(subs.Items.Cast<object>().Select(x => x.ToString()), sub == "" ? "全部小类" : sub);
        UpdateSecondaryHeight();
        Render();
    }
    private List<Phrase> Filter()
    {
        // Upper-casing both sides with the invariant culture makes the search case-insensitive,
        // and an empty query matches every reply.
        string q = search.Text.Trim().ToUpperInvariant();
        return library.Phrases.Where(p =>
            (group == "" || p.Group == group) &&
            (sub == "" || p.Category == sub) &&
            (q == "" || p.Title.ToUpperInvariant().Contains(q) || p.Content.ToUpperInvariant().Contains(q)))
            .OrderByDescending(p => p.Pinned)
            .ToList();
    }
    private void Render()
    {
        // Stopping searchTimer here means any render also cancels a search countdown that is still
        // running.
        searchTimer.Stop();
        if (mode != "话术") { RenderMedia(); return; }
        var rows = Filter();
        list.SetRows(rows);
        // With 5 rows of which 2 are pinned, this reads "常用回复 5 · 置顶 2"; the pinned part is left
        // out when no row is pinned.
        counter.Text = "常用回复 " + rows.Count + (rows.Any(p => p.Pinned) ? " · 置顶 " + rows.Count(p => p.Pinned) : "");
        subButtons.SetSelected(sub == "" ? "全部小类" : sub);
        RenderCalls++;
    }
    /// <summary>
    /// Applies a change all at once. The mutation, normalization and save all act on a clone, and
    /// library is replaced only after the save returns. Any exception leaves the live library and
    /// UI unchanged, shows the error and returns false.
    /// </summary>
    private bool Commit(Action<Library> mutation)
    {
        try
        {
            Library updated = library.Clone();
            mutation(updated);
            updated.Normalize();
            store.Save(updated);
            library = updated;
            RefreshFilters();
            return true;
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "保存失败，原数据未更改。\n" + e.Message, "话术宝", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
    /// <summary>
    /// Returns the trimmed text when OK is pressed. Closing the dialog any other way returns null,
    /// which callers treat as cancel; an empty string is still possible when OK is pressed with a
    /// blank box.
    /// </summary>
    private string AskName(string title, string initial)
    {
        using (var dialog = new Sheet { Text = title, ClientSize = new Size(340, 133), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg, MinimizeBox = false, MaximizeBox = false })
        {
            var input = new TextBox { Text = initial, Left = 20, Top = 20, Width = 300, MaxLength = 30 };
            dialog.Controls.Add(input);
            var ok = Button("确定", 80); ok.Location = new Point(240, 77); ok.Accent = true; dialog.Controls.Add(ok);
            ok.Click += delegate { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
            dialog.AcceptButton = ok;
            dialog.Shown += delegate { input.Focus(); input.SelectAll(); };
            return dialog.ShowDialog(this) == DialogResult.OK ? input.Text.Trim() : null;
        }
    }

    /// <summary>
    /// Lets the user edit the category tree. Each button commits its change through Commit and then
    /// rebuilds the tree from the new library, so the tree never shows unsaved state.
    /// </summary>
    private void ManageCategories()
    {
        using (var dialog = new Sheet { Text = "管理问题分类", ClientSize = new Size(470, 430), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog })
        {
            var tree = new TreeView { Left = 18, Top = 18, Width = 310, Height = 363, BorderStyle = BorderStyle.None, HideSelection = false, FullRowSelect = true, ItemHeight = 29 };
            dialog.Controls.Add(tree);
            var note = new Label { Text = "删除含话术的类目时，可将话术移到其他小类。", Left = 18, Top = 395, Width = 435, ForeColor = Color.Gray };
            dialog.Controls.Add(note);
            Action reload = delegate {
                tree.Nodes.Clear();
                // The current filter is turned into the same "group / sub" text used below, so the
                // node matching it is selected again after each rebuild.
                var selectedText = group == "" ? "" : sub == "" ? group : group + " / " + sub;
                TreeNode selectedNode = null;
                foreach (Topic topic in library.Groups)
                {
                    // Group nodes show a child count such as "售后（3）", so the raw group name is
                    // kept in Tag. Child nodes carry their parent's name in Tag, not their own.
                    var parent = new TreeNode(topic.Name + "（" + topic.Children.Count + "）") { Tag = topic.Name };
                    foreach (string child in topic.Children)
                    {
                        var node = new TreeNode(child) { Tag = topic.Name };
                        parent.Nodes.Add(node);
                        if (selectedText == topic.Name + " / " + child) selectedNode = node;
                    }
                    tree.Nodes.Add(parent);
                    if (selectedText == topic.Name) selectedNode = parent;
                    parent.Expand();
                }
                tree.SelectedNode = selectedNode;
            };
            reload();
            var add = Button("＋ 大类", 105); add.Location = new Point(343, 18); dialog.Controls.Add(add);
            add.Click += delegate {
                string name = AskName("新建大类", "");
                // A null name means the dialog was cancelled, so nothing happens. Otherwise the
                // tree reloads only when the commit succeeded.
                if (name == null || Commit(updated => updated.AddGroup(name))) { if (name != null) reload(); }
            };
            var addChild = Button("＋ 小类", 105); addChild.Location = new Point(343, 61); dialog.Controls.Add(addChild);
            addChild.Click += delegate {
                if (tree.SelectedNode == null) { MessageBox.Show(this, "请先选择一个大类。"); return; }
                // Because a child node's Tag is its group, adding with a child selected puts the
                // new subgroup under that child's group.
                string parent = (string)(tree.SelectedNode.Tag ?? tree.SelectedNode.Text);
                string name = AskName("新建小类", "");
                if (name == null || Commit(updated => updated.AddSub(parent, name))) { if (name != null) reload(); }
            };
            var rename = Button("重命名", 105); rename.Location = new Point(343, 117); dialog.Controls.Add(rename);
            rename.Click += delegate {
                if (tree.SelectedNode == null) return;
                bool major = tree.SelectedNode.Parent == null;
                // For a group node the count suffix is cut off at the full-width bracket, so
                // "售后（3）" becomes "售后".
                string old = major ? tree.SelectedNode.Text.Split('（')[0] : tree.SelectedNode.Text;
                string parent = (string)tree.SelectedNode.Tag;
                string name = AskName("重命名", old);
                if (name == null) return;
                if ((major ? Commit(updated => updated.Rename(old, null, name)) : Commit(updated => updated.Rename(parent, old, name)))) reload();
            };
            var remove = Button("删除类目", 105); remove.Location = new Point(343, 160); dialog.Controls.Add(remove);
            remove.Click += delegate {
                if (tree.SelectedNode == null) return;
                // A group node gives a null Sub, which DeleteCategory reads as "delete the whole
                // group".
                var selection = new CategoryChoice { Group = (string)tree.SelectedNode.Tag, Sub = tree.SelectedNode.Parent == null ? null : tree.SelectedNode.Text };
                if (DeleteCategory(selection, dialog)) reload();
            };
            var done = Button("完成", 105); done.Location = new Point(343, 344); done.Accent = true; dialog.Controls.Add(done);
            done.Click += delegate { dialog.Close(); };
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Flattens the tree into one choice per group and subgroup pair. Groups without children add
    /// nothing, so an empty result means no reply can be placed anywhere.
    /// </summary>
    private List<CategoryChoice> Choices()
    {
        return library.Groups.SelectMany(g => g.Children.Select(c => new CategoryChoice { Group = g.Name, Sub = c })).ToList();
    }

    /// <summary>
    /// Returns true only when the deletion was committed. Replies in the deleted category must be
    /// moved to another pair picked in a prompt, and the user can cancel at any point.
    /// </summary>
    private bool DeleteCategory(CategoryChoice selection, Form owner)
    {
        int count = library.Phrases.Count(p => p.Group == selection.Group && (selection.Sub == null || p.Category == selection.Sub));
        CategoryChoice destination = null;
        if (count > 0)
        {
            // The category being deleted is left out of the targets; if nothing else exists, the
            // deletion is refused so no reply is lost.
            var choices = Choices().Where(x => !(x.Group == selection.Group && (selection.Sub == null || x.Sub == selection.Sub))).ToList();
            if (choices.Count == 0)
            {
                MessageBox.Show(owner, "此类目下有话术，请先新建另一个小类，以便迁移这些话术。");
                return false;
            }
            using (var prompt = new Sheet { Text = "删除类目并迁移话术", ClientSize = new Size(410, 174), Font = Font, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false })
            {
                prompt.Controls.Add(new Label { Text = "将此类目下的 " + count + " 条话术移到：", Left = 22, Top = 20, Width = 365 });
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 22, Top = 55, Width = 365 };
                combo.Items.AddRange(choices.Cast<object>().ToArray());
                combo.SelectedIndex = 0;
                prompt.Controls.Add(combo);
                var ok = Button("迁移并删除", 120); ok.Location = new Point(267, 112);
                ok.Click += delegate { prompt.DialogResult = DialogResult.OK; prompt.Close(); };
                prompt.Controls.Add(ok);
                // Closing the prompt without pressing the button cancels the whole deletion.
                if (prompt.ShowDialog(owner) != DialogResult.OK) return false;
                destination = (CategoryChoice)combo.SelectedItem;
            }
        }
        else if (MessageBox.Show(owner, "删除「" + (selection.Sub ?? selection.Group) + "」？", "删除类目", MessageBoxButtons.YesNo) != DialogResult.Yes) return false;
        return Commit(updated => {
            List<Phrase> affected = updated.Phrases.Where(p => p.Group == selection.Group && (selection.Sub == null || p.Category == selection.Sub)).ToList();
            if (destination != null)
            {
                // Moved replies go after the destination's highest SortOrder, or after 0 when it
                // is empty. With a current maximum of 7, three moved replies get 8, 9 and 10.
                int nextOrder = updated.Phrases.Where(p => p.Group == destination.Group && p.Category == destination.Sub).Select(p => p.SortOrder).DefaultIfEmpty(0).Max();
                foreach (Phrase phrase in affected)
                {
                    phrase.Group = destination.Group;
                    phrase.Category = destination.Sub;
                    phrase.SortOrder = ++nextOrder;
                }
            }
            else updated.Phrases.RemoveAll(affected.Contains);
            // A null Sub deletes the whole group entry, children included; otherwise only that
            // child name is taken out of its parent.
            if (selection.Sub == null) updated.Groups.RemoveAll(g => g.Name == selection.Group);
            else
            {
                Topic parent = updated.Groups.FirstOrDefault(g => g.Name == selection.Group);
                if (parent != null) parent.Children.RemoveAll(c => c == selection.Sub);
            }
        });
    }

    private void Edit(Phrase original)
    {
        // A reply needs a group and subgroup pair, so the category manager is offered first and
        // the editor opens only if a pair exists afterwards.
        if (Choices().Count == 0)
        {
            MessageBox.Show(this, "请先建立一个大类和小类。"); ManageCategories(); if (Choices().Count == 0) return;
        }
        // The position in the live library is kept because Commit works on a clone; the same reply
        // is found there by index, not by reference.
        int originalIndex = original == null ? -1 : library.Phrases.IndexOf(original);
        using (var dialog = new Sheet { Text = original == null ? "新建话术" : "编辑话术", ClientSize = new Size(500, 590), Font = Font, BackColor = Color.White, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
        {
            dialog.Controls.Add(new Label { Text = "大类 / 二级分类", Left = 22, Top = 20, Width = 300 });
            var major = new ComboBox { Left = 22, Top = 46, Width = 218, DropDownStyle = ComboBoxStyle.DropDownList };
            var minor = new ComboBox { Left = 260, Top = 46, Width = 218, DropDownStyle = ComboBoxStyle.DropDownList };
            dialog.Controls.AddRange(new Control[] { major, minor });
            // Only groups that have subgroups are offered, so the second box always has something
            // to pick.
            major.Items.AddRange(library.Groups.Where(g => g.Children.Count > 0).Select(g => g.Name).Cast<object>().ToArray());
            major.SelectedIndexChanged += delegate {
                string chosen = major.SelectedItem == null ? "" : major.SelectedItem.ToString();
                minor.Items.Clear();
                Topic topic = library.Groups.FirstOrDefault(g => g.Name == chosen);
                if (topic != null) minor.Items.AddRange(topic.Children.Cast<object>().ToArray());
                if (minor.Items.Count > 0) minor.SelectedIndex = 0;
            };
            // Setting the item raises SelectedIndexChanged, which fills the subgroup box. If the
            // current filter or the reply's group is not offered, the index stays -1 and the first
            // group is used.
            major.SelectedItem = original == null ? group : original.Group;
            if (major.SelectedIndex < 0) major.SelectedIndex = 0;
            minor.SelectedItem = original == null ? sub : original.Category;
            if (minor.SelectedIndex < 0 && minor.Items.Count > 0) minor.SelectedIndex = 0;

            dialog.Controls.Add(new Label { Text = "彩色标语（可选）", Left = 22, Top = 92, Width = 300 });
            var badge = new TextBox { Left = 22, Top = 118, Width = 135, MaxLength = 16, Text = original == null ? "" : original.BadgeText };
            dialog.Controls.Add(badge);
            string color = original == null ? BadgeColors.Default : original.BadgeColor;
            var sample = new BadgeSample { Left = 22, Top = 156, Width = 155, Height = 26, Text = badge.Text, Hex = color };
            dialog.Controls.Add(sample);
            badge.TextChanged += delegate { sample.Text = badge.Text; };
            var swatches = new List<Button>();
            // Records the chosen color, redraws the preview and marks the swatch whose Tag equals
            // the hex with a tick. A custom color from the picker matches no swatch, so no tick is
            // shown.
            Action<string> setColor = delegate(string hex) {
                color = hex; sample.Hex = hex; sample.Invalidate();
                foreach (Button swatch in swatches) swatch.Text = (string)swatch.Tag == hex ? "✓" : "";
            };
            int swatchLeft = 172;
            foreach (string hex in new[] { "#22B832", "#FF7A21", "#3569EE", "#E64A57", "#9057D8", "#F2C94C" })
            {
                var b = new Button { Left = swatchLeft, Top = 115, Width = 25, Height = 29, BackColor = BadgeColors.Parse(hex), ForeColor = BadgeColors.Text(BadgeColors.Parse(hex)), FlatStyle = FlatStyle.Flat, Tag = hex, Cursor = Cursors.Hand };
                b.FlatAppearance.BorderSize = 0;
                b.Click += delegate { setColor(hex); };
                swatches.Add(b); dialog.Controls.Add(b);
                swatchLeft += 29;
            }
            var custom = Button("自选", 54); custom.SetBounds(356, 115, 54, 29);
            custom.Click += delegate {
                using (var picker = new ColorDialog()) { picker.Color = BadgeColors.Parse(color); if (picker.ShowDialog(dialog) == DialogResult.OK) setColor(BadgeColors.Hex(picker.Color)); }
            };
            dialog.Controls.Add(custom);
            // Called once so the preview and the tick match the starting color before the dialog
            // opens.
            setColor(color);
            dialog.Controls.Add(new Label { Text = "标语仅用于识别，不会随正文发送", Left = 180, Top = 161, Width = 298 });

            dialog.Controls.Add(new Label { Text = "话术内容", Left = 22, Top = 198, Width = 200 });
            var body = new TextBox { Left = 22, Top = 224, Width = 456, Height = 260, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Text = original == null ? "" : original.Content };
            dialog.Controls.Add(body);
            dialog.Shown += delegate { body.Focus(); body.SelectionStart = body.Text.Length; };

            int added = 0;
            var savedInfo = new Label { Left = 22, Top = 542, Width = 185, Height = 25, ForeColor = Ui.Muted };
            dialog.Controls.Add(savedInfo);
            // Saves the form through Commit. With close true the dialog closes on success. With
            // close false, the "save and continue" path, the fields are cleared for the next new
            // reply and a running count is shown.
            Action<bool> persist = delegate(bool close) {
                if (Commit(updated => {
                    // A new reply gets a fresh Phrase. An existing one is looked up in the clone
                    // at originalIndex, and a new Phrase is used if that slot is missing.
                    Phrase row = original == null ? new Phrase() : Array.Find(updated.Phrases.ToArray(), x => updated.Phrases.IndexOf(x) == originalIndex);
                    if (row == null) row = new Phrase();
                    // The edited row is taken out and put back below so it keeps its position.
                    if (original != null) updated.Phrases.Remove(row);
                    row.Group = (string)major.SelectedItem; row.Category = (string)minor.SelectedItem;
                    row.Title = Phrase.TitleFor(body.Text, badge.Text);
                    row.Content = body.Text;
                    row.BadgeText = badge.Text.Trim(); row.BadgeColor = color;
                    // For example, editing index 4 of 10 rows removes it, leaving 9, then inserts
                    // it again at 4. New rows, or an index past the end, are added at the end.
                    int insertAt = original == null || originalIndex > updated.Phrases.Count ? updated.Phrases.Count : originalIndex;
                    updated.Phrases.Insert(insertAt, row);
                })) {
                    subButtons.SetSelected(sub == "" ? "全部小类" : sub);
                    if (close) { dialog.Close(); return; }
                    added++;
                    savedInfo.Text = "已保存 " + added + " 条"; badge.Text = ""; sample.Text = ""; body.Text = ""; body.Focus();
                }
            };
            var save = Button("保存", 105); save.Location = new Point(373, 541); save.Height = 36; save.Accent = true; dialog.Controls.Add(save);
            save.Click += delegate { persist(true); };
            if (original == null)
            {
                var next = Button("保存并继续", 125); next.SetBounds(231, 541, 125, 36);
                next.Click += delegate { persist(false); };
                dialog.Controls.Add(next);
            }
            if (original != null)
            {
                var remove = Button("删除", 74); remove.Location = new Point(22, 541); dialog.Controls.Add(remove); remove.BringToFront();
                remove.Click += delegate {
                    // Deletes the row at originalIndex in the clone, and the dialog closes only
                    // when the user confirmed and the commit succeeded.
                    if (MessageBox.Show(this, "删除此话术？", "话术宝", MessageBoxButtons.YesNo) == DialogResult.Yes && Commit(updated => updated.Phrases.RemoveAll(p => updated.Phrases.IndexOf(p) == originalIndex))) dialog.Close();
                };
            }
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Accepts a window as a target only if it has a handle, belongs to another process, is visible
    /// and has a title. The desktop and taskbar shell windows are rejected by class name.
    /// </summary>
    private bool Candidate(IntPtr h)
    {
        uint pid;
        Win.GetWindowThreadProcessId(h, out pid);
        if (h == IntPtr.Zero || pid == Process.GetCurrentProcess().Id || !Win.IsWindowVisible(h) || Win.Title(h).Length == 0) return false;
        var sb = new System.Text.StringBuilder(128);
        Win.GetClassName(h, sb, 128);
        return !new[] { "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd" }.Contains(sb.ToString());
    }
    private void PickWindow()
    {
        using (var dialog = new Sheet { Text = "选择要回复的窗口", ClientSize = new Size(470, 375), Font = Font, BackColor = bg, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false })
        {
            dialog.Controls.Add(new Label { Text = "选择后目标会固定，不会随其他软件自动切换。", Left = 18, Top = 16, Width = 435 });
            var windows = new ListBox { Left = 18, Top = 48, Width = 434, Height = 250, HorizontalScrollbar = true, IntegralHeight = false };
            dialog.Controls.Add(windows);
            Action reload = delegate {
                windows.Items.Clear();
                // Each rebuild takes a new snapshot of the top-level windows, so the Refresh
                // button picks up windows opened after the dialog appeared.
                foreach (IntPtr candidate in Win.VisibleWindows().Where(Candidate)) windows.Items.Add(new WindowChoice { Title = DescribeWindow(candidate), Handle = candidate });
                if (windows.Items.Count > 0) windows.SelectedIndex = 0;
            };
            reload();
            var refreshButton = Button("刷新", 75); refreshButton.Location = new Point(18, 321);
            refreshButton.Click += delegate { reload(); };
            dialog.Controls.Add(refreshButton);
            var bind = Button("绑定窗口", 110); bind.Location = new Point(342, 321); bind.Accent = true; dialog.Controls.Add(bind);
            Action select = delegate { if (windows.SelectedItem != null) { dialog.DialogResult = DialogResult.OK; dialog.Close(); } };
            bind.Click += delegate { select(); };
            windows.DoubleClick += delegate { select(); };
            if (dialog.ShowDialog(this) == DialogResult.OK) Bind(((WindowChoice)windows.SelectedItem).Handle);
        }
    }
    /// <summary>
    /// Gives the user time to switch to the chat window and then binds whatever window is in the
    /// foreground. Ticks take remaining from 3 to 2 and 1, updating the text, and at 0 the timer
    /// stops, is disposed and the bind is tried once.
    /// </summary>
    private void BindCountdown()
    {
        int remaining = 3;
        status.Text = "请切到聊天窗口，3 秒后绑定";
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += delegate {
            remaining--;
            if (remaining > 0) { status.Text = "请切到聊天窗口，" + remaining + " 秒后绑定"; return; }
            timer.Stop(); timer.Dispose();
            IntPtr foreground = Win.GetForegroundWindow();
            if (Candidate(foreground)) Bind(foreground); else status.Text = "绑定失败，请稍后重试";
        };
        timer.Start();
    }
    private void Bind(IntPtr h)
    {
        // Following is stopped with an empty message so the status text is left alone and the bind
        // message below is what shows.
        StopFollow("");
        target = h;
        targetButton.Text = ShortTarget(h);
        tips.SetToolTip(targetButton, "目标已固定：\n" + DescribeWindow(h) + "\n点击可更换窗口");
        status.Text = "已绑定 · 先点击目标输入框";
    }
    private void Unhook()
    {
        foreach (var h in hooks) if (h != IntPtr.Zero) Win.UnhookWinEvent(h);
        hooks.Clear();
    }
    /// <summary>
    /// Handles WinEvents from the target's process. Only events for the target window itself
    /// (object id 0) matter while following. A destroy event drops the target; any other event
    /// starts followTimer only if it is not already running, so a burst of moves does not keep
    /// restarting it.
    /// </summary>
    private void OnWindowEvent(IntPtr hook, uint ev, IntPtr hwnd, int obj, int child, uint thread, uint time)
    {
        if (!following || hwnd != target || obj != 0 || IsDisposed) return;
        if (ev == Win.EVENT_OBJECT_DESTROY)
            TargetGone();
        else if (!followTimer.Enabled)
            followTimer.Start();
    }
    /// <summary>
    /// Replaces any earlier hooks with three event-range hooks limited to the target's process on
    /// all its threads. A hook that fails to install returns zero and is skipped.
    /// </summary>
    private void Hook()
    {
        Unhook();
        uint pid;
        Win.GetWindowThreadProcessId(target, out pid);
        foreach (uint[] events in new[] {
            new uint[] { Win.EVENT_OBJECT_LOCATIONCHANGE, Win.EVENT_OBJECT_LOCATIONCHANGE },
            new uint[] { Win.EVENT_SYSTEM_MINIMIZESTART, Win.EVENT_SYSTEM_MINIMIZEEND },
            new uint[] { Win.EVENT_OBJECT_DESTROY, Win.EVENT_OBJECT_HIDE }
        })
        {
            IntPtr hook = Win.SetWinEventHook(events[0], events[1], IntPtr.Zero, eventCallback, pid, 0, 0);
            if (hook != IntPtr.Zero) hooks.Add(hook);
        }
    }
    private void StartFollow()
    {
        // Without a live target the window picker opens, and following starts only if a valid
        // target exists afterwards.
        if (target == IntPtr.Zero || !Win.IsWindow(target)) { PickWindow(); if (target == IntPtr.Zero || !Win.IsWindow(target)) return; }
        // Clearing the last message makes the first FollowTarget write its status even if the text
        // matches an older one.
        lastFollowMessage = "";
        following = true; UpdateFrame(); followButton.Accent = true; followButton.Text = "暂停"; followButton.Invalidate();
        Hook(); FollowTarget();
    }
    private void StopFollow(string message)
    {
        following = false; UpdateFrame(); followTimer.Stop(); Unhook();
        // If the panel was hidden because the target was minimized or inactive, it is shown again
        // once following stops.
        if (hiddenForTarget) { hiddenForTarget = false; Show(); }
        if (followButton != null) { followButton.Accent = false; followButton.Text = "跟随"; followButton.Invalidate(); }
        if (message != "") status.Text = message;
    }
    private void TargetGone()
    {
        StopFollow("目标已关闭，请重新选择");
        target = IntPtr.Zero;
        targetButton.Text = "选择聊天窗口";
    }
    /// <summary>
    /// Puts a panel of the given size next to the window, to the left or right, and clamps it into
    /// the work area. With an area from 0 to 1920, a window right edge at 1800 and width 360 on the
    /// right, the desired x of 1800 is clamped to 1560, which overlaps the window.
    /// </summary>
    public static Rectangle Position(Rectangle window, Rectangle area, Size size, bool left)
    {
        // Clamping the size first keeps the Min and Max bounds below from crossing when the panel
        // is larger than the screen.
        int width = Math.Min(size.Width, area.Width), height = Math.Min(size.Height, area.Height);
        int desired = left ? window.Left - width : window.Right;
        return new Rectangle(Math.Max(area.Left, Math.Min(desired, area.Right - width)), Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height)), width, height);
    }
    /// <summary>
    /// The panel is shown without taking focus, so the chat window keeps keyboard focus when the
    /// panel reappears or moves.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    private void FollowTarget()
    {
        if (!following || userLayout) return;
        if (!Win.IsWindow(target)) { TargetGone(); return; }
        // While the target is minimized, invisible or ForegroundAllows refuses, the panel hides
        // and remembers why, so it can come back later.
        if (Win.IsIconic(target) || !Win.IsWindowVisible(target) || !ForegroundAllows()) { if (Visible) { hiddenForTarget = true; Hide(); } return; }
        Rectangle w = Win.Bounds(target);
        if (w.Width <= 0 || w.Height <= 0) return;
        Rectangle area = Screen.FromHandle(target).WorkingArea;
        Rectangle pos = Position(w, area, Size, left);
        // An overlap with the target means clamping pushed the panel onto it, and that is reported
        // in the status line.
        bool squeezed = pos.IntersectsWith(w);
        if (hiddenForTarget) { hiddenForTarget = false; Show(); }
        bool changed = Bounds.X != pos.X || Bounds.Y != pos.Y || Size != pos.Size;
        if (changed)
        {
            // Setting Bounds moves the panel without activating it, so focus stays on the chat
            // window, and leaves its topmost state as it is. The form makes the move itself, so it
            // is not taken for a move by the user, which would pause following.
            Bounds = pos;
            Repositions++;
        }
        string message = squeezed ? "空间不足，靠屏幕边缘 · 可暂停摆放" : "已跟随" + (left ? "左侧" : "右侧") + " · 拖动可暂停";
        // The status text is written only when the message changes, so repeated follow ticks do
        // not rewrite it.
        if (lastFollowMessage != message)
        {
            lastFollowMessage = message;
            status.Text = message;
        }
    }
    /// <summary>
    /// Shrinks the panel to a small tab and saves its size and bounds for Expand. Calling it while
    /// already collapsed does nothing.
    /// </summary>
    private void Collapse()
    {
        if (collapsed) return;
        expandedSize = Size;
        expandedBounds = Bounds;
        collapsed = true;
        Controls["main"].Visible = false;
        // The size limits are cleared before shrinking because the old MinimumSize would block the
        // smaller size, then the minimum is set to the tab size.
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        Size = CollapsedSize;
        MinimumSize = CollapsedSize;
        // When not following, the tab is placed against the panel's old right edge, 62 pixels
        // below its top. When following, FollowTarget below places it instead.
        if (!following) Location = new Point(expandedBounds.Right - Width, expandedBounds.Top + 62);
        tab.Visible = true;
        tab.BringToFront();
        UpdateFrame();
        FollowTarget();
    }
    private void Expand()
    {
        if (!collapsed) return;
        collapsed = false;
        tab.Visible = false;
        // The normal minimum is restored before the saved size is applied, so a saved size under
        // that minimum is raised to it.
        MinimumSize = WindowPreferences.Minimum;
        Size = expandedSize;
        if (!following) Location = expandedBounds.Location;
        Controls["main"].Visible = true;
        UpdateFrame();
        FollowTarget();
    }
    private void Use(Phrase p)
    {
        // Puts the reply text on the clipboard through the delegate and pastes it. The auto-send
        // checkbox decides both whether Enter is sent and which status text is shown.
        PasteClipboard(delegate { Clipboard.SetText(p.Content); }, autoSend.Checked, autoSend.Checked ? "已执行粘贴和回车" : "已执行粘贴");
    }

    /// <summary>
    /// Draws the form into a bitmap and copies it through a rounded clip onto a cleared transparent
    /// bitmap, so the saved image's corners outside the radius are transparent.
    /// </summary>
    private static void SaveImage(Form form, string file, int radius)
    {
        using (var raw = new Bitmap(form.Width, form.Height))
        using (var output = new Bitmap(form.Width, form.Height))
        {
            form.DrawToBitmap(raw, new Rectangle(Point.Empty, form.Size));
            using (Graphics graphics = Graphics.FromImage(output))
            using (GraphicsPath path = Ui.Round(new RectangleF(0, 0, form.Width, form.Height), radius))
            {
                graphics.Clear(Color.Transparent);
                graphics.SetClip(path);
                graphics.DrawImageUnscaled(raw, 0, 0);
            }
            output.Save(file);
        }
    }
    /// <summary>
    /// Sets previewing and waits for the form's first Shown event before saving, so the image shows
    /// the fully laid-out form.
    /// </summary>
    public void Preview(string file)
    {
        previewing = true;
        Shown += delegate { SaveImage(this, file, 16); };
    }
}
