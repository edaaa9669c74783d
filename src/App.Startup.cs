/*
 * Runs the agent helper's startup, licence gate, saved interface options, foreground-driven
 * visibility, tray control, collapse styles, nearest-window snapping, and the platform-emoji and
 * sticker-category features, plus two self-test routines. Main shows the activation dialog first
 * and builds the form only if it returns OK, then hands it the same authorization session.
 * Preferences are loaded in InitializeSmartFollow, changed by menu handlers and written back by
 * SavePreferences. A foreground WinEvent hook records the last external candidate window and
 * starts a timer whose tick calls ApplyForegroundVisibility, which defers to FollowTarget while
 * following. Sticker-category edits always change a clone and swap it in only after a successful
 * save.
 */
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

public partial class App : Form
{
    /// <summary>
    /// Drives the form directly as a regression harness, and every check throws so the automated
    /// Main path prints the error and returns 1. The real library is swapped for a synthetic one
    /// and restored before the docking checks begin.
    /// </summary>
    public void RunTests()
    {
        // A search text that no phrase contains must leave the list empty.
        search.Text = "__no_match_1749__"; Render(); if (list.Count != 0) throw new Exception("Search empty");
        search.Text = ""; group = "分销问题"; sub = "佣金结算"; RefreshFilters();
        if (Filter().Any(p => p.Group != "分销问题" || p.Category != "佣金结算")) throw new Exception("Hierarchy filter");
        // The real library is kept so it can be restored later; the generated library starts from
        // Fresh and is then cleared, so only synthetic phrases remain.
        Library original = library, generated = Library.Fresh(); generated.Phrases.Clear();
        // Index is called on every phrase before it joins the library, so the timing below
        // measures filtering over indexed phrases.
        for (int n=0;n<20000;n++){ Phrase p=new Phrase{Group="自营问题",Category="商品咨询",Title="话术 "+n,Content="测试正文 "+n}; p.Index(); generated.Phrases.Add(p); }
        library = generated; group=""; sub=""; search.Text=""; RefreshFilters();
        // The elapsed time is only printed, never asserted.
        Stopwatch watch = Stopwatch.StartNew(); for (int n=0;n<30;n++){ search.Text=n.ToString(); Render(); } watch.Stop();
        Console.WriteLine("20,000 phrases: 30 filter updates = " + watch.ElapsedMilliseconds + " ms");
        search.Text=""; Render(); Show();
        // DrawToBitmap forces a real paint, so PaintedRows shows how many rows were actually
        // drawn.
        using (Bitmap bitmap = new Bitmap(list.Width,list.Height)) list.DrawToBitmap(bitmap,new Rectangle(Point.Empty,list.Size));
        // With 30-pixel rows, a 600-pixel list may paint at most 21 rows even though 20,000
        // phrases match.
        if (list.PaintedRows > (list.Height/PhraseList.RowHeight)+1) throw new Exception("Visible rows only");
        Console.WriteLine("Painted rows = " + list.PaintedRows + " of " + list.Count);
        // The benchmark writes to its own subfolder, so the user's phrase store is not
        // overwritten.
        watch.Restart(); new Store(Path.Combine(store.DirectoryPath,"benchmark")).Save(generated); watch.Stop();
        Console.WriteLine("20,000 phrases: atomic save = " + watch.ElapsedMilliseconds + " ms"); library = original; group=""; sub=""; RefreshFilters();
        using (Form host = new Form { Text="本地跟随测试", StartPosition=FormStartPosition.Manual, Bounds=new Rectangle(110,120,500,400) })
        {
            // DoEvents lets the host window settle at its real bounds before binding, and
            // FollowTarget is called directly instead of waiting for an event.
            host.Show(); Application.DoEvents(); Bind(host.Handle); StartFollow(); FollowTarget();
            Rectangle expected = Position(Win.Bounds(host.Handle), Screen.FromHandle(host.Handle).WorkingArea, Size, false);
            if (Bounds != expected) throw new Exception("Follow position actual=" + Bounds + " expected=" + expected + " target=" + Win.Bounds(host.Handle) + " converted=" + Win.Bounds(host.Handle));
            // The form's left edge must equal the host's right edge exactly, leaving no visible
            // gap.
            if (Win.Bounds(Handle).Left != Win.Bounds(host.Handle).Right) throw new Exception("Visible dock gap");
            // A hundred follow passes on an unmoved target must not change the Repositions
            // counter.
            int before = Repositions; for (int n=0;n<100;n++) FollowTarget();
            if (Repositions != before) throw new Exception("Idle repositions");
            host.Location = new Point(170,170); expected = Position(Win.Bounds(host.Handle), Screen.FromHandle(host.Handle).WorkingArea, Size, false);
            // The host is moved and only messages are pumped, for up to one second, so the form
            // must catch up through events alone.
            Stopwatch eventWatch = Stopwatch.StartNew(); while (Bounds != expected && eventWatch.ElapsedMilliseconds < 1000) { Application.DoEvents(); Thread.Sleep(10); }
            if (Bounds != expected) throw new Exception("Event driven follow");
            // A minimized target must hide the form and set hiddenForTarget, and restoring the
            // target must reverse both.
            Win.ShowWindow(host.Handle,Win.SW_MINIMIZE); FollowTarget();
            if (Visible || !hiddenForTarget) throw new Exception("Minimize");
            Win.ShowWindow(host.Handle,Win.SW_RESTORE); FollowTarget();
            if (!Visible || hiddenForTarget) throw new Exception("Restore");
            Rectangle expandedBounds = Bounds; Collapse();
            // 144×46 is the CollapsedSize of the fallback capsule style, so this check assumes
            // that style is active.
            if (Size != new Size(144,46) || FormBorderStyle != FormBorderStyle.None) throw new Exception("Capsule appearance");
            Expand(); if (collapsed || Size != expandedBounds.Size) throw new Exception("Capsule restore");
            // Once the host is closed, a follow pass must notice the dead handle and clear both
            // following and target.
            host.Close(); FollowTarget();
            if (following || target != IntPtr.Zero) throw new Exception("Closed target");
        }
        TestFeatures(store.DirectoryPath);
        Close(); Console.WriteLine("PASS hierarchy, virtual paint, zero visible gap, event follow, idle, minimize/restore, capsule size/restore, target close");
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // Automated mode is chosen only when the first argument is --test or --regression.
        bool automated = args.Length > 0 && (args[0] == "--test" || args[0] == "--regression");
        // This must run before any control is created; in automated mode exceptions propagate
        // instead of showing error dialogs.
        Application.SetUnhandledExceptionMode(automated ? UnhandledExceptionMode.ThrowException : UnhandledExceptionMode.CatchException);
        if (!automated) Application.ThreadException += (sender,e) => RuntimeErrors.Show(e.Exception,"界面事件");
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // One per-user data folder is shared by the authorization session, the activation
            // window and the main form.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhraseBao");
            AuthorizationSession authorization = new AuthorizationSession(folder);
            using (ActivationWindow activation = new ActivationWindow(authorization, folder, true, "正在读取授权…"))
            {
                // Any dialog result other than OK exits with 0 without creating the main form.
                if (activation.ShowDialog() != DialogResult.OK) return 0;
            }
            using (App app = new App(folder, false))
            {
                // The session that passed activation is handed over, so the form works with the
                // same licence state.
                app.AttachAuthorization(authorization);
                Application.Run(app);
            }

            return 0;
        }
        catch (Exception error)
        {
            // Return code 1 marks a failed start or exit for scripts.
            if (automated) Console.WriteLine(error.ToString()); else RuntimeErrors.Show(error,"启动或退出");
            return 1;
        }
    }

    void InitializePlatformEmoji()
    {
        // The emoji button strip starts hidden inside the filter panel, which also hosts the
        // sticker strip.
        emojiButtons.Dock = DockStyle.Fill; emojiButtons.Visible = false; filter.Controls.Add(emojiButtons);
        emojiButtons.SetItems(new[]{"通用表情", "微信表情", "抖音表情", "小红书表情"}, emojiCategory);
        emojiButtons.Selected += value=>{ emojiCategory=value; emojiButtons.SetSelected(value); Render(); };
        // Height requests go through RequestSecondaryHeight, like those from the sticker strip.
        emojiButtons.HeightNeeded += RequestSecondaryHeight;
    }
    /// <summary>
    /// Makes sure a sticker category named after the current emoji category exists, then switches
    /// to sticker mode and starts adding images there.
    /// </summary>
    void ImportPlatformImages()
    {
        if (!ReadyForIO()) return;
        // The category is added to a clone and saved first; if saving fails the method stops, so
        // stickerCategory never names an unsaved category.
        if (!stickerLibrary.Categories.Contains(emojiCategory)) { StickerLibrary next=stickerLibrary.Clone(); next.AddCategory(emojiCategory); if (!SaveStickerLibrary(next)) return; }
        stickerCategory = emojiCategory; RefreshStickerCategories(); SetMode("表情包"); AddStickers(emojiCategory);
    }

    string PreferencesFile { get { return Path.Combine(store.DirectoryPath,"ui-options.xml"); } }
    /// <summary>
    /// Skipped while previewing. The options are serialized to a .tmp file and then swapped in, so
    /// a failed write leaves the previous file intact.
    /// </summary>
    void SavePreferences()
    {
        if (previewing) return;
        try
        { Directory.CreateDirectory(store.DirectoryPath); string temporary=PreferencesFile+".tmp"; using(FileStream stream=File.Create(temporary)) new XmlSerializer(typeof(UserPreferences)).Serialize(stream,preferences);
          // File.Replace needs an existing destination, hence the Move for the first save. Errors
          // are only logged, and the in-memory options stay as set.
          if (File.Exists(PreferencesFile)) File.Replace(temporary,PreferencesFile,null); else File.Move(temporary,PreferencesFile); }
        catch (Exception error) { RuntimeErrors.Log(error,"保存界面偏好"); }
    }

    void InitializeSmartFollow()
    {
        // A missing file keeps the existing preferences object, while any read or deserialize
        // error resets to defaults.
        try { if (File.Exists(PreferencesFile)) using(FileStream stream=File.OpenRead(PreferencesFile)) preferences=(UserPreferences)new XmlSerializer(typeof(UserPreferences)).Deserialize(stream); } catch { preferences=new UserPreferences(); }
        // An unknown stored style falls back to the first entry in CollapseStyles.
        if (!CollapseStyles.Contains(preferences.CollapseStyle)) preferences.CollapseStyle=CollapseStyles[0]; collapseWidget.Style=preferences.CollapseStyle;
        foregroundOnlyItem=new ToolStripMenuItem("仅在目标窗口前台时显示"){Checked=preferences.ForegroundOnly,CheckOnClick=true};
        // Toggling the option saves it at once and re-evaluates visibility.
        foregroundOnlyItem.CheckedChanged += (s,e)=>{ preferences.ForegroundOnly=foregroundOnlyItem.Checked; SavePreferences(); ApplyForegroundVisibility(); };
        ToolStripMenuItem following=new ToolStripMenuItem("跟随显示"); following.DropDownItems.Add(foregroundOnlyItem);
        following.DropDownItems.Add("当前绑定窗口详情",null,(s,e)=>{ if(Win.IsWindow(target)) MessageBox.Show(this,DescribeWindow(target),"当前绑定窗口"); else status.Text="尚未绑定目标"; });
        // Inserting at indexes 0 to 2 places these three items ahead of the menu's existing
        // entries.
        menu.Items.Insert(0,following);
        ToolStripMenuItem styles=new ToolStripMenuItem("收起样式");
        foreach (string name in CollapseStyles) { ToolStripMenuItem item=new ToolStripMenuItem(name){Checked=name==preferences.CollapseStyle}; item.Click += (s,e)=>SetCollapseStyle(name); styles.DropDownItems.Add(item); }
        menu.Items.Insert(1,styles);
        menu.Items.Insert(2,new ToolStripMenuItem("吸附最近窗口",null,(s,e)=>SnapNearest()));
        // The delegate is kept in a field so it stays reachable while native code holds it. It
        // ignores this process's own windows, records lastExternal for candidate windows only, and
        // starts the timer, so a burst of switches ends in one visibility pass.
        foregroundCallback=delegate(IntPtr hook,uint ev,IntPtr window,int obj,int child,uint thread,uint time)
        { if(closing || IsDisposed) return; try{ uint process; Win.GetWindowThreadProcessId(window,out process); if((int)process!=Process.GetCurrentProcess().Id && Candidate(window)) lastExternal=window; if(!foregroundTimer.Enabled) foregroundTimer.Start(); } catch(Exception error){ RuntimeErrors.Log(error,"前台窗口事件"); } };
        foregroundTimer.Tick += (s,e)=>{ foregroundTimer.Stop(); ApplyForegroundVisibility(); };
        // With flags 0 the hook is out of context, so callbacks arrive through this thread's
        // message loop. The range covers only the foreground-change event.
        foregroundHook=Win.SetWinEventHook(Win.EVENT_SYSTEM_FOREGROUND,Win.EVENT_SYSTEM_FOREGROUND,IntPtr.Zero,foregroundCallback,0,0,0);
        trayMenu=new ContextMenuStrip{Renderer=new CleanMenuRenderer(),Font=Ui.Body};
        trayMenu.Items.Add("显示话术宝（暂停跟随）",null,(s,e)=>PopupMenus.Post(this,RestoreFromTray));
        trayMenu.Items.Add("更换目标窗口…",null,(s,e)=>PopupMenus.Post(this,()=>{RestoreFromTray();PickWindow();}));
        trayMenu.Items.Add("退出",null,(s,e)=>PopupMenus.Post(this,Close));
        tray=new NotifyIcon{Icon=Icon,Text="话术宝",Visible=true,ContextMenuStrip=trayMenu};
        tray.DoubleClick += (s,e)=>RestoreFromTray();
        // closing is set only when no handler cancelled the close, and it turns the hook
        // callback and visibility updates into no-ops during shutdown.
        FormClosing += (s,e)=>{ if(!e.Cancel) closing=true; };
        // The tray icon is hidden before disposal so it does not linger in the notification area.
        FormClosed += (s,e)=>{ if(foregroundHook!=IntPtr.Zero) Win.UnhookWinEvent(foregroundHook); foregroundTimer.Dispose(); tray.Visible=false; tray.ContextMenuStrip=null; tray.Dispose(); trayMenu.Dispose(); };
    }
    /// <summary>
    /// Following is stopped first, so the next foreground pass cannot hide the window again.
    /// </summary>
    void RestoreFromTray() { StopFollow("已暂停跟随，可重新选择目标"); if (hiddenForTarget) hiddenForTarget=false; Show(); Activate(); }
    bool ForegroundAllows()
    {
        // Any visible owned form other than a ResizeGuide, such as an open dialog, keeps the
        // window shown.
        if(OwnedForms.Any(f=>f.Visible && !(f is ResizeGuide))) return true;
        // ForegroundReader can be replaced; the smart tests inject a fake foreground window
        // through it.
        IntPtr foreground=ForegroundReader(); uint process; Win.GetWindowThreadProcessId(foreground,out process);
        // Per the test truth table, with following and foreground-only on, the window hides only
        // when the foreground is neither in the target's family nor in this process.
        return ForegroundPolicy.ShouldShow(following,preferences.ForegroundOnly,ForegroundPolicy.TargetFamily(foreground,target),(int)process==Process.GetCurrentProcess().Id);
    }
    void ApplyForegroundVisibility()
    {
        // Does nothing during closing, before the handle exists or after disposal.
        if(closing || !IsHandleCreated || IsDisposed) return;
        // When not following, only a hide caused by the target is undone.
        if(following) FollowTarget(); else if(hiddenForTarget) { hiddenForTarget=false; Show(); }
    }
    /// <summary>
    /// Keeps the last four hex digits of the handle, so 0x1A2B3C becomes "#2B3C · " followed by the
    /// window title.
    /// </summary>
    string ShortTarget(IntPtr h) { string handle=h.ToInt64().ToString("X"); if(handle.Length>4) handle=handle.Substring(handle.Length-4); return "#"+handle+" · "+Win.Title(h); }
    string DescribeWindow(IntPtr h)
    {
        uint process; Win.GetWindowThreadProcessId(h,out process); string name="";
        // The owning process may already have exited or be inaccessible; the name then stays
        // empty.
        try { using(Process owner=Process.GetProcessById((int)process)) name=owner.ProcessName; } catch {}
        Rectangle b=Win.Bounds(h); return Win.Title(h)+"\n程序："+name+" · PID "+process+"\n窗口编号：0x"+h.ToInt64().ToString("X")+"\n位置："+b.Left+", "+b.Top+" · "+b.Width+" × "+b.Height;
    }
    void SnapNearest()
    {
        IntPtr best=IntPtr.Zero; double bestScore=double.MaxValue;
        // Score is the horizontal gap between the facing edges (0 if they overlap) combined with
        // the distance from this form's vertical centre to the window's vertical span. Example:
        // form Left 800, window Right 760, centre 300 inside 100..700 gives gap 40, edge 0, score
        // 40.
        Win.EnumWindows(delegate(IntPtr w,IntPtr l){ if(!Candidate(w)) return true; Rectangle b=Win.Bounds(w); int gap; if(Right<b.Left) gap=b.Left-Right; else if(Left>b.Right) gap=Left-b.Right; else gap=0; int center=(Top+Bottom)/2,edge=center<b.Top?b.Top-center:center>b.Bottom?center-b.Bottom:0; double score=Math.Sqrt(gap*gap+edge*edge); if(score<bestScore){bestScore=score;best=w;} return true; },IntPtr.Zero);
        // No candidate, or a best distance above 240 pixels, refuses to snap.
        if(best==IntPtr.Zero || bestScore>240) { status.Text="先把话术宝拖到目标窗口旁边，再点吸附"; return; }
        // left becomes true when this form's right edge is nearer the window's left edge than its
        // left edge is to the window's right. Tray text is cut to 63 characters, the NotifyIcon
        // limit.
        Rectangle bestBounds=Win.Bounds(best); left=Math.Abs(Right-bestBounds.Left)<Math.Abs(Left-bestBounds.Right); Bind(best); StartFollow(); status.Text="已吸附并固定："+ShortTarget(best); if(tray!=null) tray.Text=("话术宝 · "+ShortTarget(best)).Substring(0,Math.Min(63,("话术宝 · "+ShortTarget(best)).Length));
    }
    /// <summary>
    /// Three named styles have fixed sizes; every other value, including the default capsule, gets
    /// 144×46.
    /// </summary>
    Size CollapsedSize { get { return preferences.CollapseStyle=="竖向侧签" ? new Size(42,132) : preferences.CollapseStyle=="迷你圆点" ? new Size(46,46) : preferences.CollapseStyle=="紧凑方块" ? new Size(66,58) : new Size(144,46); } }
    /// <summary>
    /// Half the smaller side makes a pill or circle, so 144×46 gives 23; the compact block style
    /// uses a fixed 12.
    /// </summary>
    int CollapsedRadius { get { return preferences.CollapseStyle=="紧凑方块" ? 12 : Math.Min(Width,Height)/2; } }
    void SetCollapseStyle(string style)
    {
        if(!CollapseStyles.Contains(style)) return; preferences.CollapseStyle=style; collapseWidget.Style=style; collapseWidget.Invalidate();
        // MinimumSize is cleared first so it cannot block shrinking, then pinned to the new size
        // before re-docking to the target.
        if(collapsed) { MinimumSize=Size.Empty; Size=CollapsedSize; MinimumSize=CollapsedSize; UpdateFrame(); FollowTarget(); }
        SavePreferences();
    }
    /// <summary>
    /// Polls every 10 ms while pumping messages, then returns the final check, so a condition met
    /// on the last tick still counts.
    /// </summary>
    static bool PumpUntil(Func<bool> condition,int milliseconds) { Stopwatch watch=Stopwatch.StartNew(); while(!condition() && watch.ElapsedMilliseconds<milliseconds) { Application.DoEvents(); Thread.Sleep(10); } return condition(); }
    /// <summary>
    /// Uses an external mock process that writes two window handles to a file, injects the
    /// foreground window, and restores the real reader in the finally block.
    /// </summary>
    internal void RunSmartTests(string mockExe,string directory)
    {
        Show(); Application.DoEvents();
        if(search.Top!=Math.Max(0,(search.Parent.ClientSize.Height-search.PreferredHeight)/2)) throw new Exception("Search vertical alignment");
        foreach(string style in CollapseStyles) { SetCollapseStyle(style); Size expanded=Size; Collapse(); if(Size!=CollapsedSize) throw new Exception("Collapse style size "+style); Expand(); if(Size!=expanded) throw new Exception("Expand should restore size"); }
        SetCollapseStyle("横向胶囊");
        // Each category needs at least 16 items, and every non-general category must insert
        // bracketed codes.
        foreach(string category in new[]{"通用表情","微信表情","抖音表情","小红书表情"}) { var items=PlatformEmoji.Get(category); if(items.Count<16) throw new Exception("Platform emoji list"); if(category!="通用表情" && items.Any(i=>string.IsNullOrEmpty(i.InsertText)||!i.InsertText.StartsWith("["))) throw new Exception("Native code insertion data"); }
        if(ForegroundPolicy.ShouldShow(true,true,false,false) || !ForegroundPolicy.ShouldShow(true,true,true,false) || !ForegroundPolicy.ShouldShow(true,true,false,true)) throw new Exception("Foreground switch truth table");
        string handlesFile=Path.Combine(directory,"mock-handles.txt"); File.Delete(handlesFile);
        // The mock receives the handles file path and this process's ID.
        using(Process mock=Process.Start(new ProcessStartInfo{FileName=mockExe,Arguments="\""+handlesFile+"\" "+Process.GetCurrentProcess().Id,UseShellExecute=false}))
        {
            IntPtr main=IntPtr.Zero, second=IntPtr.Zero;
            try {
                if(!PumpUntil(()=>File.Exists(handlesFile) && File.ReadAllLines(handlesFile).Length>=2,2000)) throw new Exception("Mock windows did not start");
                string[] ids=File.ReadAllLines(handlesFile); main=new IntPtr(long.Parse(ids[0])); second=new IntPtr(long.Parse(ids[1]));
                // Both windows belong to one process yet must stay distinct, and the second must
                // not count as part of the first's family.
                uint firstPid,secondPid; Win.GetWindowThreadProcessId(main,out firstPid); Win.GetWindowThreadProcessId(second,out secondPid); if(firstPid!=secondPid || main==second || ForegroundPolicy.TargetFamily(second,main)) throw new Exception("Same-process windows must remain distinct");
                IntPtr foreground=main; ForegroundReader=()=>foreground;
                // Binding happens with the option off; turning it on must then show the window
                // without activating it.
                foregroundOnlyItem.Checked=false; Bind(main); StartFollow(); foregroundOnlyItem.Checked=true; ApplyForegroundVisibility(); if(!Visible || !ShowWithoutActivation) throw new Exception("Foreground target restore/no-activate policy");
                foreground=second; ApplyForegroundVisibility(); if(Visible || target!=main) throw new Exception("Other same-process window should hide without rebinding");
                foreground=main; ApplyForegroundVisibility(); if(!Visible) throw new Exception("Restore after switching back");
                // The form is placed against each window's right edge, so snapping must pick that
                // window.
                foregroundOnlyItem.Checked=false; StopFollow(""); lastExternal=main; Rectangle firstBounds=Win.Bounds(main); Location=new Point(firstBounds.Right,firstBounds.Top); SnapNearest(); if(target!=main) throw new Exception("Nearest first window");
                StopFollow(""); lastExternal=second; Rectangle secondBounds=Win.Bounds(second); Location=new Point(secondBounds.Right,secondBounds.Top); SnapNearest(); if(target!=second) throw new Exception("Nearest second window");
                foregroundOnlyItem.Checked=true; foreground=main; ApplyForegroundVisibility(); if(Visible || target!=second) throw new Exception("Fixed second binding with foreground switching");
                RestoreFromTray(); if(!Visible || following) throw new Exception("Tray recovery");
            } finally { ForegroundReader=Win.GetForegroundWindow; foregroundOnlyItem.Checked=false; StopFollow(""); PostMessage(main,16,IntPtr.Zero,IntPtr.Zero); if(!mock.WaitForExit(2000)) mock.Kill(); }
        }
        // The probe dialog is shown, hidden and shown again; it must have created its handle only
        // once and kept its size and borderless frame.
        using(FlashProbe dialog=new FlashProbe{Text="无闪烁测试",ClientSize=new Size(320,170)})
        {
            dialog.Controls.Add(new TextBox{Left=20,Top=30,Width=260}); dialog.Show(this); Application.DoEvents();
            Size prepared=dialog.Size; dialog.Hide(); dialog.Show(this); Application.DoEvents();
            if(dialog.HandleCreations!=1 || dialog.Size!=prepared || dialog.FormBorderStyle!=FormBorderStyle.None) throw new Exception("Dialog must prepare once without handle recreation");
            dialog.Close();
        }
        // Leaves the vertical tab style saved when the run ends.
        SetCollapseStyle("竖向侧签"); SavePreferences();
        Console.WriteLine("PASS real external window identity/nearest snap; hide/restore with injected foreground state (input desktop restricted); tray recovery, four collapse styles, search centering, platform codes and single dialog handle");
        Close();
    }
    void InitializeStickerCategories()
    {
        // The library is normalized before its categories feed the button strip.
        stickerLibrary.Normalize();
        // The "全部" button maps to an empty stickerCategory, meaning all categories.
        stickerButtons.Dock=DockStyle.Fill; stickerButtons.Visible=false; filter.Controls.Add(stickerButtons); stickerButtons.Selected+=value=>{stickerCategory=value=="全部"?"":value; stickerButtons.SetSelected(value); Render();}; stickerButtons.HeightNeeded += RequestSecondaryHeight; RefreshStickerCategories();
        menu.Items.Add("管理表情包分类…",null,(s,e)=>{SetMode("表情包"); ManageStickerCategories();});
    }
    void RefreshStickerCategories()
    {
        // A category that no longer exists falls back to "全部".
        if(stickerCategory!="" && !stickerLibrary.Categories.Contains(stickerCategory)) stickerCategory="";
        stickerButtons.SetItems(new[]{"全部"}.Concat(stickerLibrary.Categories),stickerCategory==""?"全部":stickerCategory);
        UpdateSecondaryHeight();
    }
    bool SaveStickerLibrary(StickerLibrary next)
    {
        // The new library replaces the current one only after Save succeeds; on failure the old
        // data and view stay unchanged.
        try { next.Normalize(); stickerStore.Save(next); stickerLibrary=next; RefreshStickerCategories(); Render(); return true; }
        catch(Exception error) { MessageBox.Show(this,"保存分类失败，原数据未更改。\n"+error.Message,"表情包分类"); return false; }
    }
    void ManageStickerCategories()
    {
        if(!ReadyForIO()) return;
        // While the sticker index has a read error, category edits are blocked.
        if(assetsError!="") { MessageBox.Show(this,"表情包索引读取失败，暂不修改分类。\n"+assetsError); return; }
        using(Sheet dialog=new Sheet{Text="管理表情包分类",ClientSize=new Size(430,354),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=Color.White})
        {
            // refresh rebuilds the list from the current stickerLibrary, with "全部" first and
            // selected.
            ListBox names=new ListBox{Left=20,Top=20,Width=260,Height=270,IntegralHeight=false}; dialog.Controls.Add(names); Action refresh=()=>{names.Items.Clear(); names.Items.Add("全部"); foreach(string name in stickerLibrary.Categories) names.Items.Add(name); names.SelectedIndex=0;};
            refresh(); ActionButton add=Button("＋ 新分类",112); add.SetBounds(298,20,112,34); dialog.Controls.Add(add);
            // If AddCategory rejects the name, nothing is saved; otherwise the normalized form of
            // the name is selected.
            add.Click+=delegate{ string name=Sheet.Prompt(this,"新分类","分类名称：",""); StickerLibrary next=stickerLibrary.Clone(); if(!next.AddCategory(name)) return; if(SaveStickerLibrary(next)) {refresh(); names.SelectedItem=next.NormalizedName(name);}};
            ActionButton rename=Button("重命名",112); rename.SetBounds(298,68,112,34); dialog.Controls.Add(rename);
            // The image count is taken before renaming, for the confirmation message.
            rename.Click+=delegate{ if(names.SelectedItem==null || Equals(names.SelectedItem,"全部")) return; string name=Sheet.Prompt(this,"重命名分类","分类名称：",names.SelectedItem.ToString()); StickerLibrary next=stickerLibrary.Clone(); int count=next.AssetsIn(names.SelectedItem.ToString()).Count; if(!next.RenameCategory(names.SelectedItem.ToString(),name)) return; if(SaveStickerLibrary(next)) {refresh(); names.SelectedItem=next.NormalizedName(name); MessageBox.Show(this,"已重命名，并同步 "+count+" 张图片。\n透明组合序列将按新名称补齐。","重命名完成");}};
            ActionButton delete=Button("删除分类",112); delete.SetBounds(298,116,112,34); dialog.Controls.Add(delete);
            // After confirmation the category is deleted from a clone, which the message says
            // moves its images to the unclassified category.
            delete.Click+=delegate{ if(names.SelectedItem==null || Equals(names.SelectedItem,"全部")) return; string name=names.SelectedItem.ToString(); DialogResult result=MessageBox.Show(this,"将分类“"+name+"”中的 "+stickerLibrary.AssetsIn(name).Count+" 张图片移入“未分类”？",StickerLibrary.Unclassified,MessageBoxButtons.OKCancel,MessageBoxIcon.Warning); if(result!=DialogResult.OK) return; StickerLibrary next=stickerLibrary.Clone(); next.RemoveCategory(name); if(SaveStickerLibrary(next)) refresh(); };
            // Setting DialogResult closes the modal sheet.
            ActionButton close=Button("完成",112); close.SetBounds(298,256,112,34); close.Accent=true; close.Click+=delegate{dialog.DialogResult=DialogResult.OK;}; dialog.Controls.Add(close);
            dialog.Controls.Add(new Label{Text="删除分类会将图片移入“未分类”，不会删除图片。",Left=20,Top=315,Width=390,Height=24}); dialog.ShowDialog(this);
        }
    }
}
