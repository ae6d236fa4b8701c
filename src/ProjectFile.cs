using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace BELNONEX
{
    /// <summary>
    /// A .belnonex project is a zip archive: project.json (the library, its cues pointing at their
    /// entries) and each distinct audio file once under audio/, bytes unchanged.
    /// </summary>
    public static class ProjectFile
    {
        public static void Save(string path, Library library, IProgress<int> progress)
        {
            // The copy takes the entry names, so the library passed in is not changed. Every file
            // is checked before anything is written.
            var copy = Store.Decode(Store.Encode(library));
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cue in copy.Decks.SelectMany(d => d.Cues).Where(c => c != null))
            {
                string source = Store.Resolve(cue);
                if (!File.Exists(source)) throw new FileNotFoundException("Не найден звук: " + cue.Title, source);
                string entry;
                if (!entries.TryGetValue(source, out entry)) entries[source] = entry = "audio/" + entries.Count + "-" + Path.GetFileName(source);
                cue.File = entry;
            }
            var sizes = entries.Keys.ToDictionary(f => f, f => new FileInfo(f).Length);
            long total = Math.Max(1, sizes.Values.Sum()), done = 0;
            // The archive is written beside the target and swapped in as Store.Atomic does, so a
            // failed save leaves the previous archive as it was, and a replaced one stays as .bak.
            string tmp = path + ".tmp";
            try
            {
                using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
                {
                    foreach (var item in entries)
                    {
                        zip.CreateEntryFromFile(item.Key, item.Value, CompressionLevel.Fastest);
                        done += sizes[item.Key]; if (progress != null) progress.Report((int)(done * 99 / total));
                    }
                    using (var writer = new StreamWriter(zip.CreateEntry("project.json").Open())) writer.Write(Store.Encode(copy));
                }
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
            }
            catch { File.Delete(tmp); throw; }
            if (progress != null) progress.Report(100);
        }

        /// <summary>
        /// Each audio entry is imported into the current library, so a project opens on another
        /// computer too.
        /// </summary>
        public static Library Open(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                var json = zip.GetEntry("project.json");
                if (json == null) throw new InvalidDataException("Это не проект DjRUS: нет project.json.");
                Library library;
                using (var reader = new StreamReader(json.Open())) library = Store.Decode(reader.ReadToEnd());
                var imported = new Dictionary<string, string>();
                foreach (var cue in library.Decks.SelectMany(d => d.Cues).Where(c => c != null))
                {
                    string file;
                    if (!imported.TryGetValue(cue.File, out file))
                    {
                        var entry = zip.GetEntry(cue.File);
                        if (entry == null) throw new FileNotFoundException("В проекте нет звука: " + cue.Title, cue.File);
                        string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(cue.File));
                        try { entry.ExtractToFile(tmp); imported[cue.File] = file = Store.Import(tmp); } finally { File.Delete(tmp); }
                    }
                    cue.File = file;
                }
                return library;
            }
        }
    }
}
