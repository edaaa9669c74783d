/*
 * Turns fixed tables of name|emoji strings into chat emoji tiles for each platform. A frameless
 * top-most window shows a 2-pixel blue frame around a rectangle, placed and shown through Display.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

// 按来源平台区分的聊天表情；通用表情取自 EmojiCatalog。
internal static class PlatformEmoji
{
    // 表情 id 以 platform 为前缀。
    public static List<MediaTile> Get(string platform)
    {
        // The general set comes from EmojiCatalog; any other name not matched below falls through
        // to the last table.
        if (platform == "通用表情") return EmojiCatalog.All();
        string[] data = platform == "抖音表情"
            ? new[] { "微笑|🙂", "害羞|😊", "发呆|😐", "酷拽|😎", "大笑|😄", "偷笑|🤭", "捂脸|🤦", "思考|🤔", "可怜|🥺", "色|😍", "送心|🥰", "耶|✌️", "握手|🤝", "爱心|❤️", "礼物|🎁", "蛋糕|🎂", "派对|🎉", "强|👍", "小鼓掌|👏", "机智|💡", "灵机一动|💡", "给力|💪", "困|😴", "惊讶|😲" }
            : platform == "小红书表情"
            ? new[] { "微笑R|🙂", "害羞R|😊", "萌萌哒R|🥰", "笑哭R|😂", "偷笑R|🤭", "飞吻R|😘", "赞R|👍", "暗中观察R|👀", "买爆R|🛒", "大笑R|😄", "色色R|😍", "生气R|😡", "哭惹R|😭", "可怜R|🥺", "捂脸R|🤦", "派对R|🥳", "汗颜R|😅", "哇R|🤩", "喝奶茶R|🧋", "加油R|💪", "握手R|🤝", "鼓掌R|👏", "合十R|🙏", "耶R|✌️" }
            : new[] { "微笑|🙂", "呲牙|😁", "憨笑|😀", "偷笑|🤭", "可爱|😊", "害羞|😊", "愉快|😄", "大哭|😭", "流泪|😢", "捂脸|🤦", "破涕为笑|😂", "旺柴|🐶", "鼓掌|👏", "强|👍", "握手|🤝", "抱拳|🙏", "合十|🙏", "爱心|❤️", "玫瑰|🌹", "庆祝|🎉" };
        return data.Select((value, i) => { string[] parts = value.Split('|');
            // Each entry is split at the bar. The first part names the tile and becomes the
            // bracketed insert text, the second part is the emoji, and the Id joins the platform
            // with the entry's index, e.g. the platform followed by 0 for the first entry.
            return new MediaTile { Id = platform + i, Name = parts[0] + " " + platform, Emoji = parts[1], InsertText = "[" + parts[0] + "]", Platform = platform }; }).ToList();
    }
}

// 改尺寸时在目标区域四周显示 2px 蓝色框线。
internal sealed class ResizeGuide : Form
{
    /// <summary>
    /// Showing the guide does not take focus from the window being resized.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams
    {
        get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020; return p; }
    }
    public ResizeGuide()
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        BackColor = Ui.Blue;
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
    }
    // 只在真正改尺寸时重建环形 Region。
    Size regionSize;
    protected override void OnSizeChanged(System.EventArgs e)
    {
        base.OnSizeChanged(e);
        // The region is kept for an unchanged size, and no hole is cut below 5 pixels.
        if (Size == regionSize || Width < 5 || Height < 5) return;
        regionSize = Size;
        System.Drawing.Region ring = new System.Drawing.Region(new System.Drawing.Rectangle(0, 0, Width, Height));
        // Cutting the rectangle 2 pixels in from each edge leaves only the ring visible.
        ring.Exclude(new System.Drawing.Rectangle(2, 2, Width - 4, Height - 4));
        System.Drawing.Region old = Region;
        Region = ring;
        // The previous region is disposed only after the new one is assigned.
        if (old != null) old.Dispose();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Ui.Blue);
    }
    public void Display(Form owner, System.Drawing.Rectangle bounds)
    {
        // Bounds is set only when it changes, and Show with the owner runs only while hidden.
        if (Bounds != bounds) Bounds = bounds;
        if (!Visible) Show(owner);
    }
}
