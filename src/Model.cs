/*
 * Defines the reply-phrase library: phrases grouped by major and minor category, and the list of
 * categories that organizes them. Phrase.Index derives the keys, display text and badge fill that
 * the UI uses; those fields are XmlIgnore and must be rebuilt after loading. Library.Normalize
 * makes every phrase's category exist in Groups and indexes each phrase, and Fresh builds a seed
 * library through it. Edits to category names or removals go through Library methods, which retag
 * the affected phrases so that every phrase stays inside an existing category.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

public class Phrase {
  public string Group = "";
  public string Category = "";
  public string Title = "";
  public string Content = "";
  public bool Pinned;
  public int SortOrder;
  [XmlIgnore] public string CategoryKey = "";
  [XmlIgnore] public string IssueKey = "";
  [XmlIgnore] public string DisplayText = "";
  [XmlIgnore] public string SearchKey = "";
  public string IssueGroup = "";
  public string BadgeText = "";
  public string BadgeColor = BadgeColors.Default;
  [XmlIgnore] public Color BadgeFill;
  public void Index() {
    IssueGroup = (IssueGroup ?? "").Trim();
    BadgeText = (BadgeText ?? "").Trim(); BadgeColor = BadgeColors.Normalize(BadgeColor); BadgeFill = BadgeColors.Parse(BadgeColor);
    // Each part is prefixed with its length so that the joined key can't be ambiguous: Group "A"
    // and Category "BC" give "1:A2:BC".
    CategoryKey = (Group ?? "").Length + ":" + Group + (Category ?? "").Length + ":" + Category;
    IssueKey = CategoryKey + IssueGroup.Length + ":" + IssueGroup;
    // Every kind of line break becomes two spaces, so the content shows on a single line.
    DisplayText = (Content ?? "").Replace("\r\n", "  ").Replace("\n", "  ").Replace("\r", "  ");
    // The search key joins the fields with newlines and upper-cases them in an invariant way, for
    // case-insensitive matching. Null fields add nothing.
    SearchKey = (Content + "\n" + Group + "\n" + Category + "\n" + IssueGroup + "\n" + BadgeText).ToUpperInvariant();
  }
  /// <summary>
  /// The title the editor saves: the badge, if any, then the content's first line cut to 30
  /// characters, so "会员" and "您好\n请问" give "会员 · 您好".
  /// </summary>
  public static string TitleFor(string content, string badge) { string line = (content ?? "").Trim().Split('\n')[0].Trim(); if (line.Length > 30) line = line.Substring(0, 30) + "…"; return string.IsNullOrWhiteSpace(badge) ? line : badge.Trim() + " · " + line; }
  /// <summary>
  /// The derived fields are copied as well, so a clone doesn't need Index to be run again.
  /// </summary>
  public Phrase Clone() { return new Phrase { Group = Group, Category = Category, Title = Title, Content = Content, Pinned = Pinned, SortOrder = SortOrder, SearchKey = SearchKey, IssueGroup = IssueGroup, BadgeText = BadgeText, BadgeColor = BadgeColor, DisplayText = DisplayText, BadgeFill = BadgeFill, CategoryKey = CategoryKey, IssueKey = IssueKey }; }
}
public class Topic {
  public string Name = "";
  public List<string> Children = new List<string>();
}
public class Library {
  public int Version = 3;
  public List<Topic> Groups = new List<Topic>();
  public List<Phrase> Phrases = new List<Phrase>();
  /// <summary>
  /// A deep copy: each Topic gets its own Children list, and each phrase is cloned.
  /// </summary>
  public Library Clone() { return new Library { Groups = Groups.Select(g => new Topic { Name = g.Name, Children = new List<string>(g.Children) }).ToList(), Phrases = Phrases.Select(p => p.Clone()).ToList() }; }

  public void AddGroup(string name) { if (string.IsNullOrWhiteSpace(name) || name == "全部问题" || Groups.Any(g => g.Name == name)) throw new InvalidOperationException("大类名称重复或无效。"); Groups.Add(new Topic { Name = name }); }
  /// <summary>
  /// First throws when major doesn't exist. Blank, reserved and duplicate minor names are rejected.
  /// </summary>
  public void AddSub(string major, string name) { Topic group = Groups.First(x => x.Name == major); if (string.IsNullOrWhiteSpace(name) || name == "全部小类" || group.Children.Contains(name)) throw new InvalidOperationException("小类名称重复或无效。"); group.Children.Add(name); }
  /// <summary>
  /// When minor is null the major category is renamed, otherwise the minor. Phrases are retagged to
  /// match. Blank and reserved names throw, and renaming to the current name counts as a duplicate.
  /// </summary>
  public void Rename(string major, string minor, string name) {
    Topic group = Groups.First(x => x.Name == major);
    if (minor == null) {
      if (string.IsNullOrWhiteSpace(name) || name == "全部问题" || Groups.Any(g => g.Name == name)) throw new InvalidOperationException("大类名称重复或无效。");
      group.Name = name; foreach (Phrase p in Phrases.Where(p => p.Group == major)) p.Group = name;
    } else {
      if (string.IsNullOrWhiteSpace(name) || name == "全部小类" || group.Children.Contains(name)) throw new InvalidOperationException("小类名称重复或无效。");
      group.Children[group.Children.IndexOf(minor)] = name; foreach (Phrase p in Phrases.Where(p => p.Group == major && p.Category == minor)) p.Category = name;
    }
  }
  public void RemoveCategory(string major, string minor, CategoryChoice destination) {
    // When minor is null, this takes every phrase in the major category.
    List<Phrase> moved = Phrases.Where(p => p.Group == major && (minor == null || p.Category == minor)).ToList();
    if (moved.Count > 0) {
      // A destination is required only when phrases would be orphaned. It must be an existing
      // minor category outside the part being removed, so removing major "自营问题" can't send its
      // phrases to "自营问题/订单物流".
      if (destination == null || !Groups.Any(g => g.Name == destination.Group && g.Children.Contains(destination.Sub)) || (destination.Group == major && (minor == null || destination.Sub == minor))) throw new InvalidOperationException("请选择有效的小类接收话术。");
      foreach (Phrase p in moved) { p.Group = destination.Group; p.Category = destination.Sub; }
    }
    if (minor == null) Groups.RemoveAll(g => g.Name == major);
    else Groups.First(g => g.Name == major).Children.Remove(minor);
  }

  /// <summary>
  /// Once the phrase's sub-category holds threshold pinned phrases, its major category moves to the
  /// front of Groups and the sub-category to the front of its Children.
  /// </summary>
  public void PromoteCategory(Phrase phrase, int threshold) {
    if (Phrases.Count(p => p.Pinned && p.Group == phrase.Group && p.Category == phrase.Category) < threshold) return;
    Topic group = Groups.First(g => g.Name == phrase.Group);
    Groups.Remove(group); Groups.Insert(0, group);
    group.Children.Remove(phrase.Category); group.Children.Insert(0, phrase.Category);
  }
  /// <summary>
  /// Refuses an import that holds no phrase to add, naming where it came from.
  /// </summary>
  public static void ValidateImport(Library data, string label) { if (data.Phrases.Count == 0) throw new InvalidDataException(label + " 中没有可导入的话术。"); }
  /// <summary>
  /// Takes the groups and phrases of a merged import; called on the clone that Commit saves.
  /// </summary>
  public void ApplyImportedLibrary(Library merged) { Groups = merged.Groups; Phrases = merged.Phrases; }

  public static Library Fresh() {
    Library lib = new Library();
    lib.Groups.Add(new Topic { Name = "自营问题", Children = new List<string> { "商品咨询", "订单物流", "售后处理" } });
    lib.Groups.Add(new Topic { Name = "分销问题", Children = new List<string> { "入驻合作", "佣金结算", "推广素材" } });
    lib.Phrases.Add(new Phrase { Group = "自营问题", Category = "商品咨询", Title = "确认商品需求", Content = "您好，请问您想了解哪款商品？可以把商品名称或链接发给我，我帮您确认。" });
    lib.Phrases.Add(new Phrase { Group = "自营问题", Category = "订单物流", Title = "查询订单进度", Content = "麻烦您提供订单编号，我帮您核实发货和物流进度。" });
    lib.Phrases.Add(new Phrase { Group = "自营问题", Category = "售后处理", Title = "收集售后信息", Content = "您好，麻烦您提供订单编号、问题描述及相关照片，我会根据实际情况协助处理。" });
    lib.Phrases.Add(new Phrase { Group = "分销问题", Category = "入驻合作", Title = "了解合作需求", Content = "您好，欢迎了解分销合作！请问您主要通过什么渠道推广？我为您介绍对应的合作方式。" });
    lib.Phrases.Add(new Phrase { Group = "分销问题", Category = "佣金结算", Title = "核实佣金记录", Content = "麻烦您提供相关订单编号和结算记录，我帮您核实佣金状态。" });
    lib.Phrases.Add(new Phrase { Group = "分销问题", Category = "推广素材", Title = "确认素材需求", Content = "请问您需要哪款商品的推广素材，以及准备使用的平台？我帮您确认可用内容。" });
    lib.Normalize(); return lib;
  }
  public void Normalize() {
    foreach (Phrase p in Phrases) {
      // Blank category names get fallback values. Missing groups and minor categories are then
      // created in the order the phrases first use them.
      if (string.IsNullOrWhiteSpace(p.Group)) p.Group = "历史话术"; if (string.IsNullOrWhiteSpace(p.Category)) p.Category = "未分类";
      p.Title = p.Title ?? ""; p.Content = p.Content ?? "";
      Topic g = Groups.FirstOrDefault(x => x.Name == p.Group);
      if (g == null) { g = new Topic { Name = p.Group }; Groups.Add(g); }
      if (!g.Children.Contains(p.Category)) g.Children.Add(p.Category);
      p.Index();
    }
  }
}
