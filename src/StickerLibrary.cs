/*
 * Keeps the sticker index and its files on disk. StickerLibrary is the XML-serialized model, and
 * Normalize guarantees that "未分类" exists, that blank and reserved names are dropped, and that
 * every item's category is listed. StickerStore stores originals as hash plus extension under
 * stickers/originals, PNG thumbnails named by hash, and index.xml. Add works on a clone, checks
 * size and format, skips or repairs duplicates by SHA-256, and saves only when something new is
 * added. Load rejects any entry whose file name or id fails validation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// Id holds the lowercase hex SHA-256 of the file content, File holds that hash plus the extension,
/// and Gif is set when the decoded raw format is GIF.
/// </summary>
public class Sticker { public string Id = "", Name = "", File = "", Category = "未分类", Keywords = ""; public bool Gif; }
public class StickerLibrary {
        public const string Unclassified = "未分类";
        public List<string> Categories = new List<string> { "未分类" };
        public List<Sticker> Items = new List<Sticker>();
        public void Normalize() {
            if (Categories == null) Categories = new List<string>();
            // Drops blank entries, trims, then drops the reserved names and removes duplicates while
            // keeping first-seen order.
            Categories = Categories.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Where(c => c != "全部" && c != "全部表情包").Distinct().ToList();
            if (!Categories.Contains("未分类")) Categories.Insert(0, "未分类");
            foreach (var item in Items) {
                item.Category = string.IsNullOrWhiteSpace(item.Category) ? "未分类" : item.Category.Trim();
                // Categories used by items but missing from the list are appended, so no item
                // refers to an unlisted category.
                if (!Categories.Contains(item.Category)) Categories.Add(item.Category);
            }
        }
        /// <summary>
        /// New lists and new Sticker objects let Add change the copy without touching the caller's
        /// library.
        /// </summary>
        public StickerLibrary Clone() { return new StickerLibrary { Categories = new List<string>(Categories), Items = Items.Select(s => new Sticker { Id=s.Id, Name=s.Name, File=s.File, Gif=s.Gif, Category=s.Category, Keywords=s.Keywords }).ToList() }; }
        /// <summary>
        /// Names are compared exactly, without trimming; a missing (cancelled), invalid or repeated
        /// name changes nothing and gives false.
        /// </summary>
        public bool AddCategory(string name) { if (string.IsNullOrWhiteSpace(name) || name == "全部" || name == "全部表情包" || Categories.Contains(name)) return false; Categories.Add(name); return true; }
        public bool RenameCategory(string old, string name) { if (old == "未分类") throw new InvalidOperationException("未分类为系统默认分类。"); if (string.IsNullOrWhiteSpace(name) || name == "全部" || name == "全部表情包" || Categories.Contains(name)) return false; Categories[Categories.IndexOf(old)] = name; foreach (var item in Items.Where(x => x.Category == old)) item.Category = name; return true; }
        /// <summary>
        /// The name as Normalize stores it.
        /// </summary>
        public string NormalizedName(string name) { return (name ?? "").Trim(); }
        public List<Sticker> AssetsIn(string category) { return Items.Where(x => x.Category == category).ToList(); }
        /// <summary>
        /// Moves the category to the front of Categories, so the most recently chosen comes first.
        /// </summary>
        public void PromoteStickerCategory(string category) { if (Categories.Remove(category)) Categories.Insert(0, category); }
        /// <summary>
        /// Items are moved to "未分类" before the category itself is removed.
        /// </summary>
        public void RemoveCategory(string name) { if (name == "未分类") throw new InvalidOperationException("未分类为系统默认分类，不能删除。"); foreach (var item in Items.Where(x => x.Category == name)) item.Category = "未分类"; Categories.Remove(name); }
}
public class StickerImport { public StickerLibrary Data; public int Added, Duplicates, Repaired; public List<string> Errors = new List<string>(); }
public class StickerStore {
    private readonly string root, index; public string ThumbDirectory;
    public StickerStore(string dataDir) { root = Path.Combine(dataDir, "stickers"); index = Path.Combine(root, "index.xml"); ThumbDirectory = Path.Combine(root, "thumbnails"); }
        /// <summary>
        /// Only a bare file name is accepted, and any directory part or separator throws, so
        /// "..\bad.png" is rejected and the path stays under originals.
        /// </summary>
        public string Original(string file) { if (string.IsNullOrEmpty(file) || Path.GetFileName(file) != file || file.IndexOfAny(new[] { '/', '\\' }) >= 0) throw new InvalidDataException("表情包路径无效。"); return Path.Combine(root, "originals", file); }
        /// <summary>
        /// The id must be exactly 64 lowercase hex characters, the format produced by Add.
        /// </summary>
        public string Thumb(string id) { if (id.Length != 64 || id.Any(c => !"0123456789abcdef".Contains(c))) throw new InvalidDataException("表情包编号无效。"); return Path.Combine(ThumbDirectory, id + ".png"); }
        /// <summary>
        /// A missing index yields an empty library. DTDs are prohibited and documents are capped at
        /// 8,388,608 characters. Every entry is passed through Original and Thumb, so one malformed
        /// entry fails the whole load.
        /// </summary>
        public StickerLibrary Load() { if (!File.Exists(index)) return new StickerLibrary(); using (var reader = XmlReader.Create(index, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8388608 })) { var library = (StickerLibrary)new XmlSerializer(typeof(StickerLibrary)).Deserialize(reader); if (library == null || library.Items == null) throw new InvalidDataException("表情包索引不完整。"); library.Normalize(); foreach (var s in library.Items) { Original(s.File); Thumb(s.Id); } return library; } }
        /// <summary>
        /// The index is written to a .tmp file and then swapped in, keeping the previous copy as
        /// .bak. The finally block removes a leftover temp file if serializing or replacing fails.
        /// </summary>
        public void Save(StickerLibrary data) { data.Normalize(); Directory.CreateDirectory(root); var temp = index + ".tmp"; try { using (var f = File.Create(temp)) new XmlSerializer(typeof(StickerLibrary)).Serialize(f, data); if (File.Exists(index)) File.Replace(temp, index, index + ".bak"); else File.Move(temp, index); } finally { if (File.Exists(temp)) File.Delete(temp); } }
        /// <summary>
        /// Seeding hashes with the existing ids catches repeats both against the library and within
        /// the same batch.
        /// </summary>
        public StickerImport Add(StickerLibrary existing, string[] paths, IProgress<string> progress, string category = "未分类") { Directory.CreateDirectory(Path.Combine(root, "originals")); Directory.CreateDirectory(ThumbDirectory); var result = new StickerImport { Data = existing.Clone() }; var hashes = new HashSet<string>(existing.Items.Select(s => s.Id)); for (int n = 0; n < paths.Length; n++) {
            var path = paths[n]; if (progress != null) progress.Report("添加表情包 " + (n + 1) + " / " + paths.Length);
            try {
                    // Files over 20,971,520 bytes are rejected before hashing or decoding.
                    if (new FileInfo(path).Length > 20L*1024*1024) throw new InvalidDataException("超过 20 MB");
                    string hash; using (var sha = SHA256.Create()) using (var f = File.OpenRead(path)) hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                    // A known hash is skipped as a duplicate only when both its original and
                    // thumbnail exist. Otherwise it falls through, missing files are rewritten,
                    // and it counts as Repaired.
                    bool existed = hashes.Contains(hash); if (existed) { var old = result.Data.Items.First(s => s.Id == hash); if (File.Exists(Original(old.File)) && File.Exists(Thumb(hash))) { result.Duplicates++; continue; } }
                    using (var img = Image.FromFile(path)) {
                            // Rejects images with a side above 10000 or an area above 40,000,000
                            // pixels, so 8000×6000 (48,000,000) fails.
                            if (img.Width > 10000 || img.Height > 10000 || (long)img.Width * img.Height > 40000000) throw new InvalidDataException("图片尺寸过大");
                            bool gif = img.RawFormat.Guid == ImageFormat.Gif.Guid; string ext = gif ? ".gif" : img.RawFormat.Guid == ImageFormat.Png.Guid ? ".png" : img.RawFormat.Guid == ImageFormat.Jpeg.Guid ? ".jpg" : img.RawFormat.Guid == ImageFormat.Bmp.Guid ? ".bmp" : null;
                            if (ext == null) throw new InvalidDataException("仅支持 PNG、JPG、GIF 和 BMP");
                            // The original is copied byte for byte rather than re-encoded, which
                            // keeps GIF frames intact, and an existing copy is left in place.
                            string file = hash + ext, target = Original(file); if (!File.Exists(target)) File.Copy(path, target);
                            // Fits the image into a 144-pixel box, keeping its aspect ratio, and
                            // centres it on a transparent 160×160 canvas. For example, 300×150
                            // gives scale 0.48, a 144×72 image drawn at (8,44).
                            using (var thumb = new Bitmap(160, 160)) { using (var g = Graphics.FromImage(thumb)) { g.Clear(Color.Transparent); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; double scale = Math.Min(144.0 / img.Width, 144.0 / img.Height); int tw = Math.Max(1, (int)(img.Width * scale)), th = Math.Max(1, (int)(img.Height * scale)); g.DrawImage(img, new Rectangle((160 - tw) / 2, (160 - th) / 2, tw, th)); } thumb.Save(Thumb(hash), ImageFormat.Png); }
                            if (existed) result.Repaired++; else { result.Data.Items.Add(new Sticker { Id = hash, Name = Path.GetFileNameWithoutExtension(path), File = file, Gif = gif, Category = category }); hashes.Add(hash); result.Added++; }
                    }
            } catch (Exception ex) { result.Errors.Add(Path.GetFileName(path) + "：" + ex.Message); }
        }
        // Repairs change only files, so the index is saved only when new items were added.
        if (result.Added > 0) Save(result.Data); return result;
    }
    /// <summary>
    /// The original's path, for a paste as a file; a bad name or a missing file throws.
    /// </summary>
    public string FileForClipboard(Sticker sticker) { var path = Original(sticker.File); if (!File.Exists(path)) throw new FileNotFoundException("原图已丢失，请重新添加。", path); return path; }
    public byte[] ImageBytes(Sticker sticker) { return File.ReadAllBytes(FileForClipboard(sticker)); }
    /// <summary>
    /// Decodes from the bytes, so the returned bitmap holds no file open.
    /// </summary>
    public Bitmap Bitmap(Sticker sticker) { using (var stream = new MemoryStream(ImageBytes(sticker))) using (var image = Image.FromStream(stream)) return new Bitmap(image); }
    /// <summary>
    /// Self-check that imports one PNG twice expecting one addition and one duplicate, deletes the
    /// original and expects a repair, then reloads the index. It also confirms "..\bad.png" is
    /// rejected and that an imported GIF's stored bytes equal its input, throwing at the first
    /// failure.
    /// </summary>
    public static void Test(string dir) { var store=new StickerStore(Path.Combine(dir, "media")); string sample=Path.Combine(dir,"sample.png"); using (var b=new Bitmap(32,32)) { using (var g=Graphics.FromImage(b)) g.Clear(Color.CornflowerBlue); b.Save(sample,ImageFormat.Png); } var lib=new StickerLibrary(); var result=store.Add(lib,new[]{sample,sample},null); if(result.Added!=1||result.Duplicates!=1||result.Errors.Count!=0) throw new Exception("Sticker import"); var original=store.Original(result.Data.Items[0].File); File.Delete(original); var repaired=store.Add(result.Data,new[]{sample},null); if(repaired.Repaired!=1||!File.Exists(original)) throw new Exception("Sticker repair"); File.Delete(sample); var loaded=store.Load(); if(loaded.Items.Count!=1||!File.Exists(store.Original(loaded.Items[0].File))||!File.Exists(store.Thumb(loaded.Items[0].Id))) throw new Exception("Sticker owned storage"); bool rejected=false; try{store.Original(@"..\bad.png");}catch(InvalidDataException){rejected=true;} if(!rejected) throw new Exception("Sticker path containment"); string gif=Path.Combine(dir,"sample.gif"); byte[] gif89a=Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7"); File.WriteAllBytes(gif,gif89a); var gifResult=store.Add(loaded,new[]{gif},null); var gifItem=gifResult.Data.Items.FirstOrDefault(x=>x.Gif); if(gifItem==null||!File.ReadAllBytes(store.Original(gifItem.File)).SequenceEqual(gif89a)) throw new Exception("GIF original preservation"); Console.WriteLine("PASS sticker import, hash duplicates, thumbnail, owned image copy, path containment"); }
}
public class MediaTile { public string Id, Name, Emoji, Thumb, InsertText, Platform, Keywords = ""; public Sticker Sticker; }
/// <summary>
/// Each entry is an emoji and space-separated keywords joined by '|'. Tile ids come from the array
/// position, so reordering the entries changes them.
/// </summary>
public static class EmojiCatalog { private static readonly string[] values = new [] { "😀|开心 微笑","😄|大笑 高兴","😁|咧嘴 满意","😂|笑哭 好笑","🤣|笑翻","😊|微笑 温暖","😉|眨眼","😍|喜欢 爱","🥰|幸福 爱心","😘|飞吻","😎|酷 自信","🤩|惊喜 崇拜","🥳|庆祝 生日","🙂|微笑","🙃|调皮","😅|尴尬 汗","😆|哈哈","😋|美味","🤗|抱抱 感谢","🤔|思考 问题","🤭|捂嘴","🤫|安静","😴|睡觉","😢|伤心","😭|哭泣","🥺|可怜 请求","😔|失落","😮|惊讶","😱|震惊","😤|生气","😡|愤怒","😇|天使","👍|点赞 好 收到","👎|不赞同","👌|好的 OK","✌\uFE0F|胜利","🤝|合作 握手","🙏|感谢 拜托","👏|鼓掌","👋|你好 再见","💪|加油","🤞|好运","❤\uFE0F|爱心 红心","💖|喜欢 爱","💕|双心","💙|蓝心","💛|黄心","💚|绿心","🌹|玫瑰 谢谢","🌸|花朵","🌻|向日葵","☀\uFE0F|太阳","🌈|彩虹","⭐|星星","✨|闪光","🎉|庆祝 恭喜","🎊|礼花","🎁|礼物","🎂|生日 蛋糕","🏆|奖杯","🔥|火 热门","💯|满分","✅|完成 确认","❌|错误 取消","⚠\uFE0F|注意","💬|聊天","📦|包裹 发货","🚚|物流 快递","🛒|购物","💰|金钱 佣金","🧧|红包","📌|提醒","📞|电话","⏰|时间","🍀|幸运","☕|咖啡","🍵|茶","🍎|苹果","🍉|西瓜","🍓|草莓" }; public static List<MediaTile> All() { return values.Select((s,i)=>{ var p=s.Split('|'); return new MediaTile{Id="emoji"+i,Emoji=p[0],Name=p[1]}; }).ToList(); } }
