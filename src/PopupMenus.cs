/*
 * Keeps one reusable context menu per control, cleared and rebuilt by a caller-supplied callback
 * on every Show. Item actions go through Post, which queues them on the owner's message loop. The
 * menu lives until the owner's Disposed event closes and disposes it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

internal static class PopupMenus
{
    /// <summary>
    /// Keys are held weakly, so an entry alone never keeps a control alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Owned> Menus = new ConditionalWeakTable<Control, Owned>();

    private sealed class Owned
    {
        public readonly Control Source;
        public readonly ContextMenuStrip Menu;

        public Owned(Control source)
        {
            Source = source;
            Menu = new ContextMenuStrip
            {
                Renderer = new CleanMenuRenderer(),
                Font = Ui.Body,
                ShowImageMargin = false
            };
            source.Disposed += OnOwnerDisposed;
        }

        /// <summary>
        /// Unsubscribes first, then disposes the menu and drops the entry, so Current returns null
        /// for this owner afterwards.
        /// </summary>
        private void OnOwnerDisposed(object sender, EventArgs e)
        {
            Source.Disposed -= OnOwnerDisposed;
            Menu.Close();
            Menu.Dispose();
            PopupMenus.Menus.Remove(Source);
        }
    }

    public static ContextMenuStrip Show(Control owner, Point point, Action<ContextMenuStrip> build)
    {
        if (owner.IsDisposed || !owner.IsHandleCreated) return null;
        var owned = Menus.GetValue(owner, c => new Owned(c));
        var menu = owned.Menu;
        if (menu.Visible) menu.Close();
        // Items are copied to an array because removal changes the collection being looped over,
        // and each is disposed since it is never reused.
        foreach (var item in menu.Items.Cast<ToolStripItem>().ToArray())
        {
            menu.Items.Remove(item);
            item.Dispose();
        }
        build(menu);
        // An empty build shows nothing but still returns the menu.
        if (menu.Items.Count > 0) menu.Show(owner, point);
        return menu;
    }

    /// <summary>
    /// Shows a menu the caller keeps, such as the shared "more" menu, at a screen point; the menu
    /// stays the caller's and is not rebuilt.
    /// </summary>
    public static ContextMenuStrip Show(Control owner, ContextMenuStrip menu, Point screen)
    {
        if (owner.IsDisposed || !owner.IsHandleCreated) return null;
        if (menu.Visible) menu.Close();
        menu.Show(screen);
        return menu;
    }

    public static ToolStripMenuItem Add(ContextMenuStrip menu, Control owner, string text, Action action)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (s, e) => Post(owner, action);
        menu.Items.Add(item);
        return item;
    }

    internal static ContextMenuStrip Current(Control owner)
    {
        Owned owned;
        return Menus.TryGetValue(owner, out owned) ? owned.Menu : null;
    }

    public static void Post(Control owner, Action action)
    {
        if (owner.IsDisposed || !owner.IsHandleCreated) return;
        // BeginInvoke can still fail if the handle goes away after the check, and that case is
        // dropped silently.
        try
        {
            owner.BeginInvoke((MethodInvoker)delegate
            {
                // Checked again because the owner may be disposed between queuing and running.
                if (!owner.IsDisposed) action();
            });
        }
        catch (InvalidOperationException) { }
    }

    public static void DetachShared(Control owner, ContextMenuStrip shared)
    {
        // Recurses through children before the control itself, so every descendant that uses the
        // shared menu loses it.
        foreach (Control child in owner.Controls)
        {
            DetachShared(child, shared);
        }
        if (object.ReferenceEquals(owner.ContextMenuStrip, shared)) owner.ContextMenuStrip = null;
    }
}
