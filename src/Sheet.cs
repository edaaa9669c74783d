/*
 * Turns any form into a borderless, rounded, light-styled dialog. On first show it pushes the
 * subclass's controls down 58 pixels, adds a draggable heading and a close button, and replaces or
 * restyles text boxes, combo boxes, labels, tree views and list boxes. ActivationWindow builds its
 * controls in its constructor and relies on that first-show pass to restyle them. Its buttons call
 * Run, which activates or restores a licence through the shared session, and ExportExisting, which
 * reads the local store without consulting the session.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

// 自绘弹窗：没有灰色系统边框，输入框与选择器采用同一套浅色样式。
public class Sheet : Form
{
    /// <summary>
    /// Both SetVisibleCore and OnLoad call PrepareDialog, so this flag keeps it to one run; a
    /// second run would shift the controls and wrap the text boxes again.
    /// </summary>
    private bool prepared;
    /// <summary>
    /// Static, so one hook is shared by every Sheet and runs after each of them is shown.
    /// </summary>
    public static Action<Sheet> PreviewHook;

    private void PrepareDialog()
    {
        if (prepared) return;
        prepared = true;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.White;
        DoubleBuffered = true;
        // The snapshot is taken before the heading and close button are added, so the shift and
        // the restyle loops touch only controls the subclass created.
        Control[] items = Controls.Cast<Control>().ToArray();
        // For example, ActivationWindow's client height of 354 becomes 412, and its code box moves
        // from Top 113 to 171.
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + 58);
        foreach (Control child in items) child.Top += 58;
        // The heading copies Text once here, so a later change to Text does not reach it.
        Label heading = new Label { Text = Text, Font = Ui.Title, ForeColor = Ui.Ink, Left = 22, Top = 18, Width = ClientSize.Width - 80, Height = 28 };
        Controls.Add(heading);
        heading.MouseDown += (s, a) => { if (a.Button == MouseButtons.Left) Win.DragWindow(Handle); };
        ActionButton close = new ActionButton { Text = "", Glyph = "close", Quiet = true, BackColor = Color.White, Width = 30, Height = 30, Left = ClientSize.Width - 45, Top = 15, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        close.Click += (s, a) => Close();
        Controls.Add(close);
        foreach (TextBox box in items.OfType<TextBox>())
        {
            // Bounds are read after the shift. A 458x25 box at 24,171 becomes a 458x40 surface at
            // 24,165, and the box fills it inside the padding.
            Rectangle rect = box.Bounds;
            Controls.Remove(box);
            Surface surface = new Surface
            {
                Bounds = new Rectangle(rect.Left, rect.Top - 6, rect.Width, rect.Height + 15),
                Fill = Color.FromArgb(247, 249, 252), BackColor = Color.White, Stroke = Ui.Line, Radius = 8,
                Padding = new Padding(10, 7, 10, 5)
            };
            box.BorderStyle = BorderStyle.None;
            box.BackColor = surface.Fill;
            box.Font = Ui.Body;
            if (box.Multiline) box.ScrollBars = ScrollBars.None;
            box.Dock = DockStyle.Fill;
            surface.Controls.Add(box);
            Controls.Add(surface);
        }
        foreach (ComboBox combo in items.OfType<ComboBox>())
        {
            // The combo box stays in Controls, hidden, and still holds Items and the selection;
            // the picker is only its visible face.
            combo.Visible = false;
            ActionButton picker = new ActionButton { Text = combo.Text, Left = combo.Left, Top = combo.Top - 3, Width = combo.Width, Height = 34, AlignLeft = true, Chevron = true, BackColor = Color.White };
            Controls.Add(picker);
            // Choosing a menu entry sets SelectedItem, which raises this event and copies the new
            // text onto the picker.
            combo.SelectedIndexChanged += (s, a) => { picker.Text = combo.Text; picker.Invalidate(); };
            picker.Click += (s, a) => PopupMenus.Show(picker, new Point(0, picker.Height), menu =>
            {
                foreach (object option in combo.Items)
                {
                    PopupMenus.Add(menu, picker, option.ToString(), () => combo.SelectedItem = option);
                }
            });
        }
        foreach (Label label in items.OfType<Label>())
        {
            // Overrides whatever color and font the subclass gave each label, including labels set
            // to the title font.
            label.ForeColor = Color.FromArgb(115, 129, 150);
            label.Font = Ui.Small;
        }
        foreach (TreeView tree in items.OfType<TreeView>())
        {
            tree.BackColor = Ui.Canvas;
            tree.ForeColor = Ui.Ink;
            tree.ItemHeight = 34;
            tree.Font = Ui.Body;
            tree.ShowLines = false;
            tree.ShowRootLines = false;
            tree.ShowPlusMinus = false;
            tree.Indent = 19;
            tree.DrawMode = TreeViewDrawMode.OwnerDrawAll;
            // Owner-drawn rows are not redrawn on selection by default, so the whole tree is
            // invalidated to move the highlight.
            tree.AfterSelect += (s, a) => tree.Invalidate();
            tree.DrawNode += (s, a) =>
            {
                Graphics g = a.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Unselected rows are filled with the background, which removes the tint from a
                // row that was selected before.
                RectangleF highlight = new RectangleF(7, a.Bounds.Top + 2, tree.ClientSize.Width - 14, tree.ItemHeight - 4);
                bool selected = a.Node == tree.SelectedNode;
                if (selected) Ui.Fill(g, highlight, 7, Color.FromArgb(228, 237, 255));
                else using (SolidBrush clear = new SolidBrush(tree.BackColor)) g.FillRectangle(clear, highlight);
                // Root nodes get the window icon and the title font, with text at x 42; child
                // nodes have no icon and start at x 52.
                bool root = a.Node.Parent == null;
                if (root) Ui.Icon(g, "window", new RectangleF(16, a.Bounds.Top + 9, 16, 16), selected ? Ui.Blue : Color.FromArgb(131, 148, 174));
                Ui.Text(g, a.Node.Text, root ? Ui.Title : Ui.Body, selected ? Ui.Blue : root ? Ui.Ink : Color.FromArgb(118, 134, 157), new RectangleF(root ? 42 : 52, a.Bounds.Top, tree.Width - (root ? 52 : 62), tree.ItemHeight));
            };
        }
        // 窗口列表也使用同一套窗口图标和单行行距。
        foreach (ListBox listBox in items.OfType<ListBox>())
        {
            listBox.BorderStyle = BorderStyle.None;
            listBox.HorizontalScrollbar = false;
            listBox.BackColor = Ui.Canvas;
            listBox.DrawMode = DrawMode.OwnerDrawFixed;
            listBox.ItemHeight = 38;
            listBox.DrawItem += (s, a) =>
            {
                // Out-of-range indices, such as -1 on an empty list, draw nothing.
                if (a.Index < 0 || a.Index >= listBox.Items.Count) return;
                bool selected = (a.State & DrawItemState.Selected) != 0;
                using (SolidBrush clear = new SolidBrush(Ui.Canvas)) a.Graphics.FillRectangle(clear, a.Bounds);
                if (selected) Ui.Fill(a.Graphics, new RectangleF(a.Bounds.X + 4, a.Bounds.Y + 2, a.Bounds.Width - 8, a.Bounds.Height - 4), 7, Color.FromArgb(228, 237, 255));
                Ui.Icon(a.Graphics, "window", new RectangleF(12, a.Bounds.Y + 11, 17, 17), selected ? Ui.Blue : Ui.Muted);
                Ui.Text(a.Graphics, listBox.Items[a.Index].ToString(), Ui.Body, selected ? Ui.Blue : Ui.Ink, new RectangleF(41, a.Bounds.Y, listBox.Width - 53, a.Bounds.Height));
            };
        }
        // The rounded clip uses the size at preparation time, so a later resize keeps the old
        // region.
        using (GraphicsPath path = Ui.Round(new RectangleF(0, 0, Width, Height), 14)) Region = new Region(path);
    }

    public Sheet() { DoubleBuffered = true; FormBorderStyle = FormBorderStyle.None; }

    /// <summary>
    /// Asks for a name: the trimmed text when 确定 is pressed, null when the sheet is closed any
    /// other way.
    /// </summary>
    public static string Prompt(IWin32Window owner, string title, string label, string initial)
    {
        using (Sheet dialog = new Sheet { Text = title, ClientSize = new Size(340, 140), StartPosition = FormStartPosition.CenterParent, Font = Ui.Body })
        {
            dialog.Controls.Add(new Label { Text = label, Left = 20, Top = 12, Width = 300 });
            TextBox input = new TextBox { Text = initial, Left = 20, Top = 44, Width = 300, MaxLength = 30 };
            dialog.Controls.Add(input);
            ActionButton ok = new ActionButton { Text = "确定", Accent = true, Left = 240, Top = 90, Width = 80, Height = 32 };
            ok.Click += (s, e) => dialog.DialogResult = DialogResult.OK;
            dialog.Controls.Add(ok);
            dialog.AcceptButton = ok;
            dialog.Shown += (s, e) => { input.Focus(); input.SelectAll(); };
            return dialog.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
        }
    }

    // 去掉系统标题栏、可调边框和对话框边框。
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            // Clearing with and-not removes only these bits and keeps every other style the base
            // class set.
            p.Style &= ~0x00C40000;
            p.ExStyle &= ~0x00000001;
            return p;
        }
    }

    protected override void SetVisibleCore(bool value)
    {
        // Layout is suspended so that the many bounds and dock changes are laid out in one pass
        // when it resumes.
        if (value && !prepared)
        {
            SuspendLayout();
            try { PrepareDialog(); }
            finally { ResumeLayout(true); }
        }
        base.SetVisibleCore(value);
    }

    protected override void OnLoad(EventArgs e) { PrepareDialog(); base.OnLoad(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel offset aligns the one-pixel stroke with whole pixels along the rounded
        // edge.
        Ui.Border(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 14, Ui.Line);
    }

    // 窗口显示后再调用预览钩子。
    protected override void OnShown(EventArgs e) { base.OnShown(e); if (PreviewHook != null) PreviewHook(this); }
}

internal sealed class ActivationWindow : Sheet
{
    /// <summary>
    /// Run calls Activate, Restore or Reject on this session and then reads Allowed and
    /// PersistenceWarning from it.
    /// </summary>
    private readonly AuthorizationSession auth;
    private readonly string directory;
    private readonly TextBox code = new TextBox();
    private readonly Label message = new Label();
    private readonly ActionButton activate = new ActionButton(), retry = new ActionButton();
    /// <summary>
    /// True while a request is pending; it blocks a second Run and cancels any attempt to close the
    /// window.
    /// </summary>
    private bool busy;

    public ActivationWindow(AuthorizationSession session, string dataDirectory, bool checkSaved, string reason)
    {
        auth = session;
        directory = dataDirectory;
        Text = "话术宝 · 授权激活";
        ClientSize = new Size(510, 354);
        StartPosition = FormStartPosition.CenterScreen;
        Font = Ui.Body;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = true;

        Controls.Add(new Label { Text = "输入卡密，开始使用", Font = Ui.Title, Left = 24, Top = 14, Width = 455, Height = 30 });
        Controls.Add(new Label { Text = "日卡 / 周卡 / 月卡 / 季卡 / 年卡 / 永久卡\n一张卡绑定一台电脑，从首次激活开始计时。", Left = 24, Top = 49, Width = 455, Height = 46 });
        code.SetBounds(24, 113, 458, 25);
        code.MaxLength = 100;
        Controls.Add(code);

        activate.Text = "激活授权";
        activate.Accent = true;
        activate.SetBounds(24, 158, 142, 38);
        activate.Click += async (s, e) => await Run(false);
        Controls.Add(activate);
        retry.Text = "重新校验";
        retry.SetBounds(176, 158, 142, 38);
        retry.Click += async (s, e) => await Run(true);
        Controls.Add(retry);
        ActionButton copy = new ActionButton { Text = "复制机器码", Left = 328, Top = 158, Width = 154, Height = 38 };
        copy.Click += (s, e) =>
        {
            // If the clipboard call throws, the machine code is shown in the message label
            // instead.
            try { Clipboard.SetText(auth.Machine); message.Text = "机器码已复制，可发给管理员核对或解绑。"; }
            catch { message.Text = auth.Machine; }
        };
        Controls.Add(copy);
        message.Text = reason;
        message.ForeColor = Ui.Muted;
        message.SetBounds(24, 211, 458, 66);
        Controls.Add(message);

        ActionButton export = new ActionButton { Text = "导出已有话术", Quiet = true, Left = 24, Top = 292, Width = 150, Height = 32 };
        export.Click += (s, e) => ExportExisting();
        Controls.Add(export);
        Controls.Add(new Label { Text = "到期后保留本地话术和表情包。", Left = 188, Top = 299, Width = 294, Height = 24, ForeColor = Ui.Muted });

        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        // With checkSaved set, the saved licence is checked as soon as the window appears, the
        // same as pressing retry.
        if (checkSaved) Shown += async (s, e) => await Run(true);
    }

    private async System.Threading.Tasks.Task Run(bool restore)
    {
        if (busy) return;
        // Only a fresh activation needs a key; a restore accepts an empty box.
        if (!restore && string.IsNullOrWhiteSpace(code.Text)) { message.Text = "请填写卡密。"; return; }
        busy = true;
        activate.Enabled = retry.Enabled = code.Enabled = false;
        message.Text = "正在连接授权服务…";
        bool success = false;
        try
        {
            if (restore) await auth.Restore();
            else await auth.Activate(code.Text);
            // A call that returns normally but leaves the session not allowed becomes an expiry
            // failure, so its message reaches the label.
            if (!auth.Allowed) throw new AuthFailure("授权已到期。", true);
            if (auth.PersistenceWarning != "")
                MessageBox.Show(this, auth.PersistenceWarning, "授权已激活");
            success = true;
        }
        catch (AuthFailure failure) { message.Text = failure.Message; }
        catch (Exception) { auth.Reject(); message.Text = "无法完成激活或保存凭证，请检查网络和本地目录权限。"; }
        finally
        {
            busy = false;
            // The window may be disposed during the await, so its controls are touched only while
            // it still exists.
            if (!IsDisposed)
            {
                activate.Enabled = retry.Enabled = code.Enabled = true;
                // Setting DialogResult closes the window when it is shown modally.
                if (success) DialogResult = DialogResult.OK;
            }
        }
    }

    private void ExportExisting()
    {
        try
        {
            // Reads the store straight from the data directory, with no licence check.
            Store store = new Store(directory);
            // Checked before the save dialog opens, so no path is asked for when there is nothing
            // to export.
            if (!System.IO.File.Exists(store.FilePath)) { message.Text = "本机暂时没有已保存的话术。"; return; }
            using (SaveFileDialog save = new SaveFileDialog { Filter = "Excel 表格 (*.xlsx)|*.xlsx", FileName = "话术备份.xlsx" })
            {
                bool migrated;
                if (save.ShowDialog(this) == DialogResult.OK) { Spreadsheet.Write(save.FileName, store.Load(out migrated)); message.Text = "已有话术已导出。"; }
            }
        }
        catch { message.Text = "导出失败，请检查文件是否被占用或目录权限。"; }
    }
}
