/*
 * Adds to the main window the licence-check loop, the three content modes (phrases, emoji, image
 * stickers), phrase spreadsheet import and export, sticker management, and the staged paste that
 * delivers a chosen item into the selected chat window. Self-tests that run against a scratch
 * directory sit alongside. Phrase changes go through Commit, which is given a delegate that edits
 * a Library and returns whether it succeeded. Sticker changes replace stickerLibrary only after
 * the store call returns. Every file operation sets ioBusy, which blocks further file work,
 * sticker pastes and closing the form until it clears.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

public partial class App : Form
{
    private Panel contentHost;
    private StickerStore stickerStore;
    /// <summary>
    /// True while RequestSecondaryHeight has a deferred update queued, so repeated requests
    /// collapse into one BeginInvoke.
    /// </summary>
    private bool secondaryHeightPosted;
    /// <summary>
    /// Set for the whole of an import, export, sticker add or save, or sticker preparation;
    /// ReadyForIO, UseSticker, the sticker dialog buttons and FormClosing all check it.
    /// </summary>
    private bool ioBusy;
    private bool refreshing;
    /// <summary>
    /// True from the moment PasteClipboard starts its timer until finish runs; further paste
    /// requests are ignored meanwhile.
    /// </summary>
    private bool busy;
    private bool following;
    private bool collapsed;
    private bool hiddenForTarget;
    private bool userLayout;
    /// <summary>
    /// Chat window that receives pastes; IntPtr.Zero or a handle that is no longer a window makes
    /// PasteClipboard ask the user to pick one.
    /// </summary>
    private IntPtr target;
    private readonly Color bg;
    private readonly Color ink;
    private Size expandedSize;
    private Rectangle expandedBounds;
    public int Repositions;
    public int RenderCalls;
    internal int FrameRegionUpdates;
    private ToolStripMenuItem foregroundOnlyItem;
    private IntPtr foregroundHook;
    private IntPtr lastExternal;
    private Win.EventProc foregroundCallback;
    private NotifyIcon tray;
    private ContextMenuStrip trayMenu;
    private bool closing;
    private ResizeGrip resizeGrip;
    /// <summary>
    /// While set, the secondary filter row height is not recalculated, so automatic sizing does not
    /// fight a manual resize.
    /// </summary>
    private bool manualResizing;
    private bool previewing;
    private bool resizePending;
    private int resizeEdge;
    private Point resizeOrigin;
    private Rectangle resizeBounds;
    private Rectangle pendingResizeBounds;
    private Timer resizeTimer = new Timer { Interval = 15 };
    internal int ResizeBoundsUpdates;
    private ResizeGuide resizeGuide;
    /// <summary>
    /// The licence session AttachAuthorization hands over, and the permission it grants; a window
    /// built without a session has none.
    /// </summary>
    private readonly AuthorizationMembers members = new AuthorizationMembers();
    /// <summary>
    /// The text the user had on the clipboard before a sticker replaced it; RestoreTextClipboard
    /// puts it back once.
    /// </summary>
    private string savedClipboardText;

    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(IntPtr h, int message, IntPtr w, IntPtr l);

    /// <summary>
    /// Adds an authorization-info item at the top of the menu and starts a one-second timer whose
    /// first tick issues a challenge. A successful challenge schedules the next one; a failure
    /// locks the controls and sets the timer to a delay. After the first failure the timer keeps
    /// ticking at that delay, and success no longer changes the interval.
    /// </summary>
    internal void AttachAuthorization(AuthorizationSession auth)
    {
        var auth_ = auth;
        members.Session = auth;

        var revoke = new ToolStripMenuItem("授权信息…");

        menu.Items.Insert(0, revoke);

        // The dialog is created per click and disposed when it closes.
        revoke.Click += delegate
        {
            using (var dialog = auth_.CreateDialog())
            {
                dialog.ShowDialog(this);
            }
        };

        var timer = new Timer { Interval = 1000 };
        // retryClock is started here and never reset in this method, so ElapsedMilliseconds counts
        // from this call.
        var retryClock = System.Diagnostics.Stopwatch.StartNew();
        // checking marks an outstanding challenge; locking is set by the first failure; closed
        // stops a late challenge result from touching the form.
        var checking = false;
        var locking = false;
        var closed = false;

        // Setting closed first makes a challenge that completes after closing return early instead
        // of touching the disposed timer.
        FormClosed += delegate
        {
            closed = true;

            timer.Stop();
            timer.Dispose();
        };

        // Posts the lock with BeginInvoke so it runs after the current handler, and checks
        // IsDisposed both before posting and when the posted code runs, since the form can close
        // in between.
        Action<string> lockUi = delegate (string reason)
        {
            if (IsDisposed)
            {
                return;
            }

            BeginInvoke(new MethodInvoker(delegate
            {
                if (IsDisposed)
                {
                    return;
                }

                // Closes an open emoji menu so nothing can still be inserted after locking.
                if (EmojiMenu != null)
                {
                    EmojiMenu.Close();
                }

                status.ForeColor = Ui.Red;
                status.Text = reason;
                revoke.Enabled = false;
                filter.Enabled = false;
                newContentButton.Enabled = false;
                menu.Enabled = false;
                search.Enabled = false;
                mediaGrid.Enabled = false;
                list.Enabled = false;

                // Disables every child of the filter panel, not only the panel itself.
                foreach (Control control in filter.Controls)
                {
                    control.Enabled = false;
                }
            }));
        };

        // While a challenge is outstanding, ticks only watch the 30-second limit. Past it,
        // checking is cleared so the next tick issues a fresh challenge, and the controls are
        // locked with a retry notice unless a failure lock is already in progress.
        timer.Tick += delegate
        {
            if (checking)
            {
                if (retryClock.ElapsedMilliseconds > 30000)
                {
                    checking = false;
                    if (!locking)
                    {
                        lockUi("离线授权校验延迟，稍后自动重试");
                    }
                }

                return;
            }

            checking = true;
            // The continuation only builds an action and posts it with BeginInvoke, so checking,
            // the timer and the labels are always changed on the UI thread.
            auth_.Challenge().ContinueWith(delegate (Task<AuthorizationChallengeResult> previous)
            {
                Action action = delegate
                {
                    checking = false;
                    if (closed || IsDisposed)
                    {
                        return;
                    }

                    var failure = "";
                    AuthorizationChallengeResult result = null;

                    if (previous.IsFaulted)
                    {
                        // A faulted task shows the innermost exception message, or a generic text
                        // when no exception is attached.
                        failure = previous.Exception == null
                            ? "授权校验失败"
                            : previous.Exception.GetBaseException().Message;
                    }
                    else
                    {
                        result = previous.Result;

                        // A null result counts as a connectivity failure and falls through to the
                        // lock path.
                        if (result == null)
                        {
                            failure = "授权校验失败";
                            auth_.IncrementConnectivityFailureForForcedOffline();
                        }
                        else if (result.Ok)
                        {
                            // Success clears the failure count and refreshes the status text.
                            auth_.ResetConnectivityFailures();

                            status.Text = auth_.Description;

                            if (!locking)
                            {
                                // Next check comes after 62% of the server's refresh period,
                                // clamped to 1–15 minutes. A 10-minute Refresh gives 372000 ms. A
                                // 1-minute Refresh gives 37200 ms, which is raised to 60000.
                                timer.Interval = Math.Max(
                                    60000,
                                    Math.Min(900000, (int)(result.Refresh.TotalMilliseconds * 0.62))
                                );
                                timer.Start();
                            }

                            return;
                        }
                        else
                        {
                            // A result that is not Ok and not null is a rejected licence; the
                            // message carries the current action code.
                            failure = "授权已失效，请重新授权（操作码："
                                + auth_.PreviewActionCode() + "）";
                        }
                    }

                    // Both failure counters are increased for every failure except one where the
                    // server reported ForcedOffline.
                    if (!string.IsNullOrEmpty(failure) && (result == null || !result.ForcedOffline))
                    {
                        auth_.IncrementForcedNetworkFailure();
                        auth_.IncrementConnectivityFailureForForcedOffline();
                    }

                    // The exit notice is shown when there is no result, when the server forced
                    // offline, or when the failure text already contains that notice. Otherwise
                    // the retry notice with the action code is shown.
                    lockUi(failure + (result == null || result.ForcedOffline || failure.Contains("即将退出")
                        ? " · 程序即将退出"
                        : " · 将自动重试（操作码：" + auth_.PreviewActionCode() + "）"));

                    // Only the first failure goes past here; later failures just refresh the lock
                    // message.
                    if (locking)
                    {
                        return;
                    }

                    locking = true;

                    // A forced-offline verdict is also recorded locally; any exception there is
                    // swallowed so the lock and delay still go ahead.
                    if (result != null && result.ForcedOffline)
                    {
                        try
                        {
                            auth_.MarkForcedOfflineLocally(
                                "远端确认授权已失效，本机已切换为离线锁定（操作码："
                                + auth_.PreviewActionCode()
                                + "）"
                            );
                        }
                        catch
                        {
                        }
                    }

                    // No result waits 3000 ms. Forced offline adds SecureRandom(6001) to 3000 ms,
                    // and any other rejection adds SecureRandom(45001) to 5000 ms. For example, a
                    // SecureRandom(6001) value of 2500 gives a 5500 ms delay.
                    var exitDelay = 3000;

                    if (result != null)
                    {
                        exitDelay = result.ForcedOffline
                            ? 3000 + AuthorizationSession.SecureRandom(6001)
                            : 5000 + AuthorizationSession.SecureRandom(45001);
                    }

                    // Stopping and restarting makes the new interval count from now rather than
                    // from the previous tick.
                    timer.Stop();
                    timer.Interval = exitDelay;
                    timer.Start();
                }
                ;

                // The form can be disposed while the challenge runs; BeginInvoke can still throw
                // if the handle goes away after this check, so that exception is swallowed.
                if (IsDisposed)
                {
                    return;
                }

                try
                {
                    BeginInvoke(action);
                }
                catch
                {
                }
            });
        };

        timer.Start();

        status.Text = auth_.Description;
    }

    /// <summary>
    /// Finds the phrase by reference in the current library and computes the new flag before
    /// committing. The Commit delegate then sets that flag on the phrase at the same index of the
    /// Library it receives. Pinning can also promote the phrase's categories when the preference
    /// allows, using the configured threshold.
    /// </summary>
    private void TogglePin(Phrase phrase)
    {
        var index = library.Phrases.IndexOf(phrase);

        if (index < 0)
        {
            return;
        }

        var pin = !phrase.Pinned;

        if (Commit(delegate (Library next)
        {
            next.Phrases[index].Pinned = pin;
            if (pin && preferences.AutoPromoteCategories)
            {
                next.PromoteCategory(next.Phrases[index], preferences.PromotionThreshold);
            }
        }))
        {
            status.Text = pin ? "已置顶，常用回复优先显示" : "已取消置顶";
        }
    }

    /// <summary>
    /// Self-test on a Library.Fresh sample, which must hold at least five phrases. It pins two of
    /// them, checks that Filter lists pinned phrases first, checks that Clone keeps the flag, and
    /// checks that a save and load through a separate pin-test store does too. The live library and
    /// filters are restored at the end.
    /// </summary>
    private void TestPinning()
    {
        var originalLibrary = library;
        var pinned = Library.Fresh();

        pinned.Phrases[1].Pinned = true;
        pinned.Phrases[4].Pinned = true;
        library = pinned;
        group = "";
        sub = "";
        search.Text = "";

        var filtered = Filter();

        // With no group, subcategory or search, the two pinned phrases must come first and the
        // third entry must be unpinned.
        if (!filtered[0].Pinned || !filtered[1].Pinned || filtered[2].Pinned)
        {
            throw new Exception("Pin ordering");
        }

        var clone = pinned.Clone();

        if (!clone.Phrases[1].Pinned)
        {
            throw new Exception("Pin clone");
        }

        var directory = Path.Combine(store.DirectoryPath, "pin-test");
        var pinStore = new Store(directory);

        pinStore.Save(clone);

        bool unused;

        if (!pinStore.Load(out unused).Phrases[1].Pinned)
        {
            throw new Exception("Pin persistence");
        }

        library = originalLibrary;
        group = "";
        sub = "";
        RefreshFilters();

        Console.WriteLine("PASS pinned-first ordering, clone and restart persistence");
    }

    /// <summary>
    /// Sets up sticker storage, the mode tabs, media grid events, the spreadsheet menu items and
    /// the media footer. It must run after root, store, menu, autoSend and the other controls
    /// exist.
    /// </summary>
    private void InitializeFeatures()
    {
        // Places each root child in the row equal to its index in root.Controls, so the row styles
        // that SetMode resizes follow the order of the controls.
        for (var i = 0; i < root.Controls.Count; i++)
        {
            root.SetCellPosition(root.Controls[i], new TableLayoutPanelCellPosition(0, i));
        }

        stickerStore = new StickerStore(store.DirectoryPath);

        // A broken sticker index only records the error; the phrase features keep working.
        try
        {
            stickerLibrary = stickerStore.Load();
        }
        catch (Exception ex)
        {
            assetsError = ex.Message;
            status.Text = "表情包索引读取失败，话术功能不受影响";
        }

        InitializeStickerCategories();
        InitializePlatformEmoji();
        modeTabs.SetItems(new[] { "话术", "表情", "表情包" }, mode);
        modeTabs.Selected += SetMode;
        // Tiles without a Sticker are emoji and are pasted as their platform code, or as the emoji
        // itself where they have none. In both branches nothing is sent automatically.
        mediaGrid.Chosen += delegate (MediaTile tile)
        {
            if (tile.Sticker == null)
            {
                PasteClipboard(delegate { Clipboard.SetText(string.IsNullOrEmpty(tile.InsertText) ? tile.Emoji : tile.InsertText); }, false, "表情已插入，可继续编辑");
            }
            else
            {
                UseSticker(tile.Sticker, false);
            }
        };
        mediaGrid.FilePaste += delegate (MediaTile tile) { UseSticker(tile.Sticker, true); };
        mediaGrid.Manage += delegate (MediaTile tile) { ManageSticker(tile.Sticker); };

        var import = new ToolStripMenuItem("导入 Excel 表格…");
        import.Click += delegate { ImportPhrases(); };
        var exportAll = new ToolStripMenuItem("导出全部表格…");
        exportAll.Click += delegate { ExportPhrases(false); };
        var exportCurrent = new ToolStripMenuItem("导出筛选表格…");
        exportCurrent.Click += delegate { ExportPhrases(true); };
        menu.Items.Insert(0, import);
        menu.Items.Insert(1, exportAll);
        menu.Items.Insert(2, exportCurrent);
        menu.Items.Insert(3, new ToolStripSeparator());
        // The import and export items are enabled only for an authorized session whose permission
        // mode is not EditorDetached. The filtered export exists only in phrase mode.
        menu.Opening += delegate (object s, CancelEventArgs e)
        {
            var full = members.Session != null && members.Session.State == AuthorizationState.Authorized && members.PermissionMode != SettingsPermissionMode.EditorDetached;
            import.Enabled = full;
            exportAll.Enabled = full;
            exportCurrent.Visible = mode == "话术";
            exportCurrent.Enabled = full && mode == "话术";
        };

        mediaFooter.Text = "插入后在聊天窗口确认发送";
        mediaFooter.Font = Ui.Small;
        mediaFooter.ForeColor = Ui.Muted;
        mediaFooter.SetBounds(0, 0, 225, 30);
        mediaFooter.TextAlign = ContentAlignment.MiddleLeft;
        mediaFooter.AutoEllipsis = true;
        mediaFooter.Visible = false;
        var options = autoSend.Parent;
        options.Controls.Add(mediaFooter);
        // The footer takes the options row width minus 74, never below 90. A 300-pixel row gives
        // 226; a 150-pixel row gives 90.
        options.Resize += delegate { mediaFooter.Width = Math.Max(90, options.ClientSize.Width - 74); };
        mediaFooter.Width = Math.Max(90, options.ClientSize.Width - 74);
        // Closing is refused while a file operation runs, so a background read or write is not cut
        // off.
        FormClosing += delegate (object s, FormClosingEventArgs e)
        {
            if (ioBusy)
            {
                e.Cancel = true;
                status.Text = "正在读写文件，请稍等";
            }
        };
    }

    /// <summary>
    /// Switching to the current mode does nothing. Otherwise it swaps which filter strip, list or
    /// grid, and options are visible, then re-renders.
    /// </summary>
    private void SetMode(string value)
    {
        if (mode == value)
        {
            return;
        }

        mode = value;
        modeTabs.Current = mode;
        modeTabs.Invalidate();
        // Stops a pending search before clearing the box, so the old query does not fire after the
        // switch.
        searchTimer.Stop();
        search.Text = "";
        var text = mode == "话术";
        root.SuspendLayout();
        var sticker = mode == "表情包";
        categoryTabs.Visible = text;
        filter.Visible = true;
        subButtons.Visible = text;
        stickerButtons.Visible = sticker;
        emojiButtons.Visible = mode == "表情";
        if (sticker)
            stickerButtons.BringToFront();
        else if (text)
            subButtons.BringToFront();
        else
            emojiButtons.BringToFront();
        // Row 4 (the category tabs) is only 38 high in phrase mode; row 5 gets the height of the
        // button strip now shown.
        root.RowStyles[4].Height = text ? 38 : 0;
        root.RowStyles[5].Height = SecondaryHeight;
        categoryManageButton.Glyph = mode == "表情" ? "plus" : "settings";
        tips.SetToolTip(categoryManageButton, mode == "表情" ? "向当前平台分类导入本地图片表情包" : sticker ? "管理表情包分类" : "管理大类和二级分类");
        autoSend.Visible = text;
        mediaFooter.Visible = !text;
        newContentButton.Visible = mode != "表情";
        newContentButton.Text = text ? "新建" : "添加";
        list.Visible = text;
        mediaGrid.Visible = !text;
        if (text)
            list.BringToFront();
        else
            mediaGrid.BringToFront();
        root.ResumeLayout();
        // Gives the search box a mode-specific hint text through its window handle.
        Win.SendMessage(search.Handle, 0x1501, new IntPtr(1), text ? "搜索话术…" : mode == "表情" ? "搜索表情，如：感谢、收到…" : "搜索表情包名称…");
        status.Text = text ? "点击话术发送 · 右键编辑" : mode == "表情" ? "点击插入表情，不直接发送" : "点击粘贴图片 · 右键管理";
        Render();
    }

    /// <summary>
    /// Rebuilds the media grid and counter from the search box. An empty query matches every tile,
    /// because Contains with an empty string is true.
    /// </summary>
    private void RenderMedia()
    {
        var query = search.Text.Trim();
        if (mode == "表情")
        {
            // Emoji come from the selected platform category; the counter appends 代码 for any
            // category other than 通用表情.
            var tiles = PlatformEmoji.Get(emojiCategory).Where(t => t.Name.Contains(query) || t.Keywords.Contains(query)).ToList();
            mediaGrid.SetTiles(tiles, false);
            counter.Text = (emojiCategory == "通用表情" ? "通用表情" : emojiCategory + "代码") + "  /  " + tiles.Count;
            mediaFooter.Text = emojiCategory == "通用表情" ? "插入表情，不直接发送" : "插入平台代码，图标仅示意";
            tips.SetToolTip(mediaFooter, "平台分类插入括号代码，不是官方图片。是否转换取决于目标平台和输入位置；图片表情包可点右侧 ＋ 导入。");
        }
        else
        {
            // An empty stickerCategory means all categories. Thumbnails are requested from the
            // store by sticker Id.
            var items = stickerLibrary.Items.Where(s => (stickerCategory == "" || s.Category == stickerCategory) && (s.Name.Contains(query) || s.Keywords.Contains(query)));
            var tiles = items.Select(s => new MediaTile { Id = s.Id, Name = s.Name, Thumb = stickerStore.Thumb(s.Id), Sticker = s }).ToList();
            mediaGrid.SetTiles(tiles, true);
            counter.Text = (stickerCategory == "" ? "全部表情包" : stickerCategory) + "  /  " + tiles.Count;
        }
    }

    /// <summary>
    /// In emoji mode nothing happens; SetMode hides the button in that mode.
    /// </summary>
    private void NewContent()
    {
        if (mode == "话术")
            Edit(null);
        else if (mode == "表情包")
            AddStickers();
    }

    /// <summary>
    /// Shared guard for file operations: refuses and shows a wait message while ioBusy is set.
    /// </summary>
    private bool ReadyForIO()
    {
        if (ioBusy)
        {
            status.Text = "正在处理文件，请稍等";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The file dialog runs before ioBusy is set, so cancelling leaves nothing to undo. On a pool
    /// thread each chosen file is read, validated and merged into a running clone of the library.
    /// Any failure aborts the whole import and nothing is committed. The merged library is applied
    /// through Commit only when all files pass.
    /// </summary>
    private async void ImportPhrases()
    {
        if (!ReadyForIO())
            return;
        string[] paths;
        using (var dialog = new OpenFileDialog
        {
            Title = "导入话术表格",
            Filter = "Excel / CSV / XML 表格|*.xlsx;*.xlsm;*.csv;*.xml",
            Multiselect = true,
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            paths = dialog.FileNames;
        }
        ioBusy = true;
        status.Text = "正在逐条校验表格…";
        try
        {
            var merged = library.Clone();
            var result = await Task.Run(delegate
            {
                foreach (var path in paths)
                {
                    var imported = LibraryTransfer.Read(path);
                    Library.ValidateImport(imported.Data, "表格 " + Path.GetFileName(path));
                    var merge = LibraryTransfer.Merge(merged, imported.Data);
                    merged = merge.Data;
                }
                return merged;
            }
            );
            // The status count is the number of phrases in the merged library, not the number of
            // imported rows.
            if (Commit(delegate (Library fresh) { fresh.ApplyImportedLibrary(result); }))
                status.Text = "导入完成" + "：" + result.Phrases.Count;
        }
        catch (Exception ex)
        {
            status.Text = "导入已取消：" + ex.Message;
        }
        finally
        {
            ioBusy = false;
        }
    }

    /// <summary>
    /// Exports either the phrases Filter currently yields or the whole library, as clones so later
    /// edits do not reach the written data. xlsx is written on a pool thread, while xml and csv are
    /// written synchronously on the UI thread.
    /// </summary>
    private async void ExportPhrases(bool current)
    {
        if (!ReadyForIO())
            return;
        var source = current ? Filter().Select(p => p.Clone()).ToList() : library.Phrases.Select(p => p.Clone()).ToList();
        if (source.Count == 0)
        {
            MessageBox.Show(this, "没有可导出的话术", "导出表格");
            return;
        }
        string path;
        // The default file name includes today's date.
        using (var dialog = new SaveFileDialog { Title = "导出话术表格", Filter = ".xlsx Excel 表格|*.xlsx|.xml 话术表格|*.xml|.csv CSV 表格|*.csv", FilterIndex = 1, FileName = "话术库_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx", OverwritePrompt = true })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            path = dialog.FileName;
        }
        var extension = Path.GetExtension(path).ToLowerInvariant();
        ioBusy = true;
        status.Text = "正在导出…";
        try
        {
            var export = new Library();
            export.Phrases = source;
            // The category list is rebuilt from the exported phrases only: Normalize, starting from
            // empty Groups, adds each major category and sub-category in the order the phrases
            // first use them. For example, phrases in (A, X), (B, Z) and (A, Y) give A with X and
            // Y, then B with Z.
            export.Normalize();
            if (extension == ".xlsx")
                await Task.Run(delegate { Spreadsheet.Write(path, export); }
                );
            else
                LibraryTransfer.Write(path, export, extension == ".csv");
            status.Text = "已导出：" + path;
        }
        catch (Exception ex)
        {
            status.Text = "导出失败：" + ex.Message;
        }
        finally
        {
            ioBusy = false;
        }
    }

    /// <summary>
    /// The store adds the chosen images from a snapshot of stickerLibrary on a pool thread, putting
    /// new stickers into the given category, 未分类 unless one is named. The field is replaced only after Add returns, then the
    /// view switches to stickers.
    /// </summary>
    private async void AddStickers(string category = "未分类")
    {
        if (!ReadyForIO())
            return;
        string[] paths;
        using (var dialog = new OpenFileDialog { Title = "添加本地表情包", Filter = "图片表情包|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp", Multiselect = true })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            paths = dialog.FileNames;
        }
        ioBusy = true;
        status.Text = "正在添加表情包…";
        try
        {
            var original = stickerLibrary;
            var added = await Task.Run(
                delegate
                {
                    return stickerStore.Add(original, paths, null, category);
                }
            );
            stickerLibrary = added.Data;
            SetMode("表情包");
            Render();
            status.Text = "已添加表情包";
        }
        catch (Exception ex)
        {
            status.Text = "添加失败：" + ex.Message;
        }
        finally
        {
            ioBusy = false;
        }
    }

    /// <summary>
    /// Modal dialog to rename, recategorize or remove one sticker. Both actions work on a clone and
    /// replace stickerLibrary only after the store save returns.
    /// </summary>
    private void ManageSticker(Sticker sticker)
    {
        if (!ReadyForIO())
            return;
        EventHandler remove = null;
        using (var dialog = new Sheet { Text = "管理表情包", ClientSize = new Size(370, 236), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Color.White })
        {
            dialog.Controls.Add(new Label { Text = "表情包名称", Left = 22, Top = 14, Width = 300 });
            var name = new TextBox { Left = 22, Top = 45, Width = 326, Text = sticker.Name, MaxLength = 80 };
            dialog.Controls.Add(name);
            dialog.Controls.Add(new Label { Text = "所属分类", Left = 22, Top = 85, Width = 300 });
            var category = new ComboBox { Left = 22, Top = 112, Width = 326, DropDownStyle = ComboBoxStyle.DropDownList };
            category.Items.AddRange(stickerLibrary.Categories.Cast<object>().ToArray());
            category.SelectedItem = sticker.Category;
            // If the sticker's category is no longer listed, the first category is preselected.
            if (category.SelectedIndex < 0)
                category.SelectedIndex = 0;
            dialog.Controls.Add(category);
            var removeButton = Button("从列表移除", 115);
            removeButton.Location = new Point(22, 181);
            dialog.Controls.Add(removeButton);
            // Removal saves synchronously, and the dialog closes even when the save fails; the
            // error is left in the status label.
            remove = delegate
            {
                if (ioBusy)
                    return;
                try
                {
                    var remaining = stickerLibrary.Clone();
                    remaining.Items.RemoveAll(i => i.Id == sticker.Id);
                    stickerStore.Save(remaining);
                    stickerLibrary = remaining;
                    Render();
                }
                catch (Exception ex)
                {
                    status.Text = "移除失败：" + ex.Message;
                }
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            };
            removeButton.Click += remove;
            var save = Button("保存", 95);
            save.Accent = true;
            save.Location = new Point(253, 181);
            dialog.Controls.Add(save);
            // Save edits the clone by Id, promotes the chosen category and normalizes before
            // writing on a pool thread. The dialog stays open afterwards.
            save.Click += async delegate
            {
                if (ioBusy)
                    return;
                var original = stickerLibrary;
                var updated = original.Clone();
                updated.Items[updated.Items.FindIndex(i => i.Id == sticker.Id)].Name = name.Text;
                updated.Items.First(i => i.Id == sticker.Id).Category = (category.SelectedItem == null ? "未分类" : category.SelectedItem.ToString());
                if (category.SelectedItem != null) updated.PromoteStickerCategory(category.SelectedItem.ToString());
                updated.Normalize();
                ioBusy = true;
                status.Text = "正在保存表情包…";
                try
                {
                    await Task.Run(delegate { stickerStore.Save(updated); });
                    stickerLibrary = updated;
                    SetMode("表情包");
                    Render();
                    status.Text = "已保存";
                }
                catch (Exception ex) { status.Text = "保存失败：" + ex.Message; }
                finally { ioBusy = false; }
            };
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Puts both the bitmap and the PNG bytes under a PNG format into one data object, so targets
    /// can pick either. copy=true asks for the data to stay on the clipboard after this process
    /// exits.
    /// </summary>
    private static void CopyImage(Bitmap bitmap, byte[] png)
    {
        using (var pngStream = new MemoryStream(png))
        {
            var data = new DataObject();
            data.SetImage(bitmap);
            data.SetData("PNG", false, pngStream);
            Clipboard.SetDataObject(data, true);
        }
    }

    /// <summary>
    /// Copies the decoded image into a new Bitmap so the returned image does not depend on the file
    /// opened by Image.FromFile, then encodes it to PNG bytes. On failure the partly built result
    /// is disposed and the exception is rethrown.
    /// </summary>
    private static PreparedImage PrepareImage(string path)
    {
        PreparedImage result = null;
        try
        {
            using (var source = Image.FromFile(path))
            {
                result = new PreparedImage { Bitmap = new Bitmap(source) };
            }
            using (var stream = new MemoryStream())
            {
                result.Bitmap.Save(stream, ImageFormat.Png);
                result.Png = stream.ToArray();
            }
            return result;
        }
        catch
        {
            if (result != null)
            {
                result.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Calls the store once on a pool thread so that file or decoding errors surface here, before
    /// any window focus changes; those return values are discarded. After the await, the clipboard
    /// is filled on the UI thread inside PasteClipboard. fileMode pastes the original file as a
    /// file drop; otherwise a bitmap. Enter is never sent.
    /// </summary>
    private async void UseSticker(Sticker sticker, bool fileMode)
    {
        if (!CanReplaceClipboard())
        {
            return;
        }

        if (ioBusy) { status.Text = "正在处理文件，请稍等"; return; }
        ioBusy = true;
        status.Text = "正在准备原图…";
        try
        {
            await Task.Run(
                delegate
                {
                    if (fileMode)
                    {
                        var original = stickerLibrary.Items.First(s => s.Id == sticker.Id);
                        stickerStore.FileForClipboard(original);
                    }
                    else
                    {
                        stickerStore.ImageBytes(sticker);
                    }
                }
            );
            PasteClipboard(
                delegate
                {
                    if (fileMode) Clipboard.SetFileDropList(new StringCollection { stickerStore.FileForClipboard(sticker) }); else Clipboard.SetImage(stickerStore.Bitmap(sticker));
                },
                false,
                fileMode ? "文件已回到输入框" : "图片已回到输入框"
            );
        }
        catch (Exception ex) { status.Text = "准备失败：" + ex.Message; }
        finally { ioBusy = false; }
    }

    /// <summary>
    /// Keeps the user's clipboard text before a sticker replaces it. Only a clipboard that can't
    /// be read refuses.
    /// </summary>
    private bool CanReplaceClipboard()
    {
        try
        {
            savedClipboardText = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            return true;
        }
        catch
        {
            status.Text = "剪贴板被占用，请稍后重试";
            return false;
        }
    }

    /// <summary>
    /// Every paste ends here: the kept text goes back once and is forgotten.
    /// </summary>
    private void RestoreTextClipboard()
    {
        var text = savedClipboardText;
        savedClipboardText = null;
        if (text == null)
        {
            return;
        }

        try
        {
            Clipboard.SetText(text);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The open menu over the media grid, if any.
    /// </summary>
    private ContextMenuStrip EmojiMenu
    {
        get { return PopupMenus.Current(mediaGrid); }
    }

    /// <summary>
    /// Fills the clipboard through copy, then brings target to the front and sends keys in timer
    /// stages. copy runs first, so a clipboard failure aborts before any focus change.
    /// </summary>
    private void PasteClipboard(Action copy, bool send, string completed)
    {
        if (busy)
        {
            return;
        }

        // With no usable target, the window picker opens instead and this request is dropped.
        if (target == IntPtr.Zero || !Win.IsWindow(target))
        {
            status.Text = "请先选择聊天窗口";
            PickWindow();
            return;
        }
        // If any of these virtual keys is held (high bit of GetAsyncKeyState), the simulated
        // Ctrl+V would combine with it, so the paste is refused.
        if (new[] { 16, 17, 18, 91, 92 }.Any(k => (Win.GetAsyncKeyState(k) & 0x8000) != 0))
        {
            status.Text = "请松开修饰键后重试";
            return;
        }
        try
        {
            copy();
        }
        catch { status.Text = "剪贴板忙或格式不支持，请稍后重试"; return; }
        busy = true;
        // The handle is captured now, so a target change during the sequence does not redirect the
        // keys.
        var destination = target;
        if (Win.IsIconic(destination))
            Win.ShowWindow(destination, Win.SW_RESTORE);
        Win.SetForegroundWindow(destination);
        // Stage 0 retries SetForegroundWindow every 180 ms until the destination is in front, and
        // gives up after 10 ticks (about 1.8 s). Stage 1 checks focus again and pastes. The last
        // stage presses Enter only when send is true.
        var stage = 0;
        var tries = 0;
        var delay = new Timer { Interval = 180 };
        // finish disposes the timer, calls RestoreTextClipboard and clears busy on every exit
        // path. The optional suffix is appended after a separator.
        Action<string> finish = delegate (string suffix) { delay.Stop(); delay.Dispose(); RestoreTextClipboard(); busy = false; status.Text = (suffix == null || suffix.Length == 0) ? completed : completed + " · " + suffix; };
        delay.Tick += delegate
        {
            if (stage == 0)
            {
                if (Win.GetForegroundWindow() == destination)
                {
                    stage = 1;
                    delay.Interval = 120;
                    return;
                }
                if (++tries >= 10)
                {
                    finish("未插入，目标窗口未能前置");
                    return;
                }
                Win.SetForegroundWindow(destination);
                return;
            }
            if (stage == 1)
            {
                if (Win.GetForegroundWindow() != destination)
                {
                    finish("未插入，目标窗口已变化");
                    return;
                }
                try
                {
                    SendKeys.SendWait("^v");
                }
                catch
                {
                    finish("发送异常，请人工确认");
                    return;
                }
                stage = 2;
                // Without send, focus taken on the first tick finishes at about 180+120+120 = 420
                // ms. With send, the Enter tick comes at 180+120+160 = 460 ms.
                delay.Interval = send ? 160 : 120;
                return;
            }
            if (send)
            {
                if (Win.GetForegroundWindow() != destination)
                {
                    finish("未发送，目标窗口已变化");
                    return;
                }
                try
                {
                    SendKeys.SendWait("{ENTER}");
                }
                catch
                {
                    finish("发送异常，请人工确认");
                    return;
                }
            }
            finish(null);
        }
        ;
        delay.Start();
    }

    /// <summary>
    /// Runs the component self-tests, then drives the real controls through every mode. It checks
    /// visibility and a minimum grid height, then adds a generated 40×40 sticker and waits up to 2
    /// s for a background thumbnail to be cached.
    /// </summary>
    private void TestFeatures(string dir)
    {
        LibraryTransfer.Test(dir);
        Spreadsheet.Test(dir);
        TestGroupsAndBadges(dir);
        TestStickerCategoryFeatures(dir);
        TestPinning();
        StickerStore.Test(dir);
        TestClipboard(dir);

        SetMode("表情");
        search.Text = "感谢";
        Render();

        if (mediaGrid.Count == 0 || autoSend.Visible || mediaGrid.Height < 300)
        {
            throw new Exception("Emoji panel search/layout");
        }

        SetMode("表情包");

        if (mode != "表情包" || mediaGrid.Count != stickerLibrary.Items.Count || mediaGrid.Height < 300)
        {
            throw new Exception("Sticker mode/layout");
        }

        SetMode("话术");

        if (!list.Visible)
        {
            throw new Exception("Text mode restore");
        }

        Console.WriteLine("PASS emoji search, sticker panel, mode switching and content layout");

        var thumbnailPath = Path.Combine(dir, "thumbnail-ui.png");

        using (var sample = new Bitmap(40, 40))
        {
            using (var graphics = Graphics.FromImage(sample))
            {
                graphics.Clear(Color.DodgerBlue);
            }

            sample.Save(thumbnailPath, ImageFormat.Png);
        }

        stickerLibrary = stickerStore.Add(stickerLibrary, new[] { thumbnailPath }, null, "未分类").Data;
        SetMode("表情包");

        // Drawing the grid into a bitmap forces a paint, which is what requests the thumbnails.
        using (var snapshot = new Bitmap(mediaGrid.Width, mediaGrid.Height))
        {
            mediaGrid.DrawToBitmap(snapshot, new Rectangle(Point.Empty, mediaGrid.Size));
        }

        var clock = Stopwatch.StartNew();

        // Pumps messages while waiting so the thumbnail load can complete on the UI thread.
        while (mediaGrid.CachedThumbnails == 0 && clock.ElapsedMilliseconds < 2000)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }

        if (mediaGrid.CachedThumbnails == 0)
        {
            throw new Exception("Async thumbnail loading");
        }

        SetMode("话术");
        Console.WriteLine("PASS background thumbnail loading");
    }

    /// <summary>
    /// Checks Unicode text, bitmap plus PNG, and file-drop clipboard formats. The clipboard
    /// contents found on entry are put back in finally, or the clipboard is cleared if it was
    /// empty.
    /// </summary>
    private static void TestClipboard(string dir)
    {
        // Each format is copied out now: the object GetDataObject gives reads the clipboard as it
        // is when asked, which is after the test has overwritten it.
        var live = Clipboard.GetDataObject();
        var previous = live == null ? null : new DataObject();
        if (previous != null)
        {
            foreach (var format in live.GetFormats(false)) previous.SetData(format, live.GetData(format));
        }

        try
        {
            var emojiText = "🙏 谢谢 😊";

            Clipboard.SetText(emojiText);

            if (Clipboard.GetText() != emojiText)
            {
                throw new Exception("Unicode emoji clipboard");
            }

            using (var sample = new Bitmap(20, 20))
            {
                using (var graphics = Graphics.FromImage(sample))
                {
                    graphics.Clear(Color.CornflowerBlue);
                }

                using (var stream = new MemoryStream())
                {
                    sample.Save(stream, ImageFormat.Png);
                    CopyImage(sample, stream.ToArray());
                }
            }

            using (var pasted = Clipboard.GetImage())
            {
                if (pasted == null || pasted.Width != 20)
                {
                    throw new Exception("Persistent image clipboard");
                }
            }

            var png = Clipboard.GetData("PNG") as MemoryStream;

            // A PNG stream must be longer than 8 bytes and begin with the first byte of the PNG
            // signature.
            if (png == null || png.Length < 8 || png.ToArray()[0] != 137)
            {
                throw new Exception("PNG clipboard");
            }

            png.Dispose();

            var files = new DataObject();
            files.SetFileDropList(new StringCollection { Path.Combine(dir, "sample.gif") });
            Clipboard.SetDataObject(files, true);

            if (!Clipboard.ContainsFileDropList() || Clipboard.GetFileDropList().Count != 1)
            {
                throw new Exception("File clipboard");
            }
        }
        finally
        {
            if (previous == null)
            {
                Clipboard.Clear();
            }
            else
            {
                Clipboard.SetDataObject(previous, true);
            }
        }

        Console.WriteLine("PASS Unicode emoji, persistent bitmap/PNG and original-file clipboard formats (previous clipboard restored)");
    }

    /// <summary>
    /// Height of row 5: the current mode's button strip DesiredHeight clamped to 34–116, plus the
    /// filter panel's vertical margin (5 if filter is not created yet). A desired height of 150
    /// gives 116 plus the margin; 20 gives 34 plus the margin.
    /// </summary>
    private int SecondaryHeight
    {
        get
        {
            var desired = mode == "表情包"
                ? stickerButtons.DesiredHeight
                : mode == "表情" ? emojiButtons.DesiredHeight : subButtons.DesiredHeight;

            return Math.Min(116, Math.Max(34, desired)) + (filter == null ? 5 : filter.Margin.Vertical);
        }
    }

    private void UpdateSecondaryHeight()
    {
        if (root == null || manualResizing)
        {
            return;
        }

        var height = SecondaryHeight;

        // Writes only on change, so an unchanged height does not trigger another layout pass.
        if (root.RowStyles[5].Height != height)
        {
            root.RowStyles[5].Height = height;
        }
    }

    /// <summary>
    /// Defers the height update with BeginInvoke and coalesces repeats. The flag is cleared inside
    /// the posted call, so a request made during that update can queue again.
    /// </summary>
    private void RequestSecondaryHeight()
    {
        if (manualResizing || secondaryHeightPosted || !IsHandleCreated || IsDisposed)
        {
            return;
        }

        secondaryHeightPosted = true;

        BeginInvoke(new MethodInvoker(delegate
        {
            secondaryHeightPosted = false;

            if (!IsDisposed)
            {
                UpdateSecondaryHeight();
            }
        }));
    }

    /// <summary>
    /// Switches the filters to the group's category before opening the editor for a new phrase.
    /// </summary>
    private void AddInGroup(ProblemGroup problem)
    {
        group = problem.Major;
        sub = problem.Sub;
        RefreshFilters();
        Edit(null);
    }

    /// <summary>
    /// A cancelled or unchanged name does nothing. Only phrases with this issue name and a
    /// selection in the same major and subcategory are renamed, so the same issue name under other
    /// categories is kept.
    /// </summary>
    private void RenameProblemGroup(ProblemGroup problem)
    {
        var name = AskName("重命名问题分组", problem.Issue);

        if (name == null || name == problem.Issue)
        {
            return;
        }

        Commit(delegate (Library next)
        {
            foreach (var phrase in next.Phrases)
            {
                if (phrase.IssueGroup == problem.Issue && phrase.Group == problem.Major && phrase.Category == problem.Sub)
                {
                    phrase.IssueGroup = name;
                }
            }
        });
    }

    /// <summary>
    /// Uses the same match as renaming but clears IssueGroup; the phrases themselves stay.
    /// </summary>
    private void UngroupProblem(ProblemGroup problem)
    {
        if (MessageBox.Show(this, "取消「" + problem.Issue + "」分组？话术内容会保留。", "取消问题分组", MessageBoxButtons.YesNo) != DialogResult.Yes)
        {
            return;
        }

        Commit(delegate (Library next)
        {
            foreach (var phrase in next.Phrases)
            {
                if (phrase.IssueGroup == problem.Issue && phrase.Group == problem.Major && phrase.Category == problem.Sub)
                {
                    phrase.IssueGroup = "";
                }
            }
        });
    }

    /// <summary>
    /// Badge round-trip self-test. Normalize must uppercase the colour, parse BadgeFill and index
    /// the badge text for search. The badge survives xml, csv and xlsx transfer, with the issue
    /// group checked only for xml. A phrase without a badge must load back with empty text. Finally
    /// the 自营问题 group must give four subcategory buttons that select directly.
    /// </summary>
    private void TestGroupsAndBadges(string directory)
    {
        var sample = Library.Fresh();
        var badged = sample.Phrases[0];

        badged.IssueGroup = "会员套餐";
        badged.BadgeText = "会员";
        badged.BadgeColor = "#ff7a21";
        sample.Normalize();

        if (badged.BadgeColor != "#FF7A21" || badged.BadgeFill != ColorTranslator.FromHtml("#FF7A21") || !badged.SearchKey.Contains("会员"))
        {
            throw new Exception("Badge index/color");
        }

        foreach (var format in new[] { "xml", "csv", "xlsx" })
        {
            var path = Path.Combine(directory, "badges." + format);

            LibraryTransfer.Write(path, sample, format == "csv");

            var read = LibraryTransfer.Read(path).Data.Phrases.First(p => p.BadgeText == badged.BadgeText);

            if (read.BadgeText != "会员" || format == "xml" && read.IssueGroup != "会员套餐" || read.BadgeColor != "#FF7A21")
            {
                throw new Exception("Badge/group transfer " + format);
            }
        }

        var badgeStore = new Store(Path.Combine(directory, "badges-store"));

        badgeStore.Save(sample.Clone());

        bool unused;
        var loaded = badgeStore.Load(out unused);

        if (loaded.Phrases[0].BadgeText != "会员" || loaded.Phrases[1].BadgeText != "")
        {
            throw new Exception("Optional badge persistence");
        }

        var originalLibrary = library;

        // The live library and filters are restored in finally even when an assertion throws.
        try
        {
            library = sample;
            group = "自营问题";
            sub = "";
            RefreshFilters();

            if (subButtons.Count != 4)
            {
                throw new Exception("Direct subcategory buttons");
            }

            // Choosing button 2 must set sub to 订单物流, which depends on the order of subcategories
            // in Library.Fresh.
            subButtons.Choose(2);

            if (sub != "订单物流")
            {
                throw new Exception("Secondary direct selection");
            }

            subButtons.Choose(0);
            list.TestGrouping();
        }
        finally
        {
            library = originalLibrary;
            group = "";
            sub = "";
            RefreshFilters();
        }

        Console.WriteLine("PASS optional badges, color/search, multiple replies per category with legacy metadata compatibility, XML/CSV/XLSX transfer, persistence, direct category buttons and expand/collapse");
    }
}
