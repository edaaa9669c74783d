/*
 * The rules the phrase jobs rest on: CSV quoting and limits, refused imports, category add,
 * rename and delete rules (Library and the window's DeleteCategory), the pin promotion threshold
 * and the title the editor saves.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Library.Fresh seeds 自营问题 and 分销问题 with three sub-categories each, which the counts below rely
/// on.
/// </summary>
public class PhraseRules
{
    /// <summary>
    /// Writes one value as a CSV cell, reached by name through Gui.Call.
    /// </summary>
    static string Field(string value) { return (string)Gui.Call(typeof(LibraryTransfer), "CsvField", value); }

    [Fact]
    public void CsvFieldsRoundTripThroughParseCsv()
    {
        var cells = new[] { "a,b", "他说\"好\"", "一\r\n二", "三\n四\r", "=1+1", "+86", "-1", "@user", "\t缩进", "\t=x", "", " 空格 " };
        // A BOM leads the text; after the first row come a blank line, a row of blanks, a row with
        // spaces after a closing quote and a tab after an empty quoted cell, and a last line with
        // no line break.
        var text = "\ufeff" + string.Join(",", cells.Select(Field)) + "\r\n\r\n , \n\"x\"  ,\"\"\t\n末行";
        var rows = LibraryTransfer.ParseCsv(text);
        // The blank line and the ' , ' row are dropped and the unterminated last line still
        // counts, giving 3 rows.
        Assert.Equal(3, rows.Count);
        Assert.Equal(cells, rows[0]);
        Assert.Equal(new[] { "x", "" }, rows[1]);
        Assert.Equal(new[] { "末行" }, rows[2]);
        // A spreadsheet shows formula-leading cells as text: they are written after a tab.
        Assert.Equal("\"\t=1+1\"", Field("=1+1"));
        // A quote inside a cell is doubled and the cell wrapped in quotes.
        Assert.Equal("\"a\"\"b\"", Field("a\"b"));
    }

    [Theory]
    [InlineData("a,\"x\"y")]
    [InlineData("a,\"未闭合\nb")]
    [InlineData("a,b\"c\",d")]
    public void MalformedCsvQuotesAreRefused(string text)
    {
        Assert.Throws<InvalidDataException>(() => LibraryTransfer.ParseCsv(text));
    }

    [Fact]
    public void CsvImportHoldsAtMostOneHundredThousandPhrases()
    {
        // A header plus 100000 rows is the limit; one more row throws whether or not it ends with
        // a line break.
        var text = new StringBuilder("话术内容\n");
        for (int i = 0; i < 100000; i++) text.Append("x\n");
        Assert.Equal(100000, LibraryTransfer.ReadCsv(text.ToString()).Data.Phrases.Count);
        Assert.Throws<InvalidDataException>(() => LibraryTransfer.ReadCsv(text + "x\n"));
        Assert.Throws<InvalidDataException>(() => LibraryTransfer.ReadCsv(text + "x"));
    }

    [Theory]
    [InlineData("t.csv", "标题,内容说明\n一,二\n")]
    [InlineData("t.csv", "大类,话术内容\n全部问题,x\n")]
    [InlineData("t.csv", "小类,话术内容\n 全部小类 ,x\n")]
    [InlineData("t.csv", "")]
    [InlineData("t.csv", "话术内容,标题\n ,无内容\n")]
    [InlineData("t.xml", "<Library><Groups><Topic><Name> 全部问题</Name></Topic></Groups><Phrases><Phrase><Content>x</Content></Phrase></Phrases></Library>")]
    [InlineData("t.xml", "<Library><Groups><Topic><Name>A</Name><Children><string>全部小类 </string></Children></Topic></Groups><Phrases><Phrase><Content>x</Content></Phrase></Phrases></Library>")]
    public void ImportsAreRefused(string name, string text)
    {
        var path = Path.Combine(Gui.Scratch(), name);
        File.WriteAllText(path, text);
        // Both calls sit inside Assert.Throws, so the refusal may come from reading or from
        // ValidateImport.
        Assert.Throws<InvalidDataException>(() => Library.ValidateImport(LibraryTransfer.Read(path).Data, name));
    }

    [Fact]
    public void CategoryNamesMustBeNewAndNotReserved()
    {
        var library = Library.Fresh();
        // 分销问题 gets its own 订单物流 with a phrase, so the later sub-category rename inside 自营问题 must
        // not touch it.
        library.Phrases.Add(new Phrase { Group = "分销问题", Category = "订单物流", Content = "同名小类" });
        library.AddSub("分销问题", "订单物流");
        // Adding and renaming refuse blank, reserved and repeated names.
        foreach (var name in new[] { "", " ", "全部问题", "自营问题" })
        {
            Assert.Throws<InvalidOperationException>(() => library.AddGroup(name));
            Assert.Throws<InvalidOperationException>(() => library.Rename("分销问题", null, name));
        }
        foreach (var name in new[] { "", " ", "全部小类", "商品咨询" })
        {
            Assert.Throws<InvalidOperationException>(() => library.AddSub("自营问题", name));
            Assert.Throws<InvalidOperationException>(() => library.Rename("自营问题", "订单物流", name));
        }
        // Renaming a category to its own name counts as a repeat.
        Assert.Throws<InvalidOperationException>(() => library.Rename("分销问题", null, "分销问题"));

        // Renames retag the phrases, a sub-category only inside its own major category.
        library.Rename("自营问题", null, "自营");
        library.Rename("自营", "订单物流", "物流");
        Assert.Equal(new[] { "自营/商品咨询", "自营/物流", "自营/售后处理" }, library.Phrases.Take(3).Select(p => p.Group + "/" + p.Category));
        // The 分销问题 phrase in 订单物流 keeps its sub-category after 自营's 订单物流 becomes 物流.
        Assert.Equal("分销问题/订单物流", library.Phrases[6].Group + "/" + library.Phrases[6].Category);
        Assert.Equal(new[] { "商品咨询", "物流", "售后处理" }, library.Groups[0].Children);
    }

    [Fact]
    public void RemoveCategoryNeedsADestinationOutsideWhatIsRemoved()
    {
        var library = Library.Fresh();
        library.AddGroup("空大类");
        library.AddSub("空大类", "空小类");
        Func<string, string, CategoryChoice> to = (g, s) => new CategoryChoice { Group = g, Sub = s };
        // Refused: no destination, a sub-category missing from its group, a missing group, and the
        // sub-category being removed.
        foreach (var refused in new[] { null, to("分销问题", "不存在"), to("不存在", "佣金结算"), to("自营问题", "商品咨询") })
            Assert.Throws<InvalidOperationException>(() => library.RemoveCategory("自营问题", "商品咨询", refused));
        // Removing all of 自营问题 cannot send its phrases into one of its own sub-categories.
        Assert.Throws<InvalidOperationException>(() => library.RemoveCategory("自营问题", null, to("自营问题", "订单物流")));
        // Failed removals change nothing: the six seeded sub-categories plus 空小类 still total 7.
        Assert.Equal(7, library.Groups.Sum(g => g.Children.Count));

        // An empty sub-category can go with a null destination.
        library.RemoveCategory("空大类", "空小类", null);
        library.RemoveCategory("自营问题", "商品咨询", to("自营问题", "订单物流"));
        library.RemoveCategory("自营问题", null, to("分销问题", "佣金结算"));
        // 自营问题 is gone, 分销问题 keeps its three sub-categories and 空大类 stays though empty; 佣金结算
        // gathers 4 phrases.
        Assert.Equal(new[] { "分销问题:入驻合作+佣金结算+推广素材", "空大类:" }, library.Groups.Select(g => g.Name + ":" + string.Join("+", g.Children)));
        Assert.Equal(4, library.Phrases.Count(p => p.Category == "佣金结算"));
    }

    [Fact]
    public void DeletedCategoryPhrasesFollowTheDestinationsLastSortOrder()
    {
        var dir = Gui.Scratch();
        var seed = Library.Fresh();
        seed.Phrases[4].SortOrder = 7;
        seed.Phrases.Add(new Phrase { Group = "自营问题", Category = "商品咨询", Content = "第二条", SortOrder = 1 });
        seed.Phrases.Add(new Phrase { Group = "分销问题", Category = "佣金结算", Content = "第三条", SortOrder = 2 });
        seed.Normalize();
        new Store(dir).Save(seed);
        Gui.Run(delegate
        {
            // The window is opened over the folder the seed was saved to, so DeleteCategory works
            // on that data and saves back into it.
            using (var app = Gui.Window(dir))
            using (Gui.Answer(delegate (Form f)
            {
                // The handler acts only on the migration dialog and returns false for any other
                // form.
                if (f.Text != "删除类目并迁移话术") return false;
                var combo = Gui.Find<ComboBox>(f);
                combo.SelectedItem = combo.Items.Cast<CategoryChoice>().First(c => c.Sub == "佣金结算");
                // The click is queued with BeginInvoke rather than made inside the handler.
                f.BeginInvoke((MethodInvoker)delegate { Gui.Click(f, "迁移并删除"); });
                return true;
            }))
                Assert.True((bool)Gui.Call(app, "DeleteCategory", new CategoryChoice { Group = "自营问题", Sub = "商品咨询" }, app));
        });
        bool migrated;
        // With 佣金结算 holding SortOrder 7 and 2, the moved 商品咨询 phrases take 8 and 9, and the
        // destination's own phrases keep 7 and 2.
        var moved = new Store(dir).Load(out migrated).Phrases.Where(p => p.Category == "佣金结算").Select(p => p.Content.Substring(0, 3) + p.SortOrder);
        Assert.Equal(new[] { "您好，8", "麻烦您7", "第二条9", "第三条2" }, moved);
    }

    [Fact]
    public void PromotionWaitsForThresholdPinsInTheSameSubcategory()
    {
        var library = Library.Fresh();
        var first = new Phrase { Group = "分销问题", Category = "推广素材", Content = "一", Pinned = true };
        var second = new Phrase { Group = "分销问题", Category = "推广素材", Content = "二" };
        // 三 is pinned under 自营问题's 推广素材, so it does not count toward 分销问题's pins.
        library.Phrases.AddRange(new[] { first, second, new Phrase { Group = "自营问题", Category = "推广素材", Content = "三", Pinned = true } });
        library.Normalize();
        // One pin of a threshold of 2 leaves groups and children as seeded.
        library.PromoteCategory(first, 2);
        Assert.Equal(new[] { "自营问题", "分销问题" }, library.Groups.Select(g => g.Name));
        Assert.Equal("入驻合作", library.Groups[1].Children[0]);

        second.Pinned = true;
        // With two pins the group moves to the front, and 推广素材 moves to the front of its children.
        library.PromoteCategory(first, 2);
        Assert.Equal(new[] { "分销问题", "自营问题" }, library.Groups.Select(g => g.Name));
        Assert.Equal(new[] { "推广素材", "入驻合作", "佣金结算" }, library.Groups[0].Children);
    }

    [Theory]
    [InlineData("您好\n请问", "会员", "会员 · 您好")]
    [InlineData("  第一行\r\n第二行", " ", "第一行")]
    [InlineData("123456789012345678901234567890", null, "123456789012345678901234567890")]
    [InlineData("1234567890123456789012345678901", " 新 ", "新 · 123456789012345678901234567890…")]
    [InlineData(null, "", "")]
    public void TitleIsBadgeThenFirstLineCut(string content, string badge, string title)
    {
        Assert.Equal(title, Phrase.TitleFor(content, badge));
    }
}
