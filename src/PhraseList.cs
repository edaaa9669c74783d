/*
 * Draws a scrollable list of reply phrases grouped under collapsible category headers, and raises
 * events that pass the chosen phrase or group to the host. SetRows stores the phrases, and Build
 * flattens them into a display list of header rows (no Phrase) and phrase rows. Painting, hit
 * testing and keyboard moves all index into that list, with the scroll value as the top row. The
 * collapsed set survives rebuilds. Configure must run after every rebuild or resize to keep the
 * scroll range matched to the row count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public class PhraseList : Control
{
    public const int RowHeight = 30;
    /// <summary>
    /// True while the pointer is over the pin zone at the right edge; it is kept alongside hover so
    /// mouse moves only redraw when either changes.
    /// </summary>
    bool hoverPin;
    public event Action<Phrase> UsePhrase;
    public event Action<Phrase> EditPhrase;
    public event Action<Phrase> CopyPhrase;
    public event Action<Phrase> PinPhrase;
    public event Action<ProblemGroup> AddGroupPhrase;
    public int Count { get { return phrases.Count; } }
    List<Phrase> phrases = new List<Phrase>();
    /// <summary>
    /// Rows in screen order; a row with a null Phrase is a group header carrying Group, Label, Key
    /// and Count.
    /// </summary>
    List<Row> display = new List<Row>();
    /// <summary>
    /// Keys of folded groups, kept across SetRows so a fold outlives a data change.
    /// </summary>
    HashSet<string> collapsed = new HashSet<string>();
    /// <summary>
    /// Caches badge widths by badge text so each label is measured once.
    /// </summary>
    Dictionary<string, float> badgeWidths = new Dictionary<string,float>();
    ThinScroll scroll = new ThinScroll();
    /// <summary>
    /// Both index into display, with -1 meaning none.
    /// </summary>
    int selected = -1, hover = -1;
    Font bodyFont = new Font("Microsoft YaHei UI", 9.8f);
    ToolTip tip = new ToolTip { InitialDelay = 600, ReshowDelay = 200, AutoPopDelay = 15000 };
    ContextMenuStrip menu = new ContextMenuStrip();
    class Row
    {
        public Phrase Phrase;
        public ProblemGroup Group;
        public string Label; public string Key; public int Count;
    }
    public PhraseList()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        BackColor = Ui.Canvas;
        Cursor = Cursors.Hand;
        scroll.Dock = DockStyle.Right; scroll.Width = 6;
        scroll.ValueChanged += (s, e) => Invalidate();
        Controls.Add(scroll);
        var pin = menu.Items.Add("置顶", null, (s, e) => Fire(PinPhrase));
        // Relabels the pin item each time the menu opens, so an already pinned phrase is offered
        // unpinning.
        menu.Opening += (s, e) => pin.Text = Current() != null && Current().Pinned ? "取消置顶" : "置顶";
        menu.Items.Add("使用话术", null, (s, e) => Fire(UsePhrase));
        menu.Items.Add("复制", null, (s, e) => Fire(CopyPhrase));
        menu.Items.Add("编辑 / 删除", null, (s, e) => Fire(EditPhrase));
    }
    Phrase Current() { return selected >= 0 && selected < display.Count ? display[selected].Phrase : null; }
    /// <summary>
    /// Does nothing when a header or nothing is selected, or when no handler is attached.
    /// </summary>
    void Fire(Action<Phrase> action) { var phrase = Current(); if (phrase != null && action != null) action(phrase); }
    public void SetRows(List<Phrase> data)
    {
        var previous = Current(); phrases = data; Build();
        // Reselects the same phrase object by reference after the rebuild; FindIndex gives -1 when
        // it is gone or its group is folded.
        selected = previous == null ? -1 : display.FindIndex(r => ReferenceEquals(r.Phrase, previous));
        // Scroll returns to the top and the tooltip is cleared, since the old rows no longer line
        // up.
        hover = -1; scroll.Value = 0; Configure(); tip.SetToolTip(this, ""); Invalidate();
    }
    /// <summary>
    /// Number of rows drawn by the last paint, header rows included.
    /// </summary>
    public int PaintedRows;
    public int GroupHeaders;
    void Build()
    {
        display.Clear(); GroupHeaders = 0;
        // Major names appear in labels only when the phrases span at least two Group values;
        // Take(2) stops the scan once a second one is found.
        bool multipleMajors = phrases.Select(p => p.Group).Distinct().Take(2).Count() > 1;
        // GroupBy keeps first-seen order, so groups appear in the order of their first phrase.
        foreach (var group in phrases.GroupBy(p => p.CategoryKey))
        {
            var first = group.First();
            var definition = new ProblemGroup { Major = first.Group, Sub = first.Category, Issue = "" };
            string label = (multipleMajors ? definition.Major + " / " : "") + definition.Sub;
            // Pinned phrases sort first and the sort is stable, e.g. [A, B pinned, C] becomes [B,
            // A, C].
            Section(definition.Key, label, definition, group.OrderByDescending(p => p.Pinned).ToList(), true);
        }
    }
    void Section(string key, string label, ProblemGroup group, List<Phrase> data, bool header)
    {
        // The header is always added and counted, but a folded key leaves its phrases out while
        // Count still shows how many there are.
        if (header) { display.Add(new Row { Group = group, Label = label, Key = key, Count = data.Count }); GroupHeaders++; if (collapsed.Contains(key)) return; }
        foreach (var phrase in data) display.Add(new Row { Phrase = phrase });
    }
    void Toggle(Row row)
    {
        if (row.Phrase != null) return;
        // HashSet.Add returns false for a present key, so this one line flips the state; the
        // rebuild shifts indexes, so selection and hover are cleared.
        if (!collapsed.Add(row.Key)) collapsed.Remove(row.Key); Build(); selected = -1; hover = -1; Configure(); Invalidate();
    }
    void Configure()
    {
        // Rows that fit in full, at least one; e.g. a height of 95 gives 3.
        int visible = Math.Max(1, ClientSize.Height / RowHeight);
        scroll.Visible = display.Count > visible; scroll.LargeChange = visible; scroll.SmallChange = 1;
        // The value is held to at most Count minus visible rows, so the last page stays full; e.g.
        // 10 rows with 3 visible keep the top row at 7 or less.
        scroll.Maximum = Math.Max(0, display.Count - 1); scroll.Value = Math.Min(scroll.Value, Math.Max(0, display.Count - visible));
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Configure(); Invalidate(); }
    int At(Point point)
    {
        // Points over the scroll bar, above the top or below the bottom hit no row.
        if (point.X > ClientSize.Width - (scroll.Visible ? scroll.Width : 0) || point.Y < 0 || point.Y >= ClientSize.Height) return -1;
        // Top row plus whole rows down, e.g. value 4 and Y 65 give row 6.
        int at = scroll.Value + point.Y / RowHeight; return at < display.Count ? at : -1;
    }
    /// <summary>
    /// The pin zone is the last 34 pixels left of the scroll gap, where the pin icon is drawn.
    /// </summary>
    bool PinHit(MouseEventArgs e) { return e.X >= ClientSize.Width - (scroll.Visible ? scroll.Width + 5 : 0) - 34; }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Returning early when neither the row nor the pin zone changed keeps the tooltip from
        // being reset on every move.
        int at = At(e.Location); bool pin = PinHit(e); if (at == hover && hoverPin == pin) return; hover = at; hoverPin = pin;
        string tooltip = "";
        if (at >= 0)
        {
            var row = display[at];
            tooltip = row.Phrase == null ? "点击展开 / 收起，＋添加多条回复" : (pin ? (row.Phrase.Pinned ? "取消置顶" : "置顶此回复") : row.Phrase.Content);
        }
        tip.SetToolTip(this, tooltip.Length > 3000 ? tooltip.Substring(0, 3000) : tooltip); Invalidate();
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Any click first selects the row under it, so the menus and events below act on that row.
        base.OnMouseUp(e); selected = At(e.Location); if (selected < 0) return; Focus();
        var row = display[selected]; Invalidate();
        if (row.Phrase == null)
        {
            int right = ClientSize.Width - (scroll.Visible ? scroll.Width + 5 : 0);
            // The span from right-54 to right-29 covers the header's plus icon; a left click
            // elsewhere on a header folds or unfolds it.
            if (e.Button == MouseButtons.Left) { if (e.X >= right - 54 && e.X < right - 29 && AddGroupPhrase != null) AddGroupPhrase(row.Group); else Toggle(row); }
            else if (e.Button == MouseButtons.Right)
                PopupMenus.Show(this, e.Location, m =>
                {
                    PopupMenus.Add(m, this, "添加一条回复", () => { if (AddGroupPhrase != null) AddGroupPhrase(row.Group); });
                    PopupMenus.Add(m, this, collapsed.Contains(row.Key) ? "展开回复" : "收起回复", () => Toggle(row));
                });
            return;
        }
        // On a phrase row, a left click in the pin zone toggles the pin and a left click anywhere
        // else uses the phrase.
        if (e.Button == MouseButtons.Right) menu.Show(this, e.Location);
        else if (e.Button == MouseButtons.Left) { if (PinHit(e)) Fire(PinPhrase); else Fire(UsePhrase); }
    }
    /// <summary>
    /// Each wheel notch moves three rows, whatever the size of the delta.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); scroll.Value += e.Delta > 0 ? -3 : 3; }
    /// <summary>
    /// Claims the arrow keys so they reach OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys keys) { return keys == Keys.Up || keys == Keys.Down || base.IsInputKey(keys); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (display.Count == 0) return;
        if (e.KeyCode == Keys.Return)
        {
            if (selected >= 0 && selected < display.Count && display[selected].Phrase == null) Toggle(display[selected]);
            else Fire(UsePhrase);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
        {
            int next = selected;
            // Steps over header rows; e.g. with header, phrase, phrase and nothing selected, Down
            // passes index 0 and stops at 1.
            do { next += e.KeyCode == Keys.Down ? 1 : -1; }
            while (next >= 0 && next < display.Count && display[next].Phrase == null);
            // Running past either end clamps to the first or last row, so Up from index 1 in that
            // example lands on the header at 0.
            selected = Math.Max(0, Math.Min(display.Count - 1, next));
            // Scrolls just enough to keep the selection on screen; e.g. with value 0 and a page of
            // 3, selecting row 3 sets the value to 1.
            if (selected < scroll.Value) scroll.Value = selected;
            else if (selected >= scroll.Value + scroll.LargeChange) scroll.Value = selected - scroll.LargeChange + 1;
            Invalidate(); e.Handled = true;
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; PaintedRows = 0;
        // The row area ends before the scroll bar and a 5-pixel gap when the bar shows.
        int right = ClientSize.Width - (scroll.Visible ? scroll.Width + 5 : 0);
        if (display.Count == 0)
        {
            Ui.Text(g, "这里还没有话术", Ui.Title, Ui.Ink, new RectangleF(0, 55, right, 35), true);
            Ui.Text(g, "新建话术，标语和问题分组均可留空", Ui.Small, Ui.Muted, new RectangleF(0, 98, right, 25), true);
            return;
        }
        for (int index = scroll.Value; index < display.Count; index++)
        {
            // Draws from the top visible row until a row would start below the bottom.
            int y = (index - scroll.Value) * RowHeight; if (y >= Height) break;
            var row = display[index]; bool active = index == hover || index == selected;
            if (row.Phrase == null)
            {
                using (var fill = new SolidBrush(active ? Color.FromArgb(213, 232, 255) : Color.FromArgb(233, 237, 243))) g.FillRectangle(fill, 0, y, right, RowHeight - 1);
                Ui.Fill(g, new RectangleF(1, y + 6, 3, 18), 1, Color.FromArgb(35, 179, 67));
                Ui.Text(g, row.Label + "  " + row.Count + " 条回复", Ui.Body, Ui.Ink, new RectangleF(11, y, right - 69, RowHeight), false);
                Ui.Icon(g, "plus", new RectangleF(right - 50, y + 7, 16, 16), Ui.Blue);
                Ui.Icon(g, collapsed.Contains(row.Key) ? "arrow" : "chevron", new RectangleF(right - 24, y + 7, 15, 15), Ui.Muted);
                PaintedRows++; continue;
            }
            Phrase p = row.Phrase;
            if (active) Ui.Fill(g, new RectangleF(0, y, right - 1, RowHeight), 3, Color.FromArgb(232, 241, 255));
            if (p.Pinned) Ui.Fill(g, new RectangleF(1, y + 8, 3, 14), 1.5f, Ui.Blue);
            float x = 10;
            if (p.BadgeText != "")
            {
                float tagWidth;
                if (!badgeWidths.TryGetValue(p.BadgeText, out tagWidth))
                {
                    // The cache is emptied, not trimmed, once it holds more than 256 badges.
                    if (badgeWidths.Count > 256) badgeWidths.Clear();
                    tagWidth = g.MeasureString(p.BadgeText, Ui.Small).Width + 12;
                    badgeWidths[p.BadgeText] = tagWidth;
                }
                // Caps the badge at 45% of the row width less the icon space, and never below 45;
                // e.g. right at 300 allows about 115.7 pixels.
                tagWidth = Math.Min(tagWidth, Math.Max(45, (right - 43) * 0.45f));
                Ui.Fill(g, new RectangleF(x, y + 5, tagWidth, 20), 2, p.BadgeFill);
                Ui.Text(g, p.BadgeText, Ui.Small, BadgeColors.Text(p.BadgeFill), new RectangleF(x + 5, y + 5, tagWidth - 10, 20), true);
                x += tagWidth + 5;
            }
            // The text starts after the badge and leaves 32 pixels for the pin icon.
            Ui.Text(g, p.DisplayText, bodyFont, Ui.Ink, new RectangleF(x, y + 2, Math.Max(1, right - x - 32), RowHeight - 4), false);
            if (p.Pinned || active) Ui.Icon(g, "pin", new RectangleF(right - 27, y + 6, 16, 16), p.Pinned ? Ui.Blue : Color.FromArgb(158, 173, 194));
            PaintedRows++;
        }
    }
    /// <summary>
    /// Checks that two phrases sharing Group and Category but not IssueGroup make one header.
    /// Folding must leave only that header while Count stays 2, and unfolding must restore three
    /// rows. Any mismatch throws.
    /// </summary>
    internal void TestGrouping()
    {
        var data = new List<Phrase>
        {
            new Phrase { Group = "自营问题", Category = "商品咨询", IssueGroup = "旧分组一", BadgeText = "会员", Content = "会员话术" },
            new Phrase { Group = "自营问题", Category = "商品咨询", IssueGroup = "旧分组二", Content = "第二个回复" }
        };
        foreach (var phrase in data) phrase.Index();
        SetRows(data);
        if (GroupHeaders != 1 || Count != 2) throw new Exception("Problem grouping");
        Toggle(display[0]);
        if (display.Count != 1 || Count != 2) throw new Exception("Collapse group");
        Toggle(display[0]);
        if (display.Count != 3) throw new Exception("Expand group");
    }
    protected override void Dispose(bool disposing)
    {
        // Releases the font, tooltip and phrase menu this control created.
        if (disposing) { bodyFont.Dispose(); tip.Dispose(); menu.Dispose(); }
        base.Dispose(disposing);
    }
}
