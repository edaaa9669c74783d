/*
 * The licence gate's jobs (1-4) and the error log and preview picture (22, 23), then the rules
 * they rest on: the start check's verdicts (saved forced-offline record, server refusal), a
 * pending check blocking the activation window, the export's refusals, and the action code.
 * Every check runs against the always-refusing licence-server stand-in; nothing is authorized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Tests that wait for an answer from the licence server start with Gui.LicenceServer(); the
/// export, error-log, preview and action-code tests leave it out.
/// </summary>
public class LicenceJobs
{
    /// <summary>
    /// Job1 matches this against the operating-system window title and Job4 against the dialog
    /// text, so it must equal the activation window's caption exactly.
    /// </summary>
    const string Title = "话术宝 · 授权激活";
    /// <summary>
    /// StartCheckShowsSavedVerdict also expects this text as the verdict when no forced-offline
    /// record is saved, which is its null row.
    /// </summary>
    const string Refusal = "授权服务拒绝：卡密无效或本机未授权。";

    /// <summary>
    /// The data folder is the only constructor argument. Sessions built on the same folder see the
    /// same saved record, which StartCheckShowsSavedVerdict relies on.
    /// </summary>
    static object Session(string dir) { return Activator.CreateInstance(Gui.Type("AuthorizationSession"), dir); }

    /// <summary>
    /// With checkSaved true the window checks the saved licence without any click. With false it
    /// stays idle until a button is pressed. Show plus a 50 ms pump lets the form load before
    /// callers touch its controls.
    /// </summary>
    static Sheet Activation(object session, string dir, bool checkSaved)
    {
        var window = (Sheet)Activator.CreateInstance(Gui.Type("ActivationWindow"), session, dir, checkSaved, "正在读取授权…");
        window.Show();
        Gui.Pump(50);
        return window;
    }

    /// <summary>
    /// Every verdict is read from the label named message, so the tests compare its full text.
    /// </summary>
    static string Message(Sheet window) { return Gui.Get<Label>(window, "message").Text; }

    /// <summary>
    /// First throws when no item has exactly this text, so a renamed menu item fails the test at
    /// this point.
    /// </summary>
    static ToolStripItem Item(ContextMenuStrip menu, string text) { return menu.Items.Cast<ToolStripItem>().First(i => i.Text == text); }

    [Fact]
    public void Job1_StartShowsActivationWindowAndClosingExitsWithZero()
    {
        Gui.LicenceServer();
        // App.exe runs under mono as a separate process from the test assembly's folder, so the
        // real start path is exercised. The quotes keep a path with spaces as one argument.
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "App.exe") + "\"") { UseShellExecute = false };
        // A fresh scratch data folder means no saved licence or phrases from other runs reach the
        // child's start check.
        info.EnvironmentVariables["XDG_DATA_HOME"] = Gui.Scratch();
        using (var process = Process.Start(info))
        {
            try
            {
                Gui.Run(delegate
                {
                    var window = IntPtr.Zero;
                    Assert.True(Gui.Until(delegate
                    {
                        // For up to 30 s, each round scans the visible windows for one owned by
                        // the child process whose title is the activation caption.
                        window = ((List<IntPtr>)Gui.Call(Gui.Type("Win"), "VisibleWindows")).FirstOrDefault(h =>
                        {
                            // The boxed 0u fills the out slot, and the reflected call writes the
                            // owning process id back into args[1].
                            var args = new object[] { h, 0u };
                            Gui.Call(Gui.Type("Win"), "GetWindowThreadProcessId", args);
                            return (uint)args[1] == process.Id && (string)Gui.Call(Gui.Type("Win"), "Title", h) == Title;
                        });
                        return window != IntPtr.Zero;
                    }, 30000), "activation window");
                    // The window refuses to close while its start check runs, so ask again until it goes.
                    Assert.True(Gui.Until(delegate
                    {
                        // HasExited is checked before each post, so no message is sent to a
                        // process that has already gone. Each round then waits 200 ms for the
                        // exit.
                        if (!process.HasExited) Gui.Call(typeof(App), "PostMessage", window, 16, IntPtr.Zero, IntPtr.Zero);
                        return process.WaitForExit(200);
                    }, 20000), "exit");
                });
                // Exit code zero means that closing the gate without a licence counts as a normal
                // exit.
                Assert.Equal(0, process.ExitCode);
            }
            finally
            {
                // If an assertion failed, this kills the child so it cannot outlive the test run.
                if (!process.HasExited) process.Kill();
            }
        }
    }

    [Fact]
    public void Job2_ActivateRecheckAndCopyMachineCode()
    {
        Gui.LicenceServer();
        Gui.Run(delegate
        {
            var dir = Gui.Scratch();
            var session = Session(dir);
            using (var window = Activation(session, dir, false))
            {
                var code = Gui.Get<TextBox>(window, "code");
                // The message is checked with no wait, so a whitespace-only key is refused before
                // any server request.
                code.Text = "   ";
                Gui.Click(window, "激活授权");
                Assert.Equal("请填写卡密。", Message(window));

                code.Text = "ABCD-EFGH-1234";
                Gui.Click(window, "激活授权");
                // The refusal arrives asynchronously, hence the wait. Afterwards the window stays
                // open with no DialogResult, so a refusal never closes the gate.
                Assert.True(Gui.Until(() => Message(window) == Refusal), Message(window));
                Assert.True(window.Visible);
                Assert.Equal(DialogResult.None, window.DialogResult);

                // A re-check needs no key and asks the server again.
                code.Text = "";
                // Clearing the label ensures that the next Refusal match comes from the re-check
                // and not from the earlier answer.
                Gui.Get<Label>(window, "message").Text = "";
                Gui.Click(window, "重新校验");
                Assert.True(Gui.Until(() => Message(window) == Refusal), Message(window));
                // State is compared by name, so the test needs no reference to its type.
                Assert.Equal("Refused", Gui.Get(session, "State").ToString());
                Assert.True(window.Visible);

                Clipboard.Clear();
                Gui.Click(window, "复制机器码");
                Assert.Equal("机器码已复制，可发给管理员核对或解绑。", Message(window));
                // The expected code is four groups of four upper-case hex digits joined by
                // hyphens, for example 0A1B-2C3D-4E5F-6071.
                Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", Clipboard.GetText());
                // The code belongs to the computer, not to the data folder or the session.
                Assert.Equal(Gui.Get<string>(Session(Gui.Scratch()), "Machine"), Clipboard.GetText());
            }
        });
    }

    [Fact]
    public void Job3_ExportSavedPhrasesWithoutLicence()
    {
        Gui.Run(delegate
        {
            var dir = Gui.Scratch();
            var library = Library.Fresh();
            // A phrase with unique content lets the read-back find it, and its group, after the
            // export.
            library.Phrases.Add(new Phrase { Group = library.Groups[0].Name, Category = library.Groups[0].Children[0], Content = "导出专用话术 42" });
            new Store(dir).Save(library);
            var file = Path.Combine(Gui.Scratch(), "备份.xlsx");
            // The Answer scope fills the "Save As" dialog with the target path. Both the scope and
            // the window are disposed before the file is read back.
            using (var window = Activation(Session(dir), dir, false))
            using (Gui.Answer(form => form.Text == "Save As" && Gui.FileDialog(form, file)))
            {
                Gui.Click(window, "导出已有话术");
                Assert.Equal("已有话术已导出。", Message(window));
            }
            // Equal counts show that every saved phrase was exported, not only the added one.
            var read = LibraryTransfer.Read(file).Data.Phrases;
            Assert.Equal(library.Phrases.Count, read.Count);
            Assert.Contains(read, p => p.Content == "导出专用话术 42" && p.Group == library.Groups[0].Name);
        });
    }

    [Fact]
    public void Job4_RefusedChallengeLocksMainWindow()
    {
        Gui.LicenceServer();
        Gui.Run(delegate
        {
            var app = Gui.Window(Gui.Scratch());
            try
            {
                // The menu is looked up once. Its items are re-read through Item after each step,
                // because their Enabled state changes.
                var menu = Gui.Get<ContextMenuStrip>(app, "menu");
                // Without a session the menu opens, with import and export disabled.
                Gui.Find<ActionButton>(app, b => b.Glyph == "more").PerformClick();
                Gui.Pump(50);
                Assert.False(Item(menu, "导入 Excel 表格…").Enabled);
                Assert.False(Item(menu, "导出全部表格…").Enabled);
                menu.Close();

                // This session uses a different folder from the app's, so it has no saved record.
                // Attaching it starts a check that the server refuses.
                var session = Session(Gui.Scratch());
                Gui.Call(app, "AttachAuthorization", session);
                string shown = null;
                // The handler records the caption and message, then closes the dialog. It
                // therefore captures the text shown before any verdict arrives.
                using (Gui.Answer(form => { shown = form.Text + "|" + Message((Sheet)form); form.Close(); return true; }))
                    Item(menu, "授权信息…").PerformClick();
                Assert.Equal(Title + "|未授权 · 尚未校验", shown);

                var list = Gui.Get<Control>(app, "list");
                // The lock follows the refused check in the background, and up to 15 s is allowed
                // for it.
                Assert.True(Gui.Until(() => !list.Enabled, 15000), "locked");
                var status = Gui.Get<Control>(app, "status").Text;
                // The status must join exactly two notices, each ending in a six-digit upper-case
                // hex action code.
                var match = Regex.Match(status, "^授权已失效，请重新授权（操作码：([0-9A-F]{6})） · 将自动重试（操作码：([0-9A-F]{6})）$");
                Assert.True(match.Success, status);
                // The refusal is counted before the retry notice, so its code is the session's current one.
                Assert.NotEqual(match.Groups[1].Value, match.Groups[2].Value);
                // Reading PreviewActionCode leaves the session unchanged, so it still equals the
                // code shown in the retry notice.
                Assert.Equal((string)Gui.Call(session, "PreviewActionCode"), match.Groups[2].Value);
                Assert.False(Gui.Get<Control>(app, "search").Enabled);
                Assert.False(Gui.Get<Control>(app, "filter").Enabled);
                Assert.False(menu.Enabled);
                Assert.False(Item(menu, "授权信息…").Enabled);
                // Calling OnOpening directly re-runs the menu's enabling logic, which a click
                // cannot reach while the menu is disabled.
                Gui.Call(menu, "OnOpening", new CancelEventArgs());
                Assert.False(Item(menu, "导入 Excel 表格…").Enabled);
                Assert.False(Item(menu, "导出全部表格…").Enabled);
                Assert.False(Item(menu, "导出筛选表格…").Enabled);
            }
            finally
            {
                // The window is closed and disposed even after a failed assertion, so it does not
                // stay alive into later tests.
                app.Close();
                app.Dispose();
            }
        });
    }

    [Fact]
    public void Job22_ErrorIsLoggedAndShownOnce()
    {
        // A GUID makes the stage unique, so Assert.Single cannot match lines left in error.log by
        // earlier runs.
        var stage = "测试阶段 " + Guid.NewGuid().ToString("N");
        var shown = 0;
        Gui.Run(delegate
        {
            // Every form that appears is counted and answered with OK, so a count of 1 proves that
            // Show opens exactly one box.
            using (Gui.Answer(form => { shown++; return Gui.MessageBoxAnswer(form, DialogResult.OK); }))
                Gui.Call(Gui.Type("RuntimeErrors"), "Show", new InvalidOperationException("坏掉了"), stage);
        });
        Assert.Equal(1, shown);
        // The log path is built from this process's XDG_DATA_HOME, so the test needs that variable
        // set.
        var log = File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "PhraseBao", "error.log"));
        Assert.Single(log, line => line.Contains("[" + stage + "] System.InvalidOperationException: 坏掉了"));
    }

    [Fact]
    public void Job23_PreviewSavesRoundedPictureOnFirstShow()
    {
        Gui.Run(delegate
        {
            var file = Path.Combine(Gui.Scratch(), "preview.png");
            using (var app = new App(Gui.Scratch(), true))
            {
                // Preview only arranges the capture. The file first appears once the window is
                // shown, which the checks on either side of Show establish.
                app.Preview(file);
                Assert.False(File.Exists(file));
                app.Show();
                Assert.True(Gui.Until(() => File.Exists(file)));
                using (var picture = new Bitmap(file))
                {
                    Assert.Equal(app.Size, picture.Size);
                    // Transparent corners with an opaque centre and top-middle show that the
                    // corners are cut round while the edge midpoints stay.
                    Assert.Equal(0, picture.GetPixel(0, 0).A);
                    Assert.Equal(0, picture.GetPixel(picture.Width - 1, picture.Height - 1).A);
                    Assert.Equal(255, picture.GetPixel(picture.Width / 2, picture.Height / 2).A);
                    Assert.Equal(255, picture.GetPixel(picture.Width / 2, 0).A);
                }
                app.Close();
            }
        });
    }

    /// <summary>The start check shows the saved licence's verdict: a forced-offline record (its
    /// message, or the default for an empty one) refuses before the server is asked; otherwise the
    /// server's refusal.</summary>
    [Theory]
    [InlineData("远端确认授权已失效，本机已切换为离线锁定（操作码：ABC123）", "远端确认授权已失效，本机已切换为离线锁定（操作码：ABC123）")]
    [InlineData("", "本机授权已被离线锁定，请重新激活。")]
    [InlineData(null, Refusal)]
    public void StartCheckShowsSavedVerdict(string forcedOffline, string expected)
    {
        Gui.LicenceServer();
        var dir = Gui.Scratch();
        // With null nothing is saved, so the check reaches the server and gets Refusal. An empty
        // record is expected to show the default text.
        if (forcedOffline != null)
        {
            var before = Session(dir);
            // Another session writes the record, so the later session can only learn of it through
            // the data folder.
            Gui.Call(before, "MarkForcedOfflineLocally", forcedOffline);
            Assert.Equal("Refused", Gui.Get(before, "State").ToString());
        }
        Gui.Run(delegate
        {
            var session = Session(dir);
            using (var window = Activation(session, dir, true))
            {
                Assert.True(Gui.Until(() => Message(window) == expected), Message(window));
                // Description is the verdict with the fixed prefix 授权已失效： in front of it.
                Assert.Equal("授权已失效：" + expected, Gui.Get(session, "Description"));
                Assert.True(window.Visible);
            }
        });
        var again = Session(dir);
        // Wait wraps the failure of Restore in an AggregateException, hence InnerException. It
        // must carry the same message and have LicenceVerdict set.
        var error = Assert.Throws<AggregateException>(() => ((Task)Gui.Call(again, "Restore")).Wait()).InnerException;
        Assert.Equal(expected, error.Message);
        Assert.True(Gui.Get<bool>(error, "LicenceVerdict"));
    }

    /// <summary>While a check runs the activation window ignores further requests and refuses to close.</summary>
    [Fact]
    public void PendingCheckBlocksClosingAndSecondRequest()
    {
        Gui.LicenceServer();
        Gui.Run(delegate
        {
            var dir = Gui.Scratch();
            var window = Activation(Session(dir), dir, false);
            try
            {
                // Mono's HttpClient sometimes answers within the click: click until a check is left pending.
                for (var i = 0; i < 20 && Message(window) != "正在连接授权服务…"; i++) Gui.Click(window, "重新校验");
                var activate = Gui.Find<Button>(window, b => b.Text == "激活授权");
                Assert.False(activate.Enabled);
                // Invoking Run directly gets past the disabled buttons. The unchanged message
                // shows that a second request is dropped while one is pending.
                Gui.Call(window, "Run", false);
                Assert.Equal("正在连接授权服务…", Message(window));
                // While pending, Close is refused, so the form stays visible and undisposed.
                window.Close();
                Assert.False(window.IsDisposed);
                Assert.True(window.Visible);
                Assert.True(Gui.Until(() => Message(window) == Refusal), Message(window));
                Assert.True(activate.Enabled);
                // Once the verdict is in, Close disposes the form. The Dispose in the finally
                // block covers paths that fail earlier.
                window.Close();
                Assert.True(window.IsDisposed);
            }
            finally
            {
                window.Dispose();
            }
        });
    }

    /// <summary>导出已有话术 asks for no file when nothing is saved, and reports a store it cannot read.</summary>
    [Fact]
    public void ExportRefusesMissingOrUnreadableStore()
    {
        Gui.Run(delegate
        {
            var dir = Gui.Scratch();
            var asked = 0;
            var file = Path.Combine(Gui.Scratch(), "备份.xlsx");
            using (var window = Activation(Session(dir), dir, false))
            using (Gui.Answer(form => { asked++; return Gui.FileDialog(form, file); }))
            {
                Gui.Click(window, "导出已有话术");
                // With nothing saved, the window answers before any file dialog, so asked stays 0.
                Assert.Equal("本机暂时没有已保存的话术。", Message(window));
                Assert.Equal(0, asked);

                // The truncated XML at the store's path still lets the dialog open (asked becomes
                // 1), but reading fails and no file is written.
                File.WriteAllText(new Store(dir).FilePath, "<Library><Phrases>");
                Gui.Click(window, "导出已有话术");
                Assert.Equal("导出失败，请检查文件是否被占用或目录权限。", Message(window));
                Assert.Equal(1, asked);
                Assert.False(File.Exists(file));
            }
        });
    }

    /// <summary>The action code is six hex digits fixed by the machine, the state and both failure counters.</summary>
    [Fact]
    public void ActionCodeFollowsStateAndCounters()
    {
        var session = Session(Gui.Scratch());
        // Each call returns the code for the current state. Reading it changes nothing, as the
        // repeated call shows.
        Func<string> code = () => (string)Gui.Call(session, "PreviewActionCode");
        var fresh = code();
        Assert.Matches("^[0-9A-F]{6}$", fresh);
        Assert.Equal(fresh, code());
        // A session on another folder gives the same fresh code, so the code depends on the
        // machine and not on the folder.
        Assert.Equal(fresh, (string)Gui.Call(Session(Gui.Scratch()), "PreviewActionCode"));
        Gui.Call(session, "IncrementForcedNetworkFailure");
        var network = code();
        Gui.Call(session, "IncrementConnectivityFailureForForcedOffline");
        var connectivity = code();
        Gui.Call(session, "ResetConnectivityFailures");
        // The reset brings back the code from after the network failure alone, so it clears only
        // the connectivity counter.
        Assert.Equal(network, code());
        Gui.Call(session, "Reject");
        var refused = code();
        // All four codes differ, so each counter increment and the Reject state change the code.
        Assert.Equal(4, new[] { fresh, network, connectivity, refused }.Distinct().Count());
    }
}
