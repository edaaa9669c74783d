/*
 * Exercises storage, category editing, legacy conversion and panel placement end to end in a new
 * folder. It throws an exception named after the first failed check and prints one summary line
 * when all checks pass. Most steps reload from disk, so they test what survives a save, not just
 * what is in memory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

public class WindowChoice {
    public string Title = "";
    public IntPtr Handle;
    /// <summary>
    /// ToString gives the text shown when the object is displayed as a string, such as in a list.
    /// </summary>
    public override string ToString() { return Title; }
}
public class CategoryChoice {
    public string Group, Sub;
    public override string ToString() { return Group + " / " + Sub; }
}
public static class Tests {
    public static void Run(string root) {
        System.IO.Directory.CreateDirectory(root);
        // A GUID-named folder guarantees there are no earlier files, so the first Load must take
        // the defaults path.
        var path = System.IO.Path.Combine(root,
            "run-" + Guid.NewGuid().ToString("N"));
        var store = new Store(path);
        bool migrated;
        var library = store.Load(out migrated);
        if (library.Groups.Count != 2 || library.Phrases.Count != 6) throw new Exception("Defaults");
        library.Groups.Add(new Topic { Name = "新大类",
            Children = new List<string> { "空小类" }
        });
        store.Save(library);
        library = store.Load(out migrated);
        // A subcategory holding no phrases must still be present after a save and reload.
        if (!library.Groups.Any(g => g.Children.Contains("空小类"))) throw new Exception("Empty category persistence");
        var p = library.Phrases[0];
        p.Group = "新大类"; p.Category = "空小类";
        // Mixes Chinese text, a line break and XML special characters to check that they
        // round-trip. The second save found an existing file, so a .bak must now exist.
        p.Content = "中文\n第二行 & < >";
        store.Save(library);
        library = store.Load(out migrated);
        if (library.Phrases[0].Content != p.Content ||
            !System.IO.File.Exists(store.FilePath + ".bak")) throw new Exception("Atomic persistence");
        // A null subcategory renames the group itself. The phrase must follow both renames.
        library.Rename("新大类", null, "新大类改名");
        library.Rename("新大类改名", "空小类", "新小类");
        library.Normalize();
        if (library.Phrases[0].Group != "新大类改名" || library.Phrases[0].Category != "新小类") throw new Exception("Category rename references");
        library.AddGroup("其他大类");
        library.AddSub("其他大类", "接收小类");
        library.RemoveCategory("新大类改名", null,
            new CategoryChoice { Group = "其他大类",
                Sub = "接收小类" });
        library.Normalize();
        if (library.Phrases[0].Group != "其他大类" || library.Phrases[0].Category != "接收小类" || library.Groups.Any(g => g.Name == "新大类改名")) throw new Exception("Delete migration");
        bool rejected = false;
        // Removing a subcategory without a target while a phrase still uses it must throw
        // InvalidOperationException and leave the phrase where it was.
        try { library.RemoveCategory("其他大类", "接收小类", null); }
        catch (InvalidOperationException) { rejected = true; }
        if (!rejected || library.Phrases[0].Group != "其他大类") throw new Exception("Unsafe delete protection");
        store.Save(library);
        library = store.Load(out migrated);
        if (library.Phrases[0].Category != "接收小类") throw new Exception("Migration persistence");
        var oldRoot = System.IO.Path.Combine(path, "legacy");
        System.IO.Directory.CreateDirectory(oldRoot);
        using (var stream = System.IO.File.Create(
            System.IO.Path.Combine(oldRoot, "phrases.xml"))) {
            new System.Xml.Serialization.XmlSerializer(
                typeof(System.Collections.Generic.List<Phrase>)).Serialize(
                stream, new System.Collections.Generic.List<Phrase>
                { new Phrase { Category = "旧分类", Title = "旧话术",
                    Content = "保留正文" } });
        }
        var legacyStore = new Store(oldRoot);
        var legacy = legacyStore.Load(out migrated);
        // Besides the migrated flag and the kept content, the phrase must land in the 历史话术 group,
        // and the old phrases.xml must not be deleted.
        if (!migrated || legacy.Phrases.Single().Group != "历史话术" ||
            legacy.Phrases.Single().Content != "保留正文" ||
            !System.IO.File.Exists(
                System.IO.Path.Combine(oldRoot, "phrases.xml")))
            throw new Exception("Legacy migration");

        // A monitor to the left of the origin, with negative x, checks that placement works away
        // from the primary screen.
        var monitor = new System.Drawing.Rectangle(-1280, 0, 1280, 900);
        var owner = new System.Drawing.Rectangle(-850, 50, 400, 500);
        // With false the panel must start exactly at the owner's right edge, and with true it must
        // end exactly at the owner's left edge, with no margin on either side.
        if (App.Position(owner, monitor, new Size(356, 686), false).Left !=
                owner.Right ||
            App.Position(owner, monitor, new Size(356, 686), true).Right !=
                owner.Left)
            throw new Exception("Zero margin both sides");
        // When the owner fills the whole monitor there is no room beside it, and the panel must
        // still be kept inside the monitor.
        if (!monitor.Contains(App.Position(monitor, monitor,
                new Size(314, 608), false)))
            throw new Exception("Multi-monitor bounds");
        using (var app = new App(
            System.IO.Path.Combine(path, "ui"), true)) app.RunTests();
        Console.WriteLine("PASS defaults, empty categories, unicode persistence, backup, legacy migration, multi-monitor bounds");
    }
}
