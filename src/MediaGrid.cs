/*
 * Shows a scrollable grid of emoji or sticker tiles, with a tooltip for the tile under the mouse
 * and events for click and context actions. Scrolling counts whole rows, and OnPaint, At and
 * Configure all turn a row offset into tile indexes with the same Columns and CellHeight. Sticker
 * thumbnails load in the background when a tile is first painted without a cached image. The
 * cache, pending and failed sets make sure each Id is loaded once, and that a failed load isn't
 * retried until SetTiles is called again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public class MediaGrid : Control {
  /// <summary>
  /// hover holds the index of the tile under the mouse, or -1 when there is none.
  /// </summary>
  List<MediaTile> tiles = new List<MediaTile>(); readonly ThinScroll scroll = new ThinScroll(); int hover = -1;
  /// <summary>
  /// cache maps a tile Id to its thumbnail, and order records the order of insertion so that the
  /// oldest entries are evicted first.
  /// </summary>
  readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>(); readonly Queue<string> order = new Queue<string>();
  readonly HashSet<string> pending = new HashSet<string>(), failed = new HashSet<string>();
  /// <summary>
  /// loader lets at most two thumbnail files be decoded at the same time.
  /// </summary>
  readonly SemaphoreSlim loader = new SemaphoreSlim(2); readonly Font emojiFont = new Font("Segoe UI Emoji", 18); readonly ToolTip tips = new ToolTip();
  public bool Stickers;
  public event Action<MediaTile> Chosen, Manage, FilePaste;

  public MediaGrid() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = Ui.Canvas; Cursor = Cursors.Hand;
    scroll.Dock = DockStyle.Right; scroll.Width = 6; scroll.ValueChanged += delegate { Invalidate(); }; Controls.Add(scroll);
  }
  int CellHeight { get { return Stickers ? 88 : 48; } }
  /// <summary>
  /// Columns uses a narrower width for emoji than for stickers and is never below 2. For example,
  /// Width 182 with emoji gives (182-10)/43 = 4 columns.
  /// </summary>
  int Columns { get { return Math.Max(2, (Width - 10) / (Stickers ? 88 : 43)); } }
  public int Count { get { return tiles.Count; } }
  public int CachedThumbnails { get { return cache.Count; } }

  void Configure() {
    // This rounds up: 10 tiles in 4 columns give 3 rows. The scroll value counts rows, so Maximum
    // is rows-1.
    int rows = (tiles.Count + Columns - 1) / Columns;
    scroll.Visible = rows > Math.Max(1, Height / CellHeight);
    scroll.Maximum = Math.Max(0, rows - 1); scroll.LargeChange = Math.Max(1, Height / CellHeight);
  }
  public void SetTiles(List<MediaTile> data, bool stickers) {
    // The thumbnail cache is kept across calls because it is keyed by Id, but failed is cleared so
    // broken images get one more try.
    tiles = data; Stickers = stickers; hover = -1; scroll.Value = 0; failed.Clear(); Configure(); Invalidate();
  }
  protected override void OnResize(EventArgs e) { base.OnResize(e); Configure(); Invalidate(); }
  int At(Point p) {
    int width = Width - (scroll.Visible ? 10 : 0); if (p.X < 0 || p.X >= width) return -1;
    // The column comes from the pointer's share of the drawable width, capped at the last column.
    // The row adds the scroll offset. Clicks past the last tile return -1.
    int i = (p.Y / CellHeight + scroll.Value) * Columns + Math.Min(Columns - 1, p.X * Columns / Math.Max(1, width));
    return i >= 0 && i < tiles.Count ? i : -1;
  }
  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e); int index = At(e.Location);
    // The tooltip is set only when the hovered index changes, so plain mouse movement inside one
    // tile doesn't reset it.
    if (index != hover) { hover = index; tips.SetToolTip(this, index < 0 ? "" : tiles[index].Name + (Stickers ? "\n点击粘贴 · 右键管理" : (string.IsNullOrEmpty(tiles[index].InsertText) ? "\n点击插入" : "\n将插入：" + tiles[index].InsertText + "（平台代码，预览图标仅示意）"))); Invalidate(); }
  }
  protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
  /// <summary>
  /// Each wheel notch scrolls one row, moving up when Delta is positive.
  /// </summary>
  protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); scroll.Value += e.Delta > 0 ? -1 : 1; }
  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e); int i = At(e.Location); if (i < 0) return; MediaTile item = tiles[i];
    if (e.Button == MouseButtons.Left && Chosen != null) Chosen(item);
    else if (e.Button == MouseButtons.Right && Stickers) PopupMenus.Show(this, e.Location, delegate(ContextMenuStrip menu) {
      PopupMenus.Add(menu, this, "粘贴表情包", delegate { if (Chosen != null) Chosen(item); });
      PopupMenus.Add(menu, this, "作为原文件粘贴", delegate { if (FilePaste != null) FilePaste(item); });
      PopupMenus.Add(menu, this, "重命名 / 移除", delegate { if (Manage != null) Manage(item); });
    });
  }
  /// <summary>
  /// Request is called from OnPaint on the UI thread, so the code after each await runs there too,
  /// and the shared collections are touched only from that thread.
  /// </summary>
  async void Request(MediaTile tile) {
    if (pending.Contains(tile.Id) || failed.Contains(tile.Id) || string.IsNullOrEmpty(tile.Thumb)) return; pending.Add(tile.Id); Bitmap image = null;
    // The image is copied into a new Bitmap and the source is disposed at once, which releases the
    // file that Image.FromFile keeps open. Decode errors come back as null.
    try { await loader.WaitAsync(); image = await Task.Run(delegate { try { using (Image source = Image.FromFile(tile.Thumb)) { return new Bitmap(source); } } catch { return null; } });
      // The control may have been disposed during the load, so the new bitmap is freed instead of
      // being cached.
      if (IsDisposed) { if (image != null) image.Dispose(); return; }
      // The oldest entries are evicted until fewer than 96 remain, and each evicted bitmap is
      // disposed before the new one is added.
      if (image != null) { while (cache.Count >= 96 && order.Count > 0) { string remove = order.Dequeue(); Bitmap old; if (cache.TryGetValue(remove, out old)) { cache.Remove(remove); old.Dispose(); } }
        cache[tile.Id] = image; order.Enqueue(tile.Id); Invalidate(); } else failed.Add(tile.Id); }
    catch { if (image != null) image.Dispose(); failed.Add(tile.Id); } finally { loader.Release(); pending.Remove(tile.Id); }
  }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    int width = Width - (scroll.Visible ? 10 : 0), columns = Columns; float cell = (float)width / columns;
    if (tiles.Count == 0) { Ui.Icon(g, Stickers ? "plus" : "search", new RectangleF((width - 30) / 2, 48, 30, 30), Ui.Muted); Ui.Text(g, Stickers ? "添加你的常用表情包" : "没有找到表情", Ui.Title, Ui.Ink, new RectangleF(0, 93, width, 28), true); Ui.Text(g, Stickers ? "支持 PNG / JPG / GIF / BMP" : "试试“感谢”“收到”等关键词", Ui.Small, Ui.Muted, new RectangleF(0, 128, width, 25), true); return; }
    // Drawing starts at the first tile of the top visible row and stops at the first row that
    // starts below the control.
    for (int i = scroll.Value * columns; i < tiles.Count; i++) {
      int row = i / columns - scroll.Value; if (row * CellHeight >= Height) break; int column = i % columns;
      RectangleF r = new RectangleF(column * cell + 1, row * CellHeight + 1, cell - 4, CellHeight - 3);
      MediaTile item = tiles[i]; if (i == hover || Stickers) Ui.Fill(g, r, Stickers ? 8 : 4, i == hover ? Color.FromArgb(234, 241, 255) : Color.White);
      if (Stickers) Ui.Border(g, r, 8, i == hover ? Color.FromArgb(177, 201, 251) : Ui.Line);
      if (!string.IsNullOrEmpty(item.Emoji)) {
        Ui.Text(g, item.Emoji, emojiFont, Ui.Ink, new RectangleF(r.X, r.Y + 1, r.Width, 31), true);
        // A label is shown under the glyph only for emoji that insert text, and it uses the first
        // space-separated word of Name.
        if (!string.IsNullOrEmpty(item.InsertText)) Ui.Text(g, item.Name.Split(' ')[0], Ui.Small, Ui.Muted, new RectangleF(r.X, r.Y + 30, r.Width, 15), true);
      } else {
        Bitmap image; if (cache.TryGetValue(item.Id, out image)) g.DrawImage(image, new RectangleF(r.X + 6, r.Y + 3, r.Width - 12, 58));
        else { Ui.Icon(g, "bubble", new RectangleF(r.X + (r.Width - 22) / 2, r.Y + 18, 22, 22), Color.FromArgb(191, 203, 224)); Request(item); }
        if (item.Sticker.Gif) Ui.Text(g, "GIF", Ui.Small, Ui.Blue, new RectangleF(r.X + 5, r.Y + 3, 31, 17));
        Ui.Text(g, item.Name, Ui.Small, Ui.Muted, new RectangleF(r.X + 4, r.Bottom - 22, r.Width - 8, 20), true);
      }
    }
  }
  protected override void Dispose(bool disposing) {
    if (disposing) { foreach (Bitmap b in cache.Values) b.Dispose(); cache.Clear(); emojiFont.Dispose(); tips.Dispose(); }
    base.Dispose(disposing);
  }
}
