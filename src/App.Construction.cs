/*
 * Two parts of the App form live here: self-test routines and the form's construction and frame
 * handling. The self-tests drive the real sticker store and filters, then restore the form's
 * state. The constructor loads the Store and builds a ten-row table of header, target
 * bar, mode tabs, search, category tabs, filter, actions, content, controls and status. It also
 * wires menus, debounce and follow timers, and close and cleanup handlers. UpdateFrame and OnPaint
 * keep rounded corners only when the form is expanded, not following and not being resized by
 * hand. WndProc routes border drags into the form's own resize logic.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public partial class App : Form {
 /// <summary>
 /// Checks each sticker-category rule in turn and throws at the first failure. It builds a
 /// two-category library and imports a generated image into one category. It then checks save and
 /// load, rename, and removal, after which the item falls back to 未分类 and its image file still
 /// exists. Finally it puts the library into the live UI to count filtered tiles.
 /// </summary>
 void TestStickerCategoryFeatures(string directory) {
  var baseLibrary=new StickerLibrary();baseLibrary.AddCategory("售后表情");baseLibrary.AddCategory("空分类");
  var manager=new StickerStore(Path.Combine(directory,"sticker-category-test"));
  var image=Path.Combine(directory,"category.png");
  // A real 32x32 PNG on disk gives Add a file to import. The inner using disposes the Graphics
  // before the bitmap is saved.
  using(var source=new Bitmap(32,32)){using(var graphics=Graphics.FromImage(source))graphics.Clear(Color.CornflowerBlue);source.Save(image,System.Drawing.Imaging.ImageFormat.Png);}
  var imported=manager.Add(baseLibrary,new[]{image},null,"售后表情");
  if(imported.Data.Items[0].Category!="售后表情")throw new Exception("Import into selected sticker category");
  var reopened=manager.Load();
  // 空分类 holds no items, so this proves that empty categories are persisted on their own.
  if(!reopened.Categories.Contains("空分类")||reopened.Items[0].Category!="售后表情")throw new Exception("Empty sticker category persistence");
  // Each change is saved and then reloaded, so the checks read persisted state rather than the
  // object just changed.
  reopened.RenameCategory("售后表情","感谢表情");manager.Save(reopened);reopened=manager.Load();
  if(reopened.Items[0].Category!="感谢表情")throw new Exception("Rename sticker category");
  reopened.RemoveCategory("感谢表情");manager.Save(reopened);reopened=manager.Load();
  if(reopened.Items[0].Category!="未分类"||!File.Exists(manager.Original(reopened.Items[0].File)))throw new Exception("Delete category preserves sticker image");
  // The live fields are captured here and restored in finally, so a failed check still leaves the
  // user's library and categories in place.
  var previousLibrary=stickerLibrary;var previousCategory=stickerCategory;
  try{
   stickerLibrary=imported.Data;RefreshStickerCategories();SetMode("表情包");
   // A button index is the category index plus one, because index 0 is the all-categories button
   // used below. If 售后表情 sits at index 0, Choose(1) selects it and one tile is expected.
   stickerButtons.Choose(stickerLibrary.Categories.IndexOf("售后表情")+1);
   if(mediaGrid.Count!=1)throw new Exception("Sticker category filter");
   stickerButtons.Choose(stickerLibrary.Categories.IndexOf("空分类")+1);
   if(mediaGrid.Count!=0)throw new Exception("Empty sticker category filter");
   stickerButtons.Choose(0);
   if(mediaGrid.Count!=1)throw new Exception("All sticker categories");
  } finally {
   // Restoring the fields alone is not enough: the category buttons are rebuilt and the mode is
   // switched back so the UI matches the restored data.
   stickerLibrary=previousLibrary;stickerCategory=previousCategory;RefreshStickerCategories();SetMode("话术");
  }
  Console.WriteLine("PASS sticker categories: selected import, empty category persistence, rename/move, delete-to-uncategorized, preserved image and UI filter");
 }
}
public partial class App:Form {
 /// <summary>
 /// The form's state fields follow. Most are built here and wired in the constructor.
 /// </summary>
 Store store;Library library;Panel tab;ActionButton followButton,targetButton,categoryManageButton,newContentButton;ContextMenuStrip menu=new ContextMenuStrip();
 Label counter=new Label();BufferedLayout root;TextBox search=new TextBox();PhraseList list=new PhraseList();MediaGrid mediaGrid=new MediaGrid();
 string assetsError="";Label mediaFooter=new Label();ComboBox groups=new ComboBox(),subs=new ComboBox();
 List<MediaTile>emoji=EmojiCatalog.All();SubcategoryButtons subButtons=new SubcategoryButtons();
 /// <summary>
 /// searchTimer debounces typing by 140 ms. followTimer runs a single follow pass 35 ms after it is
 /// started. healthTimer polls the bound window every 1.5 s.
 /// </summary>
 Label status=new Label();ToggleSwitch autoSend=new ToggleSwitch();CategoryTabs categoryTabs=new CategoryTabs(),modeTabs=new CategoryTabs();Panel filter;Capsule collapseWidget;Timer searchTimer=new Timer{Interval=140},followTimer=new Timer{Interval=35},healthTimer=new Timer{Interval=1500};ToolTip tips=new ToolTip();
 /// <summary>
 /// The callback is held in a field, so its delegate object stays reachable for as long as the form
 /// lives.
 /// </summary>
 string mode="话术";List<IntPtr>hooks=new List<IntPtr>();bool left;Win.EventProc eventCallback;
 string group="",sub="",lastFollowMessage="";
 /// <summary>
 /// The cache for the last applied window region. A radius of -1 never matches a real radius, so
 /// the first UpdateFrame always applies a region.
 /// </summary>
 System.Drawing.Region currentRegion;System.Drawing.Size frameRegionSize;int frameRegionRadius=-1;
 SubcategoryButtons emojiButtons=new SubcategoryButtons();
 string emojiCategory="通用表情";
 UserPreferences preferences=new UserPreferences();Timer foregroundTimer=new Timer{Interval=65};
 /// <summary>
 /// The foreground window is read through this replaceable delegate. By default it calls
 /// Win.GetForegroundWindow.
 /// </summary>
 Func<IntPtr>ForegroundReader=Win.GetForegroundWindow;
 StickerLibrary stickerLibrary=new StickerLibrary();SubcategoryButtons stickerButtons=new SubcategoryButtons();
 ContextMenuStrip stickerMenu;string stickerCategory="";
 /// <summary>
 /// Controls are added to root in order, and each one fills the next table row. Reordering the Add
 /// calls moves controls into rows with other heights.
 /// </summary>
 public App(string dataDir, bool isTest) {
  bool migrated;
  store=new Store(dataDir);library=store.Load(out migrated);
  // The default group is used only if it exists, otherwise an empty group means all groups.
  group=library.Groups.Any(g=>g.Name=="自营问题")?"自营问题":"";
  Text="话术宝";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Font=Ui.Body;ClientSize=new Size(320,730);MinimumSize=new Size(300,520);BackColor=bg=Ui.Canvas;ForeColor=ink=Ui.Ink;TopMost=true;
  FormBorderStyle=System.Windows.Forms.FormBorderStyle.None;StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.None;DoubleBuffered=true;KeyPreview=true;
  root=new BufferedLayout{Name="main",Dock=DockStyle.Fill,ColumnCount=1,RowCount=10,Padding=new Padding(17,10,17,9),Margin=Padding.Empty};
  root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));Controls.Add(root);
  // Seven fixed rows come first: header 55, target bar 43, mode tabs 35, search 47, category tabs
  // 38, filter 34 and action bar 28. After them the content row takes the remaining height,
  // followed by controls at 41 and status at 18.
  foreach(int height in new[]{55,43,35,47,38,34,28})root.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
  root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,41));root.RowStyles.Add(new RowStyle(SizeType.Absolute,18));
  var header=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};root.Controls.Add(header);
  var brand=new Brand{Left=0,Top=0,Width=195,Height=54};header.Controls.Add(brand);
  // A left-button press on the brand or the empty header starts a native window drag, since the
  // form has no title bar.
  brand.MouseDown+=delegate(object s,MouseEventArgs e){if(e.Button==MouseButtons.Left)Win.DragWindow(Handle);};header.MouseDown+=delegate(object s,MouseEventArgs e){if(e.Button==MouseButtons.Left)Win.DragWindow(Handle);};
  var close=Button("",27);close.Glyph="close";close.Quiet=true;close.Height=28;close.Top=14;header.Controls.Add(close);close.Click+=delegate{Close();};tips.SetToolTip(close,"关闭话术宝");
  var shrink=Button("",27);shrink.Glyph="collapse";shrink.Quiet=true;shrink.Height=28;shrink.Top=14;header.Controls.Add(shrink);shrink.Click+=delegate{Collapse();};tips.SetToolTip(shrink,"收起为悬浮胶囊");
  var snap=Button("",27);snap.Glyph="magnet";snap.Quiet=true;snap.Height=28;snap.Top=14;header.Controls.Add(snap);snap.Click+=delegate{SnapNearest();};tips.SetToolTip(snap,"吸附最近窗口：拖到目标旁边后点击，绑定后固定窗口");
  var more=Button("",27);more.Glyph="more";more.Quiet=true;more.Height=28;more.Top=14;header.Controls.Add(more);more.BringToFront();
  // The buttons are placed from the right edge in 31-pixel steps. With a header width of 286,
  // close sits at 258, shrink at 227, snap at 196 and more at 165.
  header.Layout+=delegate{int x=header.Width-28;close.Left=x;x-=31;shrink.Left=x;x-=31;snap.Left=x;x-=31;more.Left=x;};
  var panel=new Surface{Dock=DockStyle.Fill,Margin=new Padding(0,0,0,2),Padding=new Padding(7,6,7,6),Fill=Color.White,Stroke=Ui.Line};root.Controls.Add(panel);
  followButton=Button("跟随",53);followButton.Dock=DockStyle.Right;panel.Controls.Add(followButton);followButton.Click+=delegate{if(following)StopFollow("已暂停跟随，可自由摆放");else StartFollow();};
  tips.SetToolTip(followButton,"跟随窗口边缘，无缝贴靠。拖动话术宝可暂停。");
  targetButton=Button("选择聊天窗口",210);targetButton.Glyph="window";targetButton.AlignLeft=true;targetButton.Quiet=true;targetButton.BackColor=Color.White;targetButton.ForeColor=Color.FromArgb(104,123,151);targetButton.Dock=DockStyle.Fill;panel.Controls.Add(targetButton);targetButton.BringToFront();targetButton.Click+=delegate{PickWindow();};
  menu.Renderer=new CleanMenuRenderer();menu.Font=Ui.Body;menu.ShowImageMargin=false;
  menu.Items.Add("选择目标窗口…",null,delegate{PickWindow();});menu.Items.Add("3 秒后绑定当前窗口",null,delegate{BindCountdown();});
  menu.Items.Add(new ToolStripSeparator());menu.Items.Add("无缝跟随右侧",null,delegate{left=false;StartFollow();});menu.Items.Add("无缝跟随左侧",null,delegate{left=true;StartFollow();});menu.Items.Add("暂停跟随",null,delegate{StopFollow("已暂停跟随");});menu.Items.Add("收起为悬浮胶囊",null,delegate{Collapse();});
  var top=new ToolStripMenuItem("始终置顶"){CheckOnClick=true,Checked=true};top.CheckedChanged+=delegate{TopMost=top.Checked;};menu.Items.Add(top);
  menu.Items.Add(new ToolStripSeparator());menu.Items.Add("管理问题分类…",null,delegate{ManageCategories();});
  menu.Items.Add("打开数据目录",null,delegate{Directory.CreateDirectory(store.DirectoryPath);Process.Start(new ProcessStartInfo{FileName=store.DirectoryPath,UseShellExecute=true});});
  menu.Items.Add(new ToolStripSeparator());menu.Items.Add("退出话术宝",null,delegate{PopupMenus.Post(this,Close);});
  // The menu opens below the button unless the space below it is smaller than the menu's height.
  // In that case it opens above the button.
  more.Click+=delegate{Point p=more.PointToScreen(new Point(0,more.Height));if(Screen.FromPoint(p).Bounds.Bottom-p.Y<menu.PreferredSize.Height)p=more.PointToScreen(new Point(0,-menu.PreferredSize.Height));PopupMenus.Show(this,menu,p);};
  modeTabs.Dock=DockStyle.Fill;modeTabs.Margin=new Padding(0,3,0,0);root.Controls.Add(modeTabs);
  var searchPanel=new Surface{Dock=DockStyle.Fill,Margin=new Padding(0,10,0,7),Fill=Color.FromArgb(236,241,248),Stroke=Color.Transparent,Glyph="search",Padding=Padding.Empty};root.Controls.Add(searchPanel);
  search.BorderStyle=BorderStyle.None;search.Font=Ui.Body;search.BackColor=searchPanel.Fill;search.ForeColor=ink;search.Dock=DockStyle.None;searchPanel.Controls.Add(search);
  Action align=delegate{search.SetBounds(32,7,Math.Max(40,searchPanel.ClientSize.Width-47),22);};
  // The Win32 cue-banner message sets the placeholder text, and wParam 1 keeps it visible while
  // the box has focus. Each keystroke restarts searchTimer, so Render runs once, 140 ms after the
  // last key.
  searchPanel.Layout+=delegate{align();};align();Win.SendMessage(search.Handle,0x1501,new IntPtr(1),"搜索话术…");search.TextChanged+=delegate{searchTimer.Stop();searchTimer.Start();};searchTimer.Tick+=delegate{searchTimer.Stop();Render();};
  // The tab strips only set the hidden combo boxes. The combos' SelectedIndexChanged handlers hold
  // the filtering logic.
  categoryTabs.Dock=DockStyle.Fill;categoryTabs.Margin=new Padding(0,0,0,4);root.Controls.Add(categoryTabs);categoryTabs.Selected+=delegate(string name){groups.SelectedItem=name;};
  groups.DropDownStyle=ComboBoxStyle.DropDownList;subs.DropDownStyle=ComboBoxStyle.DropDownList;groups.Visible=false;subs.Visible=false;
  filter=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,3,0,2)};root.Controls.Add(filter);
  // The one settings button does a different job in each mode: it manages sticker categories,
  // imports platform images, or manages phrase categories.
  categoryManageButton=Button("",33);categoryManageButton.Glyph="settings";categoryManageButton.Quiet=true;categoryManageButton.Dock=DockStyle.Right;filter.Controls.Add(categoryManageButton);categoryManageButton.Click+=delegate{if(mode=="表情包")ManageStickerCategories();else if(mode=="表情")ImportPlatformImages();else ManageCategories();};tips.SetToolTip(categoryManageButton,"管理大类和小类");
  subButtons.Dock=DockStyle.Fill;filter.Controls.Add(subButtons);subButtons.BringToFront();subButtons.Selected+=delegate(string name){subs.SelectedItem=name;};
  subButtons.HeightNeeded+=RequestSecondaryHeight;
  // The refreshing flag stops recursion while RefreshFilters fills the combos again. 全部问题 maps to
  // an empty group, which means all groups, and changing the group always clears the subcategory.
  groups.SelectedIndexChanged+=delegate{if(refreshing)return;group=groups.Text=="全部问题"?"":groups.Text;sub="";RefreshFilters();};
  // An index of 0 (the first entry) or -1 (no selection) both mean no subcategory filter.
  subs.SelectedIndexChanged+=delegate{if(refreshing)return;sub=subs.SelectedIndex<=0?"":subs.Text;Render();};
  var action=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};root.Controls.Add(action);
  newContentButton=Button("新建",64);newContentButton.Glyph="plus";newContentButton.Quiet=true;newContentButton.ForeColor=Ui.Blue;newContentButton.Dock=DockStyle.Right;action.Controls.Add(newContentButton);newContentButton.Click+=delegate{NewContent();};
  counter.Dock=DockStyle.Fill;counter.ForeColor=Ui.Muted;counter.Font=Ui.Small;counter.TextAlign=ContentAlignment.MiddleLeft;counter.Margin=Padding.Empty;action.Controls.Add(counter);counter.BringToFront();
  contentHost=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};root.Controls.Add(contentHost);
  list.Dock=DockStyle.Fill;list.Margin=Padding.Empty;contentHost.Controls.Add(list);
  mediaGrid.Dock=DockStyle.Fill;mediaGrid.Visible=false;contentHost.Controls.Add(mediaGrid);
  // Clipboard.SetText can throw while another process holds the clipboard. The error is caught and
  // shown in the status line.
  list.BringToFront();list.UsePhrase+=Use;list.EditPhrase+=Edit;list.PinPhrase+=TogglePin;list.AddGroupPhrase+=AddInGroup;list.CopyPhrase+=delegate(Phrase phrase){try{Clipboard.SetText(phrase.Content);status.Text="已复制到剪贴板";}catch{status.Text="剪贴板忙，请重试";}};
  var control=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,8,0,0)};root.Controls.Add(control);
  autoSend.Text="粘贴后自动发送";autoSend.Checked=true;autoSend.AutoSize=false;autoSend.SetBounds(0,0,170,30);control.Controls.Add(autoSend);
  tips.SetToolTip(autoSend,"关闭后只粘贴；开启后会执行回车发送。");
  var collapse=Button("收起",66);collapse.Glyph="collapse";collapse.Quiet=true;collapse.Dock=DockStyle.Right;control.Controls.Add(collapse);collapse.Click+=delegate{Collapse();};
  status.Dock=DockStyle.Fill;status.ForeColor=Ui.Muted;status.Font=Ui.Small;status.Text=migrated?"旧话术已保留在「历史话术」":"点击话术发送 · 右键编辑";status.AutoEllipsis=true;status.Margin=Padding.Empty;root.Controls.Add(status);
  tab=new Panel{Dock=DockStyle.Fill,Visible=false};
  // After the capsule is dragged, the next expanded position is worked out again. The right edge
  // lines up with the capsule and the top sits 62 px higher, both clamped to the working area. For
  // example, with the capsule's Right at 1500, a width of 320 and a working area right edge of
  // 1920, Left becomes min(1180, 1600) = 1180.
  collapseWidget=new Capsule{Dock=DockStyle.Fill};collapseWidget.Expand+=Expand;collapseWidget.Drag+=delegate{if(following)StopFollow("已暂停跟随");Win.DragWindow(Handle);Rectangle now=Win.Bounds(Handle),work=Screen.FromRectangle(now).WorkingArea;expandedBounds.Location=new Point(Math.Max(work.Left,Math.Min(now.Right-expandedSize.Width,work.Right-expandedSize.Width)),Math.Max(work.Top,Math.Min(now.Top-62,work.Bottom-expandedSize.Height)));};collapseWidget.ContextMenuStrip=menu;tab.Controls.Add(collapseWidget);Controls.Add(tab);
  tips.SetToolTip(collapseWidget,"点击展开 · 拖动移动");
  // followTimer stops itself before FollowTarget runs, so each start gives exactly one pass.
  // healthTimer calls TargetGone once the bound handle is no longer a window.
  followTimer.Tick+=delegate{followTimer.Stop();FollowTarget();};healthTimer.Tick+=delegate{if(target==IntPtr.Zero)return;if(!Win.IsWindow(target))TargetGone();else if(following)FollowTarget();};healthTimer.Start();
  eventCallback=OnWindowEvent;
  // Resizing by hand sets userLayout and pauses following, so the follow logic does not snap the
  // window back while it is dragged.
  ResizeBegin+=delegate{userLayout=true;if(following)StopFollow("已暂停跟随，可自由摆放");};ResizeEnd+=delegate{userLayout=false;};
  KeyDown+=delegate(object s,KeyEventArgs e){if(e.Control&&e.KeyCode==Keys.F){search.Focus();search.SelectAll();e.SuppressKeyPress=true;}};
  // Closing is refused while busy or ioBusy is set.
  FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy||ioBusy){e.Cancel=true;status.Text="正在执行，请稍等";}};
  // The hooks are removed and the timers, menu and the hidden combos (which were never added to
  // any container) are disposed.
  FormClosed+=delegate{Unhook();searchTimer.Dispose();followTimer.Dispose();healthTimer.Dispose();tips.Dispose();PopupMenus.DetachShared(this,menu);menu.Close();menu.Dispose();groups.Dispose();subs.Dispose();};
  // RefreshFilters runs after the feature setup, and UpdateFrame runs last so the first region
  // matches the final size.
  InitializeFeatures();InitializeWindowSizing();InitializeSmartFollow();RefreshFilters();
  UpdateFrame();
 }
 /// <summary>
 /// The region is not rebuilt while manualResizing is set.
 /// </summary>
 protected override void OnResize(EventArgs e){base.OnResize(e);if(IsHandleCreated&&!manualResizing)UpdateFrame();}
 void UpdateFrame(){if(resizeGrip!=null&&resizeGrip.Visible==collapsed)resizeGrip.Visible=!collapsed;
  // Collapsed uses CollapsedRadius. Following or resizing by hand gives square corners (0),
  // otherwise the radius is 15.
  int radius=collapsed?CollapsedRadius:(following||manualResizing?0:15);
  // Square frames use Size.Empty as the cache key, so resizing a square window finds a match and
  // returns early.
  Size size=radius==0?Size.Empty:new Size(Width,Height);
  if(frameRegionSize==size&&frameRegionRadius==radius)return;
  frameRegionSize=size;frameRegionRadius=radius;
  // The old region is kept until the new one is assigned and is disposed only afterwards.
  System.Drawing.Region region=Region;
  if(radius==0)Region=null;
  else using(GraphicsPath path=Ui.Round(new RectangleF(0,0,Width,Height),radius))Region=new System.Drawing.Region(path);
  if(region!=null)region.Dispose();
  FrameRegionUpdates++;Invalidate();
 }
 protected override void OnPaint(PaintEventArgs e){
  base.OnPaint(e);if(collapsed)return;
  e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
  // The border uses the same radius rule as UpdateFrame. The half-pixel inset puts the 1-pixel
  // stroke on whole pixels.
  Ui.Border(e.Graphics,new RectangleF(.5f,.5f,Width-1,Height-1),following||manualResizing?0:15,Ui.Line);
 }
 protected override void WndProc(ref Message m){
  // This is WM_NCLBUTTONDOWN on the sizing-border hit codes 10–17. It goes to BeginManualResize
  // instead of the default modal sizing loop.
  if(m.Msg==0xA1&&!collapsed){int command=(int)m.WParam;if(command>=10&&command<=17){BeginManualResize(command);m.Result=IntPtr.Zero;return;}}
  // This is WM_NCHITTEST. Where the default answer is client area (1), ResizeHit decides instead.
  // LParam holds x in the low 16 bits and y in the high 16 bits, and the short casts keep negative
  // coordinates on monitors left of or above the primary.
  if(m.Msg==0x84&&!collapsed){base.WndProc(ref m);if((int)m.Result==1){Point local=PointToClient(new Point((short)((long)m.LParam),(short)((long)m.LParam>>16)));m.Result=new IntPtr(ResizeHit(local,Size,false));}}else base.WndProc(ref m);
 }
 /// <summary>
 /// This is the shared factory for all action buttons, with a fixed height of 32 and the given
 /// width.
 /// </summary>
 ActionButton Button(string text,int width){return new ActionButton{Text=text,Width=width,Height=32};}
}
