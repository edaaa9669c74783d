/*
 * Reads and writes a phrase library as an .xlsx workbook with ZipArchive and XmlReader/XmlWriter.
 * Write produces a minimal one-sheet workbook with the columns of the CSV export, every cell an
 * inline string, and swaps it in through a temporary file as LibraryTransfer.Write does. Read takes
 * the first sheet of a workbook saved by Excel or LibreOffice, turns it into rows and hands them to
 * LibraryTransfer.ReadRows, so tables of both formats share the same columns and checks. Test
 * round-trips tricky content and reads a hand-built workbook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

public static class Spreadsheet
{
    const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    const string Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
    const string Doc = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Writes the header 大类, 小类, 标语, 标语颜色, 话术内容, 置顶 and one row per phrase, pinned
    /// phrases first in a stable order, to a uniquely named temporary file beside the target and
    /// swaps it in only after a full flush; the finally removes the temporary file whenever the swap
    /// did not happen.
    /// </summary>
    public static void Write(string path, Library data)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The archive writes its central directory when disposed and leaves the stream open,
                // so Flush(true) below covers the whole file.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    Part(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                        + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                    Part(zip, "_rels/.rels", "<Relationships xmlns=\"" + Rels + "\"><Relationship Id=\"rId1\" Type=\"" + Doc + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    Part(zip, "xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Doc + "\"><sheets><sheet name=\"话术\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                    Part(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + Rels + "\"><Relationship Id=\"rId1\" Type=\"" + Doc + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                    // Entitized newlines store carriage returns as character references, so CRLF
                    // inside content survives reading back instead of being normalized to LF.
                    using (var x = XmlWriter.Create(zip.CreateEntry("xl/worksheets/sheet1.xml").Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.Entitize, CloseOutput = true }))
                    {
                        x.WriteStartElement("worksheet", Main);
                        x.WriteStartElement("sheetData", Main);
                        var rows = new[] { new[] { "大类", "小类", "标语", "标语颜色", "话术内容", "置顶" } }
                            .Concat(data.Phrases.OrderByDescending(p => p.Pinned).Select(p => new[] { p.Group, p.Category, p.BadgeText, p.BadgeColor, p.Content, p.Pinned ? "是" : "否" }));
                        int n = 0;
                        foreach (var values in rows)
                        {
                            var number = (++n).ToString(CultureInfo.InvariantCulture);
                            x.WriteStartElement("row", Main); x.WriteAttributeString("r", number);
                            for (int i = 0; i < values.Length; i++)
                            {
                                x.WriteStartElement("c", Main); x.WriteAttributeString("r", (char)('A' + i) + number); x.WriteAttributeString("t", "inlineStr");
                                x.WriteStartElement("is", Main); x.WriteStartElement("t", Main); x.WriteAttributeString("xml", "space", null, "preserve");
                                x.WriteString(Escape(values[i])); x.WriteEndElement(); x.WriteEndElement(); x.WriteEndElement();
                            }
                            x.WriteEndElement();
                        }
                        x.WriteEndDocument();
                    }
                }
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so a first export moves the temporary
            // file into place instead.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Reads the first sheet, as listed in xl/workbook.xml, into rows: shared strings (rich-text runs
    /// joined, phonetic runs left out), inline strings, numbers and booleans, each cell placed by its
    /// reference so skipped cells stay empty. Blank rows are dropped and the rest padded to the header
    /// width before LibraryTransfer.ReadRows checks them. Example: a row with A2 and C2 only gives
    /// the cells A2, "" and C2.
    /// </summary>
    public static ImportData Read(string path)
    {
        var rows = new List<List<string>>();
        using (var stream = File.OpenRead(path))
        {
            ZipArchive zip;
            try { zip = new ZipArchive(stream, ZipArchiveMode.Read); }
            catch (InvalidDataException) { throw new InvalidDataException("这不是有效的 Excel 表格。"); }
            using (zip)
            {
                string id = null, sheet = null, strings = "xl/sharedStrings.xml";
                using (var x = Open(zip, "xl/workbook.xml"))
                    while (id == null && x.Read())
                        if (x.NodeType == XmlNodeType.Element && x.LocalName == "sheet") id = x.GetAttribute("id", Doc) ?? x.GetAttribute("id", "http://purl.oclc.org/ooxml/officeDocument/relationships") ?? "";
                if (id == null) throw new InvalidDataException("表格中没有工作表。");
                // Targets are relative to xl/, or to the package root when they start with "/".
                using (var x = Open(zip, "xl/_rels/workbook.xml.rels"))
                    while (x.Read())
                        if (x.NodeType == XmlNodeType.Element && x.LocalName == "Relationship")
                        {
                            var target = x.GetAttribute("Target") ?? "";
                            target = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                            if (x.GetAttribute("Id") == id) sheet = target;
                            else if ((x.GetAttribute("Type") ?? "").EndsWith("/sharedStrings")) strings = target;
                        }
                if (sheet == null || zip.GetEntry(sheet) == null) throw new InvalidDataException("表格中没有工作表。");
                var shared = new List<string>();
                if (zip.GetEntry(strings) != null)
                    using (var x = Open(zip, strings))
                        while (!x.EOF) if (x.NodeType == XmlNodeType.Element && x.LocalName == "si") shared.Add(Text(x)); else x.Read();
                // Each loop below stops on the end tag of the element it started on, or on the next
                // node when that element was empty, so the enclosing loop always moves on by itself.
                using (var x = Open(zip, sheet))
                    while (!x.EOF)
                    {
                        if (x.NodeType != XmlNodeType.Element || x.LocalName != "row") { x.Read(); continue; }
                        var row = new List<string>();
                        int depth = x.Depth, col = -1; string type = null;
                        x.Read();
                        while (x.Depth > depth)
                        {
                            if (x.NodeType != XmlNodeType.Element) x.Read();
                            else if (x.LocalName == "c") { col = Column(x.GetAttribute("r"), col + 1); type = x.GetAttribute("t"); x.Read(); }
                            else if (x.LocalName == "v") Set(row, col, Value(type, x.ReadElementContentAsString(), shared));
                            else if (x.LocalName == "is") Set(row, col, Text(x));
                            else x.Skip();
                        }
                        // Trailing blank cells are dropped, so a row of blank cells disappears and
                        // empty styled cells beyond the header do not make a row invalid.
                        while (row.Count > 0 && string.IsNullOrWhiteSpace(row[row.Count - 1])) row.RemoveAt(row.Count - 1);
                        if (row.Count > 0) rows.Add(row);
                        if (rows.Count > 100001) throw new InvalidDataException("单次最多导入 10 万条话术。");
                    }
            }
        }
        if (rows.Count == 0) throw new InvalidDataException("表格第一个工作表是空的。");
        foreach (var row in rows) while (row.Count < rows[0].Count) row.Add("");
        return LibraryTransfer.ReadRows(rows);
    }

    static void Part(ZipArchive zip, string name, string xml)
    {
        using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
    }
    static XmlReader Open(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        if (entry == null) throw new InvalidDataException("这不是有效的 Excel 表格。");
        return XmlReader.Create(entry.Open(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = true });
    }
    /// <summary>
    /// Joins the &lt;t&gt; texts of a shared or inline string, whether plain or split into rich-text
    /// runs, and skips phonetic runs (rPh), whose text is a reading guide rather than cell content.
    /// </summary>
    static string Text(XmlReader x)
    {
        var text = new StringBuilder();
        int depth = x.Depth;
        x.Read();
        while (x.Depth > depth)
            if (x.NodeType == XmlNodeType.Element && x.LocalName == "t") text.Append(x.ReadElementContentAsString());
            else if (x.NodeType == XmlNodeType.Element && x.LocalName == "rPh") x.Skip();
            else x.Read();
        return Unescape(text.ToString());
    }
    /// <summary>
    /// Numbers are shown with at most 15 significant digits as Excel does, so a stored
    /// 1.1000000000000001 reads as 1.1; booleans read as TRUE or FALSE.
    /// </summary>
    static string Value(string type, string v, List<string> shared)
    {
        int index; double number;
        if (type == "s") { if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out index) || index >= shared.Count) throw new InvalidDataException("Excel 表格中的文本已损坏。"); return shared[index]; }
        if (type == "b") return v.Trim() == "1" ? "TRUE" : "FALSE";
        if ((type == null || type == "n") && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number.ToString("G15", CultureInfo.InvariantCulture);
        return Unescape(v);
    }
    /// <summary>
    /// Turns a reference such as "C5" into the zero-based column 2; a cell without a reference takes
    /// the column after the previous one.
    /// </summary>
    static int Column(string reference, int next)
    {
        if (string.IsNullOrEmpty(reference)) return next;
        int col = 0;
        for (int i = 0; i < reference.Length && reference[i] >= 'A' && reference[i] <= 'Z'; i++)
            if ((col = col * 26 + reference[i] - 'A' + 1) > 16384) break;
        if (col < 1 || col > 16384) throw new InvalidDataException("Excel 表格中的单元格位置无效。");
        return col - 1;
    }
    static void Set(List<string> row, int col, string value) { while (row.Count <= col) row.Add(""); row[col] = value; }
    /// <summary>
    /// Excel stores characters XML cannot hold as _xHHHH_ and protects a literal "_xHHHH_" by
    /// writing its underscore as _x005F_; Escape does the same and Unescape reverses it, so
    /// "a_x0041_" is written as "a_x005F_x0041_" and read back unchanged.
    /// </summary>
    static string Escape(string s) { return Regex.Replace(s ?? "", @"_(?=x[0-9A-Fa-f]{4}_)|[\x00-\x08\x0B\x0C\x0E-\x1F\uFFFE\uFFFF]", m => "_x" + ((int)m.Value[0]).ToString("X4") + "_"); }
    static string Unescape(string s) { return s.IndexOf("_x", StringComparison.Ordinal) < 0 ? s : Regex.Replace(s, "_x([0-9A-Fa-f]{4})_", m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString()); }

    /// <summary>
    /// Runs the workbook checks inside dir and throws an Exception named after the first failed
    /// check.
    /// </summary>
    public static void Test(string dir)
    {
        var data = Library.Fresh();
        data.Groups.Add(new Topic { Name = "空大类", Children = new List<string> { "空小类" } });
        data.Phrases[3].Pinned = true;
        data.Phrases[0].Content = "第一行\r\n第二行,\"测试\"\n第三行";
        data.Phrases[1].Content = "=1+1";
        data.Phrases[2].Content = "\t@文本";
        data.Phrases[4].Content = "  前后空格  ";
        data.Phrases[5].Content = "字面 _x0041_ 与控制符\u0001";
        data.Phrases[5].BadgeText = "新品"; data.Phrases[5].BadgeColor = "#A1B2C3";
        data.Normalize();
        var path = Path.Combine(dir, "roundtrip.xlsx");
        // The second Write finds the first file, so it goes through File.Replace.
        Write(path, data); Write(path, data);
        if (Directory.GetFiles(dir, "roundtrip.xlsx.*.tmp").Length != 0) throw new Exception("Spreadsheet temporary file cleanup");
        // Titles and issue groups are not columns, and categories without phrases have no rows, so
        // only the columns are compared; the pinned phrase must come first.
        var expected = data.Phrases.OrderByDescending(p => p.Pinned).ToList();
        var imported = LibraryTransfer.Read(path);
        if (imported.Invalid != 0 || imported.Data.Phrases.Count != expected.Count || imported.Data.Phrases.Where((p, i) => p.Group != expected[i].Group || p.Category != expected[i].Category || p.Content != expected[i].Content
            || p.BadgeText != expected[i].BadgeText || p.BadgeColor != expected[i].BadgeColor || p.Pinned != expected[i].Pinned).Any() || !imported.Data.Phrases[0].Pinned) throw new Exception("Spreadsheet roundtrip");
        // The hand-built workbook lists sheet2 first, through an absolute target, and its sheet1 has
        // no content column, so reading the wrong sheet fails. Row 2 skips B2, row 3 is blank, row 4
        // ends before D4, and row 5 has content beyond the header.
        Action<string, string> build = (file, first) =>
        {
            using (var zip = new ZipArchive(new FileStream(file, FileMode.Create), ZipArchiveMode.Create))
            {
                Part(zip, "xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Doc + "\"><sheets><sheet name=\"一\" sheetId=\"1\" r:id=\"" + first + "\"/><sheet name=\"二\" sheetId=\"2\" r:id=\"rId1\"/></sheets></workbook>");
                Part(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + Rels + "\"><Relationship Id=\"rId1\" Type=\"" + Doc + "/worksheet\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId7\" Type=\"" + Doc + "/worksheet\" Target=\"/xl/worksheets/sheet2.xml\"/>"
                    + "<Relationship Id=\"rId9\" Type=\"" + Doc + "/sharedStrings\" Target=\"strings.xml\"/></Relationships>");
                Part(zip, "xl/strings.xml", "<sst xmlns=\"" + Main + "\"><si><t>大类</t></si><si><t>话术内容</t></si><si><r><rPr><b/></rPr><t>欢迎</t></r><r><t xml:space=\"preserve\">光临 </t></r><rPh sb=\"0\" eb=\"1\"><t>ヨミ</t></rPh></si><si><t>标语X</t></si><si><t>第一行_x000D_\n第二行</t></si></sst>");
                Part(zip, "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + Main + "\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>标题</t></is></c></row><row r=\"2\"><c r=\"A2\" t=\"inlineStr\"><is><t>内容</t></is></c></row></sheetData></worksheet>");
                Part(zip, "xl/worksheets/sheet2.xml", "<worksheet xmlns=\"" + Main + "\"><sheetData>"
                    + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"inlineStr\"><is><t>标语</t></is></c><c r=\"C1\" t=\"s\"><v>1</v></c><c r=\"D1\" t=\"inlineStr\"><is><t>置顶</t></is></c></row>"
                    + "<row r=\"2\"><c r=\"A2\" t=\"inlineStr\"><is><t>售前</t></is></c><c r=\"C2\" t=\"s\"><v>2</v></c><c r=\"D2\"><v>1</v></c></row>"
                    + "<row r=\"3\"><c r=\"A3\" s=\"1\"/><c r=\"C3\" t=\"inlineStr\"><is><t xml:space=\"preserve\"> </t></is></c></row>"
                    + "<row r=\"4\"><c r=\"B4\" t=\"s\"><v>3</v></c><c r=\"C4\" s=\"2\"><f>25/2</f><v>12.5</v></c><c r=\"D4\" t=\"b\"><v>0</v></c><c r=\"E4\" s=\"1\"/></row>"
                    + "<row r=\"5\"><c r=\"C5\" t=\"s\"><v>4</v></c></row><row r=\"6\"><c r=\"C6\" t=\"inlineStr\"><is><t>多余</t></is></c><c r=\"F6\" t=\"inlineStr\"><is><t>超出</t></is></c></row></sheetData></worksheet>");
            }
        };
        var built = Path.Combine(dir, "built.xlsx");
        build(built, "rId7");
        var read = Read(built);
        var q = read.Data.Phrases;
        if (read.Invalid != 1 || q.Count != 3 || q[0].Group != "售前" || q[0].BadgeText != "" || q[0].Content != "欢迎光临 " || !q[0].Pinned || q[1].Group != "导入话术" || q[1].BadgeText != "标语X"
            || q[1].Content != "12.5" || q[1].Pinned || q[2].Content != "第一行\r\n第二行") throw new Exception("Hand-built workbook");
        Func<string, bool> refused = file => { try { Read(file); return false; } catch (InvalidDataException) { return true; } };
        build(built, "rId1");
        if (!refused(built)) throw new Exception("Sheet without content column");
        File.WriteAllText(built, "大类,话术内容\n");
        if (!refused(built)) throw new Exception("File that is not a workbook");
        Console.WriteLine("PASS xlsx roundtrip with CRLF/quotes/formula-like/tab/spaces/badge/pinned order, shared/rich/inline/number cells, skipped and blank cells, first sheet, missing content column");
    }
}
