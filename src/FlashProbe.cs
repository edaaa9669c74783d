/*
 * Counts how often the inherited Sheet window has its handle created.
 */
using System;
using System.Windows.Forms;

// 记录 Sheet 窗口句柄被创建的次数。
public class FlashProbe : Sheet
{
    public int HandleCreations;
    protected override void OnHandleCreated(EventArgs e) { HandleCreations++; base.OnHandleCreated(e); }
}
