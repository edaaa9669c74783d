/*
 * The tests' shared plumbing: one STA thread that owns every window, message pumping, answers to
 * the modal dialogs the program opens (its own sheets, message boxes, Mono's file dialogs), a
 * scratch folder per test, the licence-server stand-in, another program's window, and reflection
 * on the program's private members.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Gui
{
    static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "huashubao-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string Repo = FindRepo();
    static Process server;

    static Gui()
    {
        Directory.CreateDirectory(Root);
        // Main and RuntimeErrors keep their data under LocalApplicationData, which Mono takes from
        // XDG_DATA_HOME: pointing it at the scratch root keeps the tests out of the user's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data-home"));
        // Errors in event handlers reach the test instead of Mono's error dialog.
        var thread = new Thread(delegate ()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            foreach (var action in Work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        AppDomain.CurrentDomain.ProcessExit += delegate { if (server != null && !server.HasExited) server.Kill(); };
    }

    static string FindRepo()
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(Gui).Assembly.Location));
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "licence-server.py"))) dir = dir.Parent;
        return dir == null ? "" : dir.FullName;
    }

    /// <summary>
    /// Runs the action on the UI thread and rethrows what it threw.
    /// </summary>
    public static void Run(Action action)
    {
        Exception error = null;
        var done = new ManualResetEventSlim();
        Work.Add(delegate
        {
            try { action(); }
            catch (Exception e) { error = e; }
            finally { Sheet.PreviewHook = null; done.Set(); }
        });
        if (!done.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("UI thread did not finish");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static string Scratch()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Pumps messages until the condition holds or the time runs out; gives the final check.
    /// </summary>
    public static bool Until(Func<bool> condition, int milliseconds = 5000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); }
        return condition();
    }

    public static void Pump(int milliseconds) { Until(() => false, milliseconds); }

    /// <summary>
    /// Answers every modal window the program opens while the returned scope lives: each Sheet
    /// as it is shown, and other forms (message boxes, file and colour dialogs) from a timer.
    /// The handler gets the form and returns true once it has dealt with it; what it throws is
    /// thrown again when the scope ends.
    /// </summary>
    public static IDisposable Answer(Func<Form, bool> handler)
    {
        var handled = new HashSet<Form>();
        Exception failure = null;
        // A handler that throws closes its form, so the test fails at once instead of waiting.
        Action<Form> offer = delegate (Form form)
        {
            if (handled.Contains(form) || !form.Visible) return;
            try { if (handler(form)) handled.Add(form); }
            catch (Exception e) { failure = failure ?? e; handled.Add(form); form.Close(); }
        };
        Sheet.PreviewHook = delegate (Sheet sheet) { sheet.BeginInvoke((MethodInvoker)delegate { offer(sheet); }); };
        var timer = new System.Windows.Forms.Timer { Interval = 60 };
        timer.Tick += delegate { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) if (!(form is Sheet) && form.Modal) offer(form); };
        timer.Start();
        return new Scope(delegate
        {
            timer.Dispose();
            Sheet.PreviewHook = null;
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        });
    }

    sealed class Scope : IDisposable
    {
        readonly Action end;
        public Scope(Action end) { this.end = end; }
        public void Dispose() { end(); }
    }

    public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
    {
        return All(parent).OfType<T>().First(c => match == null || match(c));
    }

    public static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var inner in All(child)) yield return inner;
        }
    }

    public static void Click(Control parent, string text) { Find<Button>(parent, b => b.Text == text).PerformClick(); }

    /// <summary>
    /// Fills Mono's file dialog with a path (or several, quoted) and presses its accept button.
    /// </summary>
    public static bool FileDialog(Form form, string names)
    {
        if (!All(form).Any(c => c.GetType().Name == "MWFFileView")) return false;
        Find<ComboBox>(form, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = names;
        Find<Button>(form, b => b.Text == "Open" || b.Text == "Save" || b.Text == "打开" || b.Text == "保存").PerformClick();
        return true;
    }

    public static bool MessageBoxAnswer(Form form, DialogResult answer)
    {
        if (!form.GetType().Name.Contains("MessageBox")) return false;
        form.DialogResult = answer;
        return true;
    }

    public static object Get(object target, string name)
    {
        var type = target as Type ?? target.GetType();
        for (var t = type; t != null; t = t.BaseType)
        {
            var field = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) return field.GetValue(target is Type ? null : target);
            var property = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (property != null) return property.GetValue(target is Type ? null : target);
        }
        throw new MissingMemberException(type.Name, name);
    }

    public static T Get<T>(object target, string name) { return (T)Get(target, name); }

    public static void Set(object target, string name, object value)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var field = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) { field.SetValue(target, value); return; }
        }
        throw new MissingMemberException(target.GetType().Name, name);
    }

    public static object Call(object target, string name, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        for (var t = type; t != null; t = t.BaseType)
        {
            var method = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method == null) continue;
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
        throw new MissingMethodException(type.Name, name);
    }

    public static Type Type(string name) { return typeof(App).Assembly.GetType(name, true); }

    /// <summary>
    /// The main window built behind the licence gate, as the program's own self-tests build it.
    /// </summary>
    public static App Window(string dir)
    {
        var app = new App(dir, true);
        app.Show();
        Pump(100);
        return app;
    }

    /// <summary>
    /// Starts the licence-server stand-in once, on the port App.config names.
    /// </summary>
    public static void LicenceServer()
    {
        if (server != null && !server.HasExited) return;
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "licence-server.py") + "\" 47631") { UseShellExecute = false, RedirectStandardOutput = true });
        server.StandardOutput.ReadLine();
    }

    /// <summary>
    /// Another program's titled window (xmessage), and its top-level X window once it is mapped.
    /// </summary>
    public static Process OtherWindow(string title, out IntPtr handle, string geometry = "400x300+700+150")
    {
        var process = Process.Start(new ProcessStartInfo("xmessage", "-title " + title + " -geometry " + geometry + " 聊天窗口") { UseShellExecute = false });
        IntPtr found = IntPtr.Zero;
        Until(delegate
        {
            found = ((List<IntPtr>)Call(Type("Win"), "VisibleWindows")).FirstOrDefault(h => (string)Call(Type("Win"), "Title", h) == title);
            return found != IntPtr.Zero;
        });
        Assert.NotEqual(IntPtr.Zero, found);
        handle = found;
        return process;
    }
}
