/*
 * Stores the window size in a small XML file and restores it, clamped between a fixed minimum and
 * the given screen area, falling back to a default on any failure. Also provides a painted corner
 * grip that only reports left-button presses, and an error path that appends to a size-capped
 * local log before showing a message box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

public class WindowLayout
{
    public int Width = 320;
    public int Height = 730;
}

internal static class WindowPreferences
{
    public static readonly Size Minimum = new Size(280, 430);

    /// <summary>
    /// Raises each side to the minimum and then caps it at the area, so the area wins when it is
    /// smaller than the minimum. For example, 200×1000 in a 1920×900 area gives 280×900.
    /// </summary>
    public static Size Clamp(Size value, Rectangle area)
    {
        return new Size(
            Math.Min(area.Width, Math.Max(Minimum.Width, value.Width)),
            Math.Min(area.Height, Math.Max(Minimum.Height, value.Height)));
    }

    public static Size Load(string directory, Size fallback, Rectangle area)
    {
        try
        {
            var path = Path.Combine(directory, "window-layout.xml");
            if (!File.Exists(path)) return Clamp(fallback, area);
            using (var input = File.OpenRead(path))
            {
                var layout = (WindowLayout)new XmlSerializer(typeof(WindowLayout)).Deserialize(input);
                return Clamp(new Size(layout.Width, layout.Height), area);
            }
        }
        catch
        {
            // Any read or parse failure, including a malformed file, returns the clamped fallback
            // instead of throwing.
            return Clamp(fallback, area);
        }
    }

    /// <summary>
    /// Unlike Load, this lets failures propagate to the caller.
    /// </summary>
    public static void Save(string directory, Size size)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "window-layout.xml");
        var temporary = path + ".tmp";
        try
        {
            // Writes to a .tmp sibling first and then swaps it in, so a failed write leaves the
            // previous layout file intact.
            using (var output = File.Create(temporary))
            {
                new XmlSerializer(typeof(WindowLayout)).Serialize(output,
                    new WindowLayout { Width = size.Width, Height = size.Height });
            }
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally
        {
            // Removes a leftover temporary file when serialization or the swap fails.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

public class ResizeGrip : Control
{
    public event Action ResizeRequested;

    public ResizeGrip()
    {
        DoubleBuffered = true;
        Size = new Size(18, 18);
        Cursor = Cursors.SizeNWSE;
        BackColor = Ui.Canvas;
        AccessibleName = "拖动调整窗口大小";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (var pen = new Pen(Color.FromArgb(160, 176, 199), 1.3f))
        {
            foreach (var offset in new[] { 4, 8, 12 })
            {
                // Draws three strokes parallel to the corner diagonal. With offset 4 on the
                // default 18×18 grip, the line runs from (14,15) to (15,14).
                e.Graphics.DrawLine(pen, Width - offset, Height - 3, Width - 3, Height - offset);
            }
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The grip does no resizing itself; subscribers to ResizeRequested do it.
        if (e.Button == MouseButtons.Left && ResizeRequested != null) ResizeRequested();
    }
}

internal static class RuntimeErrors
{
    public static void Log(Exception exception, string stage)
    {
        // All failures are swallowed, so Log never throws to its caller.
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhraseBao");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "error.log");
            // Once the file exceeds 1 MiB it is emptied before the next entry is written, which
            // keeps its size roughly bounded.
            if (File.Exists(path) && new FileInfo(path).Length > 1048576L) File.WriteAllText(path, "");
            File.AppendAllText(path, DateTime.UtcNow.ToString("O") + " [" + stage + "] " + exception + Environment.NewLine);
        }
        catch { }
    }

    public static void Show(Exception exception, string stage)
    {
        Log(exception, stage);
        MessageBox.Show("程序遇到错误，已保存错误记录。\n" + exception.Message +
            "\n\n记录位置：%LOCALAPPDATA%\\PhraseBao\\error.log",
            "话术宝", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
