/*
 * The rules under the emoji and sticker jobs: StickerLibrary's category rules and Normalize,
 * StickerStore's path and id containment and its refusal to hand over a missing original, and
 * what each platform's emoji tiles insert.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Each test builds its own library, or a store over a fresh folder from Gui.Scratch, so no test
/// sees another's categories or files.
/// </summary>
public class RulesMedia
{
    /// <summary>
    /// Two categories with one sticker each; the tests expect Categories to read 未分类, 售后, 新品 once
    /// this returns.
    /// </summary>
    static StickerLibrary Library()
    {
        var library = new StickerLibrary();
        library.Categories.AddRange(new[] { "售后", "新品" });
        library.Items.Add(new Sticker { Id = "a", Category = "售后" });
        library.Items.Add(new Sticker { Id = "b", Category = "新品" });
        return library;
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("  ")]
    [InlineData("全部")]
    [InlineData("全部表情包")]
    [InlineData("新品")]
    [InlineData("未分类")]
    public void BlankReservedOrRepeatedCategoryNamesAreRefused(string name)
    {
        var library = Library();
        // AddCategory and RenameCategory report a refused name by returning false, while renaming
        // or removing 未分类 throws instead.
        Assert.False(library.AddCategory(name));
        Assert.False(library.RenameCategory("售后", name));
        // A refused rename leaves both the list and every item's category as they were, so 售后's
        // item is untouched.
        Assert.Equal(new[] { "未分类", "售后", "新品" }, library.Categories);
        Assert.Equal(new[] { "售后", "新品" }, library.Items.Select(s => s.Category));
    }

    [Fact]
    public void UnclassifiedStaysAndRemovingACategoryMovesItsItemsThere()
    {
        var library = Library();
        Assert.Throws<InvalidOperationException>(() => library.RenameCategory("未分类", "其他"));
        Assert.Throws<InvalidOperationException>(() => library.RemoveCategory("未分类"));
        // Removing 售后 sends its item to 未分类, while item b keeps 新品.
        library.RemoveCategory("售后");
        Assert.Equal(new[] { "未分类", "新品" }, library.Categories);
        Assert.Equal(new[] { "未分类", "新品" }, library.Items.Select(s => s.Category));
    }

    [Fact]
    public void PromotingMovesAListedCategoryToTheFrontOnly()
    {
        var library = Library();
        // 新品 moves to index 0 and the rest keep their order; an unknown name changes nothing and
        // does not throw.
        library.PromoteStickerCategory("新品");
        library.PromoteStickerCategory("不存在");
        Assert.Equal(new[] { "新品", "未分类", "售后" }, library.Categories);
    }

    // Blank and reserved names go, names are trimmed and kept once, 未分类 comes back first, and every item's category is listed (blank ones become 未分类).
    [Fact]
    public void NormalizeCleansTheCategoryListAndTheItems()
    {
        var library = new StickerLibrary { Categories = new System.Collections.Generic.List<string> { " 售后 ", "", "全部", "售后", "全部表情包", null } };
        library.Items.Add(new Sticker { Category = " 新品 " });
        library.Items.Add(new Sticker { Category = "  " });
        // 新品 was never listed, yet it is added because an item uses it.
        library.Normalize();
        Assert.Equal(new[] { "未分类", "售后", "新品" }, library.Categories);
        Assert.Equal(new[] { "新品", "未分类" }, library.Items.Select(s => s.Category));
        // A null list is rebuilt: 售后 is lost because no item uses it, while 新品 comes back from the
        // item.
        library.Categories = null;
        library.Normalize();
        Assert.Equal(new[] { "未分类", "新品" }, library.Categories);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData(@"..\bad.png")]
    [InlineData("../bad.png")]
    [InlineData("sub/bad.png")]
    [InlineData("/etc/passwd")]
    public void OriginalsStayInTheirFolder(string file)
    {
        // Null, empty, parent-relative, subfolder and rooted names all throw, while a bare name
        // resolves under stickers/originals in the store's folder.
        var dir = Gui.Scratch();
        var store = new StickerStore(dir);
        Assert.Throws<InvalidDataException>(() => store.Original(file));
        Assert.Equal(Path.Combine(dir, "stickers", "originals", "ok.png"), store.Original("ok.png"));
        // One such entry fails the whole index.
        store.Save(new StickerLibrary { Items = { new Sticker { Id = new string('a', 64), File = file ?? "" } } });
        Assert.Throws<InvalidDataException>(() => store.Load());
    }

    /// <summary>
    /// The cases are wrong lengths, uppercase digits, a non-hex letter and a path prefix.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("abc")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("gaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    [InlineData("../aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    public void ThumbnailIdsAreSixtyFourLowercaseHexDigits(string id)
    {
        var store = new StickerStore(Gui.Scratch());
        Assert.Throws<InvalidDataException>(() => store.Thumb(id));
        // Sixteen hex digits padded with f to 64 characters; its thumbnail is that id plus .png in
        // ThumbDirectory.
        var good = "0123456789abcdef".PadRight(64, 'f');
        Assert.Equal(Path.Combine(store.ThumbDirectory, good + ".png"), store.Thumb(good));
    }

    [Fact]
    public void AMissingOriginalIsNotHandedOver()
    {
        var store = new StickerStore(Gui.Scratch());
        // Id and file name are well formed, yet nothing exists in the scratch folder, so each of
        // the three calls must throw FileNotFoundException.
        var gone = new Sticker { Id = new string('a', 64), File = new string('a', 64) + ".png" };
        Assert.Throws<FileNotFoundException>(() => store.FileForClipboard(gone));
        Assert.Throws<FileNotFoundException>(() => store.ImageBytes(gone));
        Assert.Throws<FileNotFoundException>(() => store.Bitmap(gone));
    }

    // A tile with InsertText pastes it, one without pastes its Emoji: the general set inserts the
    // emoji itself, each platform the bracketed code named by the tile.
    [Theory]
    [InlineData("通用表情", null)]
    [InlineData("微信表情", "[微笑]")]
    [InlineData("抖音表情", "[微笑]")]
    [InlineData("小红书表情", "[微笑R]")]
    public void EmojiTilesInsertTheEmojiOrThePlatformCode(string platform, string first)
    {
        // PlatformEmoji.Get is reached by name through Gui.Call and returns the tiles for one
        // platform name.
        var tiles = (System.Collections.Generic.List<MediaTile>)Gui.Call(Gui.Type("PlatformEmoji"), "Get", platform);
        Assert.Equal(first, tiles[0].InsertText);
        // Ids must be unique within one platform's tiles.
        Assert.Equal(tiles.Count, tiles.Select(t => t.Id).Distinct().Count());
        Assert.All(tiles, t => Assert.False(string.IsNullOrEmpty(t.Emoji)));
        if (first == null) Assert.All(tiles, t => Assert.Null(t.InsertText));
        else Assert.All(tiles, t => Assert.Equal("[" + t.Name.Split(' ')[0] + "]", t.InsertText));
    }
}
