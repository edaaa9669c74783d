/*
 * Holds the user settings saved in ui-options.xml and decides whether the helper should show. The decision rests on which
 * window is in front and on the gap between two window rectangles.
 */
using System;

// 用户偏好：是否仅在前台时显示、收纳样式，以及置顶时是否提前分类。
public class UserPreferences
{
    public bool ForegroundOnly;
    public string CollapseStyle = "横向胶囊";
    public bool AutoPromoteCategories;
    public int PromotionThreshold = 3;
}

// 前台窗口判断及与目标窗口的距离计算。
internal static class ForegroundPolicy
{
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsChild(IntPtr parent, IntPtr child);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h, uint cmd);
    public static bool TargetFamily(IntPtr foreground, IntPtr target)
    {
        if (target == IntPtr.Zero || foreground == IntPtr.Zero) return false;
        // The foreground window belongs to the target when it is the target or a child of it.
        if (foreground == target || IsChild(target, foreground)) return true;
        IntPtr owner = foreground;
        // Otherwise follows GetWindow with command 4 for at most ten steps, matching if the target
        // is reached.
        for (int i = 0; i < 10; i++) { owner = GetWindow(owner, 4); if (owner == IntPtr.Zero) break; if (owner == target) return true; }
        return false;
    }
    public static bool ShouldShow(bool following, bool enabled, bool targetActive, bool ownUi)
    {
        // Hides only when following is on, enabled is true, and neither the target nor the app's
        // own UI is active.
        return !following || enabled == false || targetActive || ownUi;
    }
    // 计算两个窗口最近的间距。
    public static double EdgeDistance(System.Drawing.Rectangle app, System.Drawing.Rectangle other)
    {
        int horizontal = Math.Max(0, Math.Max(other.Left - app.Right, app.Left - other.Right));
        int vertical = Math.Max(0, Math.Max(other.Top - app.Bottom, app.Top - other.Bottom));
        // Distance between the nearest facing edges on one axis plus the gap on the other axis;
        // e.g. a box spanning 0 to 100 and one starting at 150 on the same rows give 50.
        return Math.Min(Math.Min(Math.Abs(app.Left - other.Right), Math.Abs(app.Right - other.Left)) + vertical,
            Math.Min(Math.Abs(app.Top - other.Bottom), Math.Abs(app.Bottom - other.Top)) + horizontal);
    }
}
