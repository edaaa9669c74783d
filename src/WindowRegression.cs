/*
 * Drives real Windows Forms windows to check popup menus and window sizing, throwing an Exception
 * at the first failed check and printing a pass line at the end. It first reuses one popup across
 * repeated clicks, opens the category tab overflow menu, and checks that disposing a menu's owner
 * disposes the menu. It then drives the dropdown that a Sheet dialog shows for a ComboBox. Last,
 * it runs App's window test and checks that the saved size is restored after a restart.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

public static class WindowRegression
{
    /// <summary>
    /// Processes queued window messages, so actions posted by a menu click run before the next
    /// check.
    /// </summary>
    internal static void Pump() { Application.DoEvents(); }
    /// <summary>
    /// Exposes CategoryTabs' protected mouse handling so a click can be simulated without a real
    /// mouse.
    /// </summary>
    sealed class TestTabs : CategoryTabs
    {
        public void Overflow()
        {
            // A left click 5 pixels inside the right edge, at y 15 of the 36-pixel-high strip set
            // in Run, is where the overflow menu is expected to open.
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, Width - 5, 15, 0));
        }
    }
    public static void Run(string root)
    {
        Directory.CreateDirectory(root);
        // A fresh folder for each run, so App starts without preferences saved by earlier runs.
        string dir = Path.Combine(root, "ui-" + Guid.NewGuid().ToString("N"));
        using (Form host = new Form { Text = "菜单回归测试", Size = new Size(400, 240), ShowInTaskbar = false })
        {
            Button button = new Button { Text = "小类", Left = 15, Top = 15 };
            host.Controls.Add(button);
            TestTabs tabs = new TestTabs { Left = 15, Top = 70, Width = 320, Height = 36 };
            host.Controls.Add(tabs);
            host.Show();
            Pump();
            int count = 0;
            ContextMenuStrip first = null;
            for (int i = 0; i < 100; i++)
            {
                var m = PopupMenus.Show(button, new Point(0, button.Height), x => PopupMenus.Add(x, button, "选择", () => count++));
                // Show must return the same menu each time for this owner; first is kept so it can
                // be checked for disposal together with button at the end.
                if (first == null) first = m; else if (!ReferenceEquals(first, m)) throw new Exception("Popup should be reused");
                m.Items[0].PerformClick(); Pump(); if (m.IsDisposed) throw new Exception("Popup disposed during click");
            }
            // Each click's action must run exactly once after pumping, 100 times in all.
            if (count != 100) throw new Exception("Posted menu actions lost");
            tabs.SetItems(new[] { "全部问题", "自营问题", "分销问题", "其他问题" }, "全部问题");
            string category = ""; tabs.Selected += value => category = value;
            for (int i = 0; i < 30; i++)
            {
                // Item 3 of the overflow menu is expected to be the fourth tab, so Selected must
                // report it every time and the menu must survive the click.
                tabs.Overflow();
                var menu = PopupMenus.Current(tabs);
                menu.Items[3].PerformClick(); Pump();
                if (category != "其他问题" || menu.IsDisposed) throw new Exception("Category overflow menu");
            }
            var disposable = new Button { Text = "操作后关闭", Left = 150, Top = 15 }; host.Controls.Add(disposable);
            var disposableMenu = PopupMenus.Show(disposable, new Point(0, disposable.Height), m => PopupMenus.Add(m, disposable, "移除所属控件", () => disposable.Dispose()));
            disposableMenu.Items[0].PerformClick(); Pump();
            // The clicked action disposes the owner, so the menu must be disposed afterwards
            // rather than during the click.
            if (!disposable.IsDisposed || !disposableMenu.IsDisposed) throw new Exception("Owner disposal should clean up popup after click");
            var visibleOwner = new Button { Left = 150, Top = 120 }; host.Controls.Add(visibleOwner);
            var ownerMenu = PopupMenus.Show(visibleOwner, new Point(0, visibleOwner.Height), m => PopupMenus.Add(m, visibleOwner, "保持打开", () => { }));
            visibleOwner.Dispose(); Pump(); if (!ownerMenu.IsDisposed) throw new Exception("Visible popup owner cleanup");
            button.Dispose(); if (!first.IsDisposed) throw new Exception("Owner popup cleanup");
            host.Close();
        }

        using (Form host = new Form { Text = "编辑下拉框测试", Size = new Size(350, 250) })
        {
            host.Show();
            using (Sheet sheet = new Sheet { Text = "表单测试", ClientSize = new Size(350, 190) })
            {
                ComboBox combo = new ComboBox { Left = 20, Top = 40, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
                combo.Items.AddRange(new object[] { "第一类", "第二类" }); combo.SelectedIndex = 0;
                sheet.Controls.Add(combo); sheet.Show(host); Pump();
                // The Sheet is expected to have added an ActionButton labelled with the combo's
                // selected text, whose menu items follow the combo's item order.
                ActionButton arrow = sheet.Controls.OfType<ActionButton>().First(b => b.Text == "第一类");
                for (int i = 0; i < 40; i++)
                {
                    arrow.PerformClick(); var menu = PopupMenus.Current(arrow);
                    menu.Items[i % 2].PerformClick(); Pump();
                    if (combo.SelectedIndex != i % 2 || menu.IsDisposed) throw new Exception("Sheet combo lifecycle");
                }
                var openMenu = PopupMenus.Current(arrow);
                // Closing and disposing the dialog must also dispose a menu still bound to one of
                // its buttons.
                sheet.Close(); sheet.Dispose();
                if (!openMenu.IsDisposed) throw new Exception("Dialog menu cleanup");
            }
            host.Close();
        }

        using (var app = new App(dir, true)) app.TestWindowInteraction();
        // Load receives a default size and screen bounds; App's window test must have saved 380 by
        // 640 even though the window closed in capsule form.
        var restored = WindowPreferences.Load(dir, new Size(320, 730), new Rectangle(0, 0, 2000, 1200));
        if (restored != new Size(380, 640)) throw new Exception("Expanded size should persist when closed as capsule");
        using (var reopened = new App(dir, true)) { if (reopened.Size != restored) throw new Exception("Restore size after restart"); reopened.Show(); Pump(); reopened.Close(); }
        Console.WriteLine("PASS 100 popup click/reopen cycles, category overflow, editor dropdowns, owner cleanup, menu exit, eight-edge resizing, grip path, min size, resize persistence and capsule restore");
    }
}
