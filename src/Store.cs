/*
 * Reads and writes the script library as XML in one folder. Load prefers the current file, then
 * falls back to converting the older phrase list and saving it straight away, and otherwise
 * returns fresh defaults without writing anything. Save writes a temporary file, forces it to
 * disk, then swaps it in and keeps the previous file as a .bak copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

public class Store {
    static readonly XmlSerializer Serializer =
        new XmlSerializer(typeof(Library));

    public readonly string DirectoryPath;
    public readonly string FilePath;

    public Store(string path) {
        DirectoryPath = path;
        FilePath = Path.Combine(path, "library-v3.xml");
    }

    public Library Load(out bool migrated) {
        migrated = false;
        if (File.Exists(FilePath)) {
            using (var stream = File.OpenRead(FilePath)) {
                var library = (Library)Serializer.Deserialize(stream);
                library.Normalize();
                return library;
            }
        }
        var old = Path.Combine(DirectoryPath, "phrases.xml");
        if (File.Exists(old)) {
            List<Phrase> legacy;
            using (var stream = File.OpenRead(old)) {
                legacy = (List<Phrase>)new XmlSerializer(typeof(List<Phrase>))
                    .Deserialize(stream);
            }
            var library = Library.Fresh();
            library.Phrases.Clear();
            library.Phrases.AddRange(legacy);
            library.Normalize();
            migrated = true;
            // Saving here means the next Load reads the new file. The old phrases.xml is left
            // where it is.
            Save(library);
            return library;
        }
        return Library.Fresh();
    }

    public void Save(Library library) {
        Directory.CreateDirectory(DirectoryPath);
        var temp = FilePath + ".tmp";
        try {
            using (var stream = new FileStream(temp, FileMode.Create,
                FileAccess.Write, FileShare.None)) {
                Serializer.Serialize(stream, library);
                stream.Flush(true);
            }
            if (File.Exists(FilePath)) {
                // File.Replace swaps the new file in and keeps the prior one as .bak. The first
                // save has nothing to replace, so it moves the file instead.
                File.Replace(temp, FilePath, FilePath + ".bak");
            } else File.Move(temp, FilePath);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
