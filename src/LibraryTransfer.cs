/*
 * Moves a phrase library in and out of files and merges imported phrases into an existing library.
 * Read chooses a parser by extension: .xlsx goes to Spreadsheet, .csv goes through ParseCsv and
 * ReadRows, and anything else is deserialized as XML. Every import path trims names, rejects
 * reserved names through Prepare and counts rows without content as invalid. Merge uses Key to
 * decide which phrases already exist, and Write produces the same three formats through a
 * temporary file. Test chains these calls in round trips and throws on the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

public static class LibraryTransfer
{
    /// <summary>
    /// The size check runs before any parsing, so oversized files are refused whatever their
    /// format; a missing file makes FileInfo.Length throw FileNotFoundException.
    /// </summary>
    public static ImportData Read(string file)
    {
        if (new FileInfo(file).Length > 32 * 1024 * 1024) throw new InvalidDataException("文件超过 32 MB，请拆分后导入。");
        if (string.Equals(Path.GetExtension(file), ".xlsx", StringComparison.OrdinalIgnoreCase)) return Spreadsheet.Read(file);
        if (string.Equals(Path.GetExtension(file), ".csv", StringComparison.OrdinalIgnoreCase)) return ReadCsv(File.ReadAllText(file, new UTF8Encoding(false, true)));
        // Prohibiting DTDs makes the reader throw XmlException on any DOCTYPE, and the null
        // resolver keeps it from fetching outside resources; Test checks this with an external
        // entity declaration.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 };
        Library loaded;
        using (var reader = XmlReader.Create(file, settings))
        {
            reader.MoveToContent();
            // The root element name chooses the shape: either a full Library, or a bare phrase
            // list that is wrapped in a new Library. Any other root is refused before
            // deserializing.
            if (reader.LocalName == "Library") loaded = (Library)new XmlSerializer(typeof(Library)).Deserialize(reader);
            else if (reader.LocalName == "ArrayOfPhrase") loaded = new Library { Phrases = (List<Phrase>)new XmlSerializer(typeof(List<Phrase>)).Deserialize(reader) };
            else throw new InvalidDataException("这不是话术宝 XML 文件，请使用导出的 XML 或 CSV。");
        }
        // Elements absent from the file leave these lists null after deserialization, so they are
        // checked here rather than assumed.
        if (loaded == null || loaded.Groups == null || loaded.Phrases == null) throw new InvalidDataException("话术文件结构不完整。");
        if (loaded.Phrases.Count > 100000) throw new InvalidDataException("单次最多导入 10 万条话术。");
        // result holds the same Library instance, so the cleanup below changes what the caller
        // receives.
        var result = new ImportData { Data = loaded };
        loaded.Groups = loaded.Groups.Where(g => g != null && !string.IsNullOrWhiteSpace(g.Name)).ToList();
        foreach (var group in loaded.Groups)
        {
            group.Name = group.Name.Trim();
            if (group.Name == "全部问题") throw new InvalidDataException("大类不能命名为“全部问题”。");
            // Subcategories are trimmed before deduplication, so " A" and "A " collapse into one
            // entry; blank or null entries are dropped without being counted.
            group.Children = (group.Children ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct().ToList();
            if (group.Children.Contains("全部小类")) throw new InvalidDataException("小类不能命名为“全部小类”。");
        }
        var rows = new List<Phrase>();
        foreach (var item in loaded.Phrases)
        {
            // Null phrases and phrases with blank content are counted in Invalid and left out; the
            // rest go through Prepare, which can still throw and abort the whole import.
            if (item == null || string.IsNullOrWhiteSpace(item.Content)) { result.Invalid++; continue; }
            Prepare(item);
            rows.Add(item);
        }
        loaded.Phrases = rows;
        loaded.Normalize();
        return result;
    }

    /// <summary>
    /// Fills defaults for a blank group or category and checks the reserved names after trimming,
    /// so a padded reserved name is caught too; Index runs last so it sees the cleaned values.
    /// </summary>
    static void Prepare(Phrase p)
    {
        p.Title = (p.Title ?? "").Trim();
        p.Group = string.IsNullOrWhiteSpace(p.Group) ? "导入话术" : p.Group.Trim();
        p.Category = string.IsNullOrWhiteSpace(p.Category) ? "未分类" : p.Category.Trim();
        if (p.Group == "全部问题" || p.Category == "全部小类") throw new InvalidDataException("文件中使用了保留的分类名称。");
        p.Index();
    }
    /// <summary>
    /// Builds the dedup identity from group, category and content, each prefixed by its length, so
    /// "a"+"bc" gives "1:a2:bc…" and "ab"+"c" gives "2:ab1:c…" and the two cannot collide. Line
    /// endings are unified first and the title is left out, so phrases that differ only in title or
    /// in CRLF versus LF count as duplicates.
    /// </summary>
    public static string Key(Phrase p) { var values = new[] { p.Group, p.Category, p.Content.Replace("\r\n", "\n").Replace("\r", "\n") }; return string.Concat(values.Select(s => s.Length + ":" + s)); }
    public static MergeSummary Merge(Library destination, Library source)
    {
        // seen starts with every destination key and also receives each added key, so duplicates
        // inside the source itself are caught as well. Ordinal comparison means phrases differing
        // only in case stay distinct.
        var summary = new MergeSummary { Data = destination }; var seen = new HashSet<string>(destination.Phrases.Select(Key), StringComparer.Ordinal);
        foreach (var incoming in source.Groups)
        {
            // Groups match by exact name; a missing group is created empty and then filled with
            // the incoming subcategories, each new one counted once.
            var group = destination.Groups.FirstOrDefault(x => x.Name == incoming.Name); if (group == null) { group = new Topic { Name = incoming.Name }; destination.Groups.Add(group); summary.Groups++; }
            foreach (var child in incoming.Children) if (!group.Children.Contains(child)) { group.Children.Add(child); summary.Subcategories++; }
        }
        // Added phrases are cloned so the destination never shares Phrase objects with the source;
        // existing destination phrases are left untouched, which keeps their titles when a
        // duplicate arrives.
        foreach (var p in source.Phrases) if (!seen.Add(Key(p))) summary.Duplicates++; else { destination.Phrases.Add(p.Clone()); summary.Added++; }
        destination.Normalize(); return summary;
    }
    /// <summary>
    /// Writes to a uniquely named temporary file beside the target and swaps it in only after a
    /// full flush, so a failed export leaves any existing file unchanged; the finally removes the
    /// temporary file whenever the swap did not happen.
    /// </summary>
    public static void Write(string path, Library data, bool csv)
    {
        if (string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)) { Spreadsheet.Write(path, data); return; }
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew refuses to reuse an existing file, and both writers leave the stream open
            // so it can still be flushed to disk after they are disposed.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // In the XML branch, entitized newlines store carriage returns as character
                // references, so CRLF inside content survives reading back instead of being
                // normalized to LF.
                if (csv)
                {
                    // The byte-order mark lets spreadsheet programs detect UTF-8. Pinned phrases
                    // come first, and the sort is stable, so all other rows keep their order.
                    // Title and issue group are not written, so they are lost in a CSV round trip.
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(true), 4096, true))
                    {
                        writer.WriteLine("大类,小类,标语,标语颜色,话术内容,置顶");
                        foreach (var p in data.Phrases.OrderByDescending(p => p.Pinned))
                            writer.WriteLine(string.Join(",", new[] { p.Group, p.Category, p.BadgeText, p.BadgeColor, p.Content, p.Pinned ? "是" : "否" }.Select(CsvField)));
                        writer.Flush();
                    }
                }
                else using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, NewLineHandling = NewLineHandling.Entitize, CloseOutput = false })) { new XmlSerializer(typeof(Library)).Serialize(writer, data); writer.Flush(); }
                // Flush(true) pushes buffered data to disk before the swap below.
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so a first export moves the temporary
            // file into place instead.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// A cell starting with a tab or one of = + - @ gets an extra leading tab, so a spreadsheet
    /// shows text instead of a formula; every cell is then quoted, with inner quotes doubled.
    /// Example: =1+1 is written as a quoted tab followed by =1+1.
    /// </summary>
    static string CsvField(string s) { s = s ?? ""; if (s.Length > 0 && (s[0] == '\t' || "=+-@".IndexOf(s[0]) >= 0)) s = "\t" + s; return "\"" + s.Replace("\"", "\"\"") + "\""; }
    /// <summary>
    /// Undoes CsvField: a leading tab is removed only when the next character is a tab or one of =
    /// + - @, so content that itself began with a tab, written with two tabs, comes back with
    /// exactly one.
    /// </summary>
    static string CsvValue(string s) { if (s.Length > 1 && s[0] == '\t' && (s[1] == '\t' || "=+-@".IndexOf(s[1]) >= 0)) return s.Substring(1); return s; }
    /// <summary>
    /// Parses quoted CSV one character at a time, keeping line breaks inside quoted cells and
    /// dropping rows whose cells are all blank.
    /// </summary>
    public static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var value = new StringBuilder();
        // quoted means the parser is inside a quoted cell; closed means a quoted cell has just
        // ended, after which only spaces or tabs may come before the next comma or line break.
        bool quoted = false, closed = false;
        Action cell = () => { row.Add(CsvValue(value.ToString())); value.Clear(); closed = false; };
        Action line = () =>
        {
            cell();
            // Blank lines, and lines made only of whitespace cells, are skipped, so they never
            // reach ReadRows as invalid rows.
            if (row.Any(x => !string.IsNullOrWhiteSpace(x))) rows.Add(row);
            row = new List<string>();
        };
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Inside quotes, a doubled quote adds one quote and every other character, CR and LF
            // included, is kept. Outside quotes, a comma ends the cell, CR, LF or CRLF ends the
            // row, and a quote may only open an empty cell. Example: a,"x""y" gives the cells a
            // and x"y.
            if (quoted)
            {
                if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; } else { quoted = false; closed = true; } }
                else value.Append(c);
            }
            else if (c == ',') cell();
            else if (c == '\r' || c == '\n') { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; line(); if (rows.Count > 100001) throw new InvalidDataException("单次最多导入 10 万条。"); }
            else if (c == '"') { if (value.Length != 0 || closed) throw new InvalidDataException("CSV 引号格式不正确。"); quoted = true; }
            else
            {
                // Anything after a closing quote other than spaces or tabs is an error; the
                // allowed padding is skipped, as is a byte-order mark at the very start of the
                // text.
                if (closed && c != ' ' && c != '\t') throw new InvalidDataException("CSV 引号后存在多余内容。");
                if (closed || (i == 0 && c == '\ufeff')) continue;
                value.Append(c);
            }
        }
        if (quoted) throw new InvalidDataException("CSV 中有未闭合的引号。");
        // Flushes the last row when the text does not end with a line break; after a trailing
        // newline nothing is pending, so no empty row is added.
        if (value.Length > 0 || row.Count > 0 || closed) line();
        return rows;
    }
    public static ImportData ReadCsv(string text) => ReadRows(ParseCsv(text));
    public static ImportData ReadRows(List<List<string>> rows)
    {
        // The limit allows one header row plus 100000 phrases.
        if (rows.Count > 100001) throw new InvalidDataException("单次最多导入 10 万条话术。");
        if (rows.Count == 0) throw new InvalidDataException("CSV 文件为空。");
        var header = rows[0].Select(s => s.Trim()).ToList();
        // col returns the index of the first header cell that matches any alias, ignoring case, or
        // -1 when none does; only the content column is required.
        Func<string[], int> col = names => header.FindIndex(h => names.Any(n => string.Equals(n, h, StringComparison.OrdinalIgnoreCase)));
        int titleIx = col(new[] { "标题", "话术标题", "Title" }), contentIx = col(new[] { "话术内容", "话术", "短语", "正文", "内容", "Content" }), groupIx = col(new[] { "大类", "Group" }), catIx = col(new[] { "小类", "分类", "Category" }), pinIx = col(new[] { "置顶", "是否置顶", "Pinned" }), issueIx = col(new[] { "问题分组", "问题", "IssueGroup" }), badgeIx = col(new[] { "标语", "标签", "BadgeText" }), colorIx = col(new[] { "标语颜色", "颜色", "BadgeColor" });
        if (contentIx < 0) throw new InvalidDataException("表格第一行需包含“话术内容”列，不需要标题。");
        var result = new ImportData();
        foreach (var values in rows.Skip(1))
        {
            // A row whose cell count differs from the header's, or whose content is blank, is
            // counted as invalid; Prepare can still throw on reserved names and stop the import.
            if (values.Count != header.Count || string.IsNullOrWhiteSpace(values[contentIx])) { result.Invalid++; continue; }
            // Missing columns fall back to defaults; Pinned is true only for the listed yes-words,
            // compared case-insensitively after trimming.
            var p = new Phrase { Title = titleIx < 0 ? "" : values[titleIx], Content = values[contentIx], IssueGroup = issueIx < 0 ? "" : values[issueIx].Trim(),
                BadgeText = badgeIx < 0 ? "" : values[badgeIx].Trim(), BadgeColor = colorIx < 0 ? BadgeColors.Default : BadgeColors.Normalize(values[colorIx]),
                Group = groupIx < 0 ? "导入话术" : values[groupIx], Category = catIx < 0 ? "未分类" : values[catIx], Pinned = pinIx >= 0 && new[] { "是", "置顶", "1", "true", "yes", "y" }.Contains(values[pinIx].Trim(), StringComparer.OrdinalIgnoreCase) };
            Prepare(p); result.Data.Phrases.Add(p);
        }
        result.Data.Normalize();
        return result;
    }

    /// <summary>
    /// Runs the import and export checks in order inside dir and throws an Exception named after
    /// the first failed check; later steps reuse data built by earlier ones.
    /// </summary>
    public static void Test(string dir)
    {
        var csv = ReadCsv("大类,小类,话术内容,置顶\n自营问题,接待,您好，请问有什么可以帮您,是\n");
        if (csv.Data.Phrases.Count != 1 || csv.Data.Phrases[0].Title != "" || !csv.Data.Phrases[0].Pinned) throw new Exception("Content-only table import");
        var contentOnly = ReadCsv("话术内容\n不需要填写标题也能导入\n");
        if (contentOnly.Data.Phrases.Count != 1) throw new Exception("Single content column import");
        var duplicateDestination = csv.Data.Clone();
        duplicateDestination.Phrases[0].Title = "旧版标题";
        // Merging a copy of the same data must add nothing and keep the destination's changed
        // title, because Key ignores titles.
        if (Merge(duplicateDestination, csv.Data).Added != 0 || duplicateDestination.Phrases[0].Title != "旧版标题") throw new Exception("Legacy title should not create duplicate content");
        var data = Library.Fresh();
        data.Groups.Add(new Topic { Name = "空大类", Children = new List<string> { "空小类" } });
        data.Phrases[0].Pinned = true;
        data.Phrases[0].Title = "含,逗号\"引号";
        data.Phrases[0].Content = "第一行\r\n第二行,\"测试\"";
        data.Phrases[1].Content = "=1+1";
        data.Phrases[2].Content = "\t@文本";
        foreach (var asCsv in new[] { false, true })
        {
            var path = Path.Combine(dir, asCsv ? "roundtrip.csv" : "roundtrip.xml");
            Write(path, data, asCsv);
            var imported = Read(path);
            // Titles are compared only for XML, because CSV export does not write them.
            if (imported.Data.Phrases.Count != data.Phrases.Count || imported.Data.Phrases.Where((p, i) => p.Content != data.Phrases[i].Content || (!asCsv && p.Title != data.Phrases[i].Title) || p.Pinned != data.Phrases[i].Pinned).Any()) throw new Exception("Import/export roundtrip");
            if (!asCsv && !imported.Data.Groups.Any(g => g.Children.Contains("空小类"))) throw new Exception("Empty category export");
            var target = data.Clone();
            var summary = Merge(target, imported.Data);
            if (summary.Added != 0 || summary.Duplicates != 6) throw new Exception("Deduplication");
        }
        var invalid = ReadCsv("标题,话术内容\n空,\n有效,正文\n");
        if (invalid.Invalid != 1 || invalid.Data.Phrases.Count != 1) throw new Exception("Invalid row count");
        bool failed = false; try { ParseCsv("标题,话术内容\na,\"未闭合"); } catch (InvalidDataException) { failed = true; }
        if (!failed) throw new Exception("Malformed CSV");
        var unsafeXml = Path.Combine(dir, "unsafe.xml");
        File.WriteAllText(unsafeXml, "<!DOCTYPE Library [<!ENTITY x SYSTEM 'file:///does-not-exist'>]><Library>&x;</Library>");
        // The DTD may surface as an XmlException from the reader or wrapped in an
        // InvalidOperationException by the serializer, so either type counts as rejection.
        failed = false; try { Read(unsafeXml); } catch (InvalidOperationException) { failed = true; } catch (XmlException) { failed = true; }
        if (!failed) throw new Exception("DTD should be rejected");
        Console.WriteLine("PASS XML/CSV roundtrip, quotes/newlines, duplicates, empty categories, invalid rows, XML DTD rejection");
    }
}

/// <summary>
/// What a read produced: the library built from the file, and how many rows were left out.
/// </summary>
public class ImportData { public Library Data = new Library(); public int Invalid; }
/// <summary>
/// Counts from Merge, with Data the destination library the phrases were merged into.
/// </summary>
public class MergeSummary { public int Groups, Subcategories, Duplicates, Added; public Library Data; }
