/*
 * Normalizes, caches and shows badge colours for a panel control. BadgeSample paints by calling
 * BadgeColors to parse its hex value and to pick a text colour. The shared cache lets repeated
 * paints reuse parsed colours.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

internal static class BadgeColors {
    static readonly ConcurrentDictionary<string, Color> Cache = new ConcurrentDictionary<string, Color>();
    public const string Default = "#22B832";
    /// <summary>
    /// Anything that is not '#' plus exactly six hex digits becomes Default, so "#abc" gives
    /// Default and "#a1b2c3" gives "#A1B2C3".
    /// </summary>
    public static string Normalize(string value) { return value == null || value.Length != 7 || value[0] != '#' || value.Skip(1).Any(c => !Uri.IsHexDigit(c)) ? Default : value.ToUpperInvariant(); }
    /// <summary>
    /// Keys are already normalized, so different casings share one cache entry.
    /// </summary>
    public static Color Parse(string value) { return Cache.GetOrAdd(Normalize(value), ColorTranslator.FromHtml); }
    /// <summary>
    /// The "#RRGGBB" form that Normalize keeps, so a picked colour is saved as it is shown.
    /// </summary>
    public static string Hex(Color value) { return "#" + value.R.ToString("X2") + value.G.ToString("X2") + value.B.ToString("X2"); }
    /// <summary>
    /// Weighted brightness example: Default gives 34*.299+184*.587+50*.114≈123.9, not above 175, so
    /// white text.
    /// </summary>
    public static Color Text(Color value) { return value.R * .299 + value.G * .587 + value.B * .114 > 175 ? Color.FromArgb(35, 46, 61) : Color.White; }
}
/// <summary>
/// Length prefixes keep ("ab","c") and ("a","bc") distinct, and all three fields must be non-null.
/// </summary>
public class ProblemGroup { public string Major, Sub, Issue; public string Key { get { return Major.Length + ":" + Major + Sub.Length + ":" + Sub + Issue.Length + ":" + Issue; } } }
public class BufferedLayout : TableLayoutPanel { public BufferedLayout() { DoubleBuffered = true; } }
public class BadgeSample : Control { public string Hex=BadgeColors.Default; public BadgeSample() { DoubleBuffered=true; BackColor=Color.White; }
    /// <summary>
    /// Blank Text returns before any badge is measured, and the width is capped at Width-1.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); Color color=BadgeColors.Parse(Hex); if (string.IsNullOrWhiteSpace(Text)) { Ui.Text(e.Graphics,"标语可留空",Ui.Small,Ui.Muted,ClientRectangle,false,false); return; } e.Graphics.SmoothingMode=SmoothingMode.AntiAlias; float width=Math.Min(Width-1,e.Graphics.MeasureString(Text,Ui.Small).Width+15); Ui.Fill(e.Graphics,new RectangleF(0,2,width,22),2,color); Ui.Text(e.Graphics,Text,Ui.Small,BadgeColors.Text(color),new RectangleF(5,2,width-10,22),true,false); }
}
