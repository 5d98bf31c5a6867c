/*
 * Moves a user's scene profile, a fixed set of named files, from an older directory into a
 * per-user data folder, in a way that can resume after a crash. Prepare holds an exclusive lock
 * file for the whole call. It then does one of three things: resumes an existing journal through
 * Recover, returns a target that already has content, or picks the first legacy directory that
 * holds a profile. For that directory it snapshots and validates the files with ReadProfile,
 * writes a journal of names, sizes and SHA-256 hashes, and calls Recover. Recover builds a staging
 * folder named after the journal id, checks it against the journal with Match, moves it onto the
 * target and deletes the journal last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace DesktopFir
{
    internal static class CustomerSceneStorage
    {
        /// <summary>
        /// The only files that form a profile. Staging and target folders that contain any other
        /// entry are rejected. The array order sets the order of snapshots and of the journal's
        /// file elements, and the journal may list at most this many files.
        /// </summary>
        private static readonly string[] Names = new string[]
        {
            "scene.xml",
            "trees.xml",
            "desktop-snow.xml",
            "active-tree-origin.xml",
            ".rendano-space-template.applied",
            ".rendano-initial-snow.pending"
        };

        /// <summary>
        /// A 64 MiB cap for the scene, library and snow files and for every size recorded in the
        /// journal. ReadProfile applies smaller caps to the origin and marker files.
        /// </summary>
        private const long Limit = 64L * 1024L * 1024L;

        /// <summary>
        /// The destination is a fixed two-level subfolder of local application data. It throws if
        /// the platform reports no such folder, so no relative path is ever produced.
        /// </summary>
        internal static string CurrentUserDirectory
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(root))
                {
                    throw new IOException("Не найдена пользовательская папка данных СНЕЖНО.");
                }
                return Path.Combine(root, "Rendano", "UserData");
            }
        }

        /// <summary>
        /// Builds candidate source directories in priority order: the application directory, then
        /// InstallLocation from an uninstall key under HKCU in the 64-bit and 32-bit views, then a
        /// Programs subfolder of local application data. Prepare migrates only the first candidate
        /// that has a profile. No checkpoint callback is passed.
        /// </summary>
        internal static string Resolve(string applicationDirectory)
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root))
            {
                throw new IOException("Не найдена пользовательская папка данных СНЕЖНО.");
            }

            var candidates = new List<string> { applicationDirectory };
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // Any of the four caught exceptions just skips that registry view. Both views can
                // return the same path; the duplicate is harmless because Prepare stops at the
                // first candidate it migrates. Environment names are not expanded, so a value such
                // as "%X%\dir" is not rooted and Prepare skips it.
                try
                {
                    using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    using (RegistryKey key = hive.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{C391D0EB-5C7C-43C1-B29B-4700361CBB10}_is1",
                        false))
                    {
                        string location = key == null ? null : key.GetValue(
                            "InstallLocation", null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                        if (!string.IsNullOrWhiteSpace(location))
                        {
                            candidates.Add(location);
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (System.Security.SecurityException)
                {
                }
                catch (IOException)
                {
                }
                catch (ArgumentException)
                {
                }
            }
            candidates.Add(Path.Combine(root, "Programs", "Rendano"));
            return Prepare(CurrentUserDirectory, candidates, null);
        }

        /// <summary>
        /// Returns a normalized absolute path with trailing separators removed, so ordinal
        /// case-insensitive comparisons between source and target are consistent. Example:
        /// "C:\Data\" becomes "C:\Data" (length 7), which is longer than the trimmed root "C:"
        /// (length 2) and is accepted. "C:\" trims to "C:", has the same length as its root, and is
        /// rejected.
        /// </summary>
        private static string Full(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            {
                throw new IOException("Требуется абсолютная папка данных.");
            }
            string value = Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (value.Length <= Path.GetPathRoot(value).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length)
            {
                throw new IOException("Корень диска не является папкой данных.");
            }
            return value;
        }

        /// <summary>
        /// Walks from the path up to its root and throws on the first existing component that
        /// carries the reparse-point attribute. Components that do not exist yet are skipped, so
        /// the method can be called before a folder is created.
        /// </summary>
        private static void NoReparse(string path)
        {
            for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Перенос через ссылку или junction остановлен: " + current);
                }
                string parent = Path.GetDirectoryName(current);
                // Stops at the root, where GetDirectoryName returns the same string; a null result
                // ends the loop through the for condition instead.
                if (parent == current)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// An in-memory copy of one profile file. Staged copies are written from Bytes, not re-read
        /// from the source, so what gets written is exactly what was validated and hashed.
        /// </summary>
        private sealed class Snapshot
        {
            internal string Name;
            internal byte[] Bytes;
            internal string Hash;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, the same form Recover requires for journal sha256
        /// attributes.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Parses with DTDs prohibited, no external resolver, and a character cap. A document over
        /// the cap raises an XmlException instead of being loaded.
        /// </summary>
        private static XElement Xml(byte[] bytes, long limit)
        {
            using (MemoryStream memory = new MemoryStream(bytes, false))
            using (XmlReader reader = XmlReader.Create(memory, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = limit
            }))
            {
                return XElement.Load(reader);
            }
        }

        /// <summary>
        /// Requires every toy element to come back as an item, so a scene that would load with
        /// decorations silently lost aborts the migration. It also allows at most one snowCover,
        /// and parses the startup snow cover when one is present.
        /// </summary>
        private static void CheckScene(XElement fir)
        {
            Scene scene = Scene.ReadElement(fir);
            if (scene.Items.Count != fir.Elements("toy").Count())
            {
                throw new InvalidDataException("Не все украшения композиции удалось прочитать. Исходные файлы сохранены.");
            }
            if (fir.Elements("snowCover").Count() > 1)
            {
                throw new InvalidDataException("Повторяющийся снежный покров.");
            }
            if (scene.StartupSnowCover != null)
            {
                TreeLibrary.ReadSnow(scene.StartupSnowCover, scene);
            }
        }

        /// <summary>
        /// A marker must have the expected root name, version "1", an id that is a 32-digit GUID in
        /// "N" form, and no child elements.
        /// </summary>
        private static void Marker(XElement xml, string expected)
        {
            Guid id;
            if (xml.Name != expected || (string)xml.Attribute("version") != "1"
                || !Guid.TryParseExact((string)xml.Attribute("id"), "N", out id)
                || xml.HasElements)
            {
                throw new InvalidDataException("Не удалось проверить маркер шаблона. Исходные файлы сохранены.");
            }
        }

        /// <summary>
        /// Returns snapshots of the profile files that are present, in Names order, or an empty
        /// list when there are none. Every handle stays open with FileShare.Read until all
        /// validation is done, so no other writer can change a file between reading and checking. A
        /// pending template marker aborts the read.
        /// </summary>
        private static List<Snapshot> ReadProfile(string directory)
        {
            NoReparse(directory);
            string pending = Path.Combine(directory, ".rendano-space-template.pending");
            if (File.Exists(pending) || Directory.Exists(pending))
            {
                throw new IOException("В прежней папке не завершено применение шаблона. Перенос остановлен; завершите восстановление в прежней версии. Файлы не изменены.");
            }
            List<Snapshot> files = new List<Snapshot>();
            List<FileStream> handles = new List<FileStream>();
            try
            {
                foreach (string name in Names)
                {
                    string path = Path.Combine(directory, name);
                    if (Directory.Exists(path))
                    {
                        throw new IOException("Путь данных занят папкой: " + name);
                    }
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    NoReparse(path);
                    FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    handles.Add(stream);
                    // Size caps: 16 KiB for the origin file, 4 KiB for each marker, Limit for the
                    // rest. A zero-length file is rejected.
                    long max = name == "active-tree-origin.xml" ? 16L * 1024L
                        : name == ".rendano-space-template.applied" || name == ".rendano-initial-snow.pending"
                            ? 4L * 1024L : Limit;
                    if (stream.Length < 1L || stream.Length > max)
                    {
                        throw new InvalidDataException("Недопустимый размер файла: " + name);
                    }
                    // Limit is well under int.MaxValue, so this checked cast cannot overflow once
                    // the size check has passed.
                    byte[] bytes = new byte[checked((int)stream.Length)];
                    int offset = 0, read;
                    while (offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                    // Reading fewer bytes than Length, or finding more bytes afterwards, means the
                    // file changed size while it was being read.
                    if (offset != bytes.Length || stream.ReadByte() != -1)
                    {
                        throw new IOException("Файл изменился во время чтения: " + name);
                    }
                    files.Add(new Snapshot { Name = name, Bytes = bytes, Hash = Hash(bytes) });
                }

                foreach (Snapshot file in files)
                {
                    // The origin file's parse cap is 4096 characters, tighter than its 16 KiB byte
                    // cap.
                    XElement xml = Xml(file.Bytes, file.Name == "active-tree-origin.xml" ? 4096L : Limit);
                    if (file.Name == "scene.xml")
                    {
                        CheckScene(xml);
                    }
                    else if (file.Name == "trees.xml")
                    {
                        if (xml.Name != "trees") throw new InvalidDataException("Некорректная библиотека ёлок.");
                        // The library is built from the on-disk path, not from the snapshot bytes.
                        // This works because the open handle still allows readers.
                        TreeLibrary library = new TreeLibrary(Path.Combine(directory, file.Name));
                        TreeLibrary.Entry[] entries = library.Entries.ToArray();
                        // Each tree element must yield an entry, and entry ids must be distinct
                        // GUIDs. A non-GUID id makes Guid.Parse throw instead of passing.
                        if (entries.Length != xml.Elements("tree").Count()
                            || entries.Select(e => Guid.Parse(e.Id)).Distinct().Count() != entries.Length)
                        {
                            throw new InvalidDataException("Не все записи библиотеки удалось прочитать. Исходная библиотека сохранена.");
                        }
                        foreach (TreeLibrary.Entry entry in entries)
                        {
                            CheckScene(entry.Data.Element("fir"));
                            FirSnow.Accumulation accumulation;
                            TreeLibrary.ReadDesign(entry, out accumulation);
                        }
                    }
                    else if (file.Name == "desktop-snow.xml")
                    {
                        // Only whether this call succeeds matters; its result is discarded.
                        DesktopSnowSettings.Read(Path.Combine(directory, file.Name));
                    }
                    else if (file.Name == "active-tree-origin.xml")
                    {
                        if (xml.Name != "tree" || xml.HasElements)
                            throw new InvalidDataException("Некорректные сведения об исходной ёлке.");
                    }
                    else
                    {
                        Marker(xml, file.Name == ".rendano-space-template.applied"
                            ? "spaceTemplateApplied" : "initialSnowPending");
                    }
                }
                Snapshot applied = files.Find(f => f.Name == ".rendano-space-template.applied");
                Snapshot snowPending = files.Find(f => f.Name == ".rendano-initial-snow.pending");
                // Cross-file rules. An applied marker requires all three data files. A
                // snow-pending marker requires an applied marker with the same id. A profile made
                // only of markers or an origin file is rejected.
                if (applied != null
                    && new[] { "scene.xml", "trees.xml", "desktop-snow.xml" }.Any(n => !files.Any(f => f.Name == n)))
                {
                    throw new InvalidDataException("Шаблон отмечен применённым, но его данные неполны.");
                }
                if (snowPending != null && (applied == null
                    || (string)Xml(snowPending.Bytes, 4096L).Attribute("id")
                        != (string)Xml(applied.Bytes, 4096L).Attribute("id")))
                {
                    throw new InvalidDataException("Не совпадают маркеры начального снега.");
                }
                if (files.Count > 0 && !files.Any(f =>
                    f.Name == "scene.xml" || f.Name == "trees.xml" || f.Name == "desktop-snow.xml"))
                {
                    throw new InvalidDataException("Отсутствуют данные композиции для переноса.");
                }
                return files;
            }
            finally
            {
                foreach (FileStream stream in handles) stream.Dispose();
            }
        }

        /// <summary>
        /// CreateNew fails if the file already exists, so nothing is overwritten. Flush(true)
        /// forces the bytes to disk before the handle closes.
        /// </summary>
        private static void WriteNew(string path, byte[] bytes)
        {
            using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        /// <summary>
        /// Also counts the pending template marker, so a folder that has only that marker reaches
        /// ReadProfile and fails there instead of being skipped.
        /// </summary>
        private static bool HasProfile(string directory)
        {
            return Names.Concat(new[] { ".rendano-space-template.pending" }).Any(n =>
                File.Exists(Path.Combine(directory, n)) || Directory.Exists(Path.Combine(directory, n)));
        }

        /// <summary>
        /// Requires the snapshots and the journal to hold the same set of (name, hash, size)
        /// entries: equal counts, and every file matching some element. Names are unique on both
        /// sides, so this amounts to set equality.
        /// </summary>
        private static void Match(List<Snapshot> files, XElement journal)
        {
            XElement[] expected = journal.Elements("file").ToArray();
            if (files.Count != expected.Length || files.Any(f => !expected.Any(e =>
                (string)e.Attribute("name") == f.Name
                && (string)e.Attribute("sha256") == f.Hash
                && (long)e.Attribute("size") == f.Bytes.LongLength)))
            {
                throw new IOException("Проверенные данные переноса изменились. Исходные файлы не перезаписаны.");
            }
        }

        /// <summary>
        /// Finishes the migration described by the journal and returns the target. It is written so
        /// that a run interrupted at any point can be repeated: every step either checks existing
        /// state or can be done again.
        /// </summary>
        private static string Recover(string target, string pending, Action<string> checkpoint)
        {
            NoReparse(pending);
            byte[] journalBytes;
            using (FileStream stream = new FileStream(pending, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 1L || stream.Length > 16L * 1024L)
                    throw new InvalidDataException("Некорректный журнал переноса.");
                journalBytes = new byte[checked((int)stream.Length)];
                int offset = 0, read;
                while (offset < journalBytes.Length && (read = stream.Read(journalBytes, offset,
                    journalBytes.Length - offset)) > 0)
                    offset += read;
                if (offset != journalBytes.Length)
                    throw new IOException("Не удалось прочитать журнал переноса.");
            }
            XElement journal = Xml(journalBytes, 16L * 1024L);
            Guid migration;
            XElement[] expectedFiles = journal.Elements("file").ToArray();
            // The journal needs root customerDataMigration, version "1", an "N" GUID id, between 1
            // and Names.Length file elements, no other children and no duplicate names.
            if (journal.Name != "customerDataMigration" || (string)journal.Attribute("version") != "1"
                || !Guid.TryParseExact((string)journal.Attribute("id"), "N", out migration)
                || expectedFiles.Length < 1 || expectedFiles.Length > Names.Length
                || journal.Elements().Count() != expectedFiles.Length
                || expectedFiles.Select(e => (string)e.Attribute("name")).Distinct().Count() != expectedFiles.Length)
                throw new InvalidDataException("Некорректный журнал переноса.");
            foreach (XElement expected in expectedFiles)
            {
                string hash = (string)expected.Attribute("sha256");
                long size;
                // Each entry must name a profile file, carry 64 lowercase hex characters as its
                // hash, and give a size from 1 to Limit.
                if (!Names.Contains((string)expected.Attribute("name")) || hash == null || hash.Length != 64
                    || !hash.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                    || !long.TryParse((string)expected.Attribute("size"), out size) || size < 1L
                    || size > Limit)
                    throw new InvalidDataException("Некорректные файлы в журнале переноса.");
            }

            // For example, C:\Users\x\AppData\Local\Rendano\UserData.staging-<32 hex>. The name is
            // tied to this journal, so a resumed run finds the same staging folder.
            string stage = target + ".staging-" + migration.ToString("N");
            NoReparse(target);
            NoReparse(stage);
            // A non-empty target means an earlier run already moved staging into place but stopped
            // before deleting the journal. That target is accepted only if it holds profile files
            // exactly matching the journal.
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            {
                if (Directory.EnumerateFileSystemEntries(target).Any(p => !Names.Contains(Path.GetFileName(p))))
                    throw new IOException("UserData уже содержит другие файлы; объединение запрещено.");
                Match(ReadProfile(target), journal);
                File.Delete(pending);
                return target;
            }
            if (File.Exists(target)) throw new IOException("Путь UserData занят файлом.");
            // A resumed run reuses the existing staging folder, which may hold only profile file
            // names.
            if (!Directory.Exists(stage)) Directory.CreateDirectory(stage);
            if (Directory.EnumerateFileSystemEntries(stage).Any(p => !Names.Contains(Path.GetFileName(p))))
                throw new IOException("В папке переноса обнаружены посторонние данные.");

            string rawSource = (string)journal.Attribute("source");
            // Full throws if the source attribute is missing or not rooted.
            string source = Full(rawSource);
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Некорректный источник переноса.");
            // If the source is gone, the staged copies alone must be complete. If it still exists,
            // it must still match the journal, and staging is refreshed from the new snapshot.
            bool sourceExists = Directory.Exists(source);
            List<Snapshot> profile = null;
            if (sourceExists)
            {
                profile = ReadProfile(source);
                Match(profile, journal);
            }
            bool complete = expectedFiles.All(e => File.Exists(Path.Combine(stage, (string)e.Attribute("name"))));
            if (!complete || profile != null)
            {
                if (profile == null)
                    throw new IOException("Не сохранились все проверенные данные переноса. Исходные файлы не изменены.");
                foreach (Snapshot file in profile)
                {
                    string output = Path.Combine(stage, file.Name);
                    // Files written by an earlier attempt are kept when they equal the snapshot;
                    // any other staged copy is written again. The Match call below verifies
                    // them together with the new ones.
                    if (File.Exists(output) && Hash(File.ReadAllBytes(output)) != file.Hash) File.Delete(output);
                    if (!File.Exists(output)) WriteNew(output, file.Bytes);
                    // The checkpoint callback receives a label for each stage reached; Resolve
                    // passes null.
                    if (checkpoint != null) checkpoint("copied:" + file.Name);
                }
            }
            Match(ReadProfile(stage), journal);
            if (checkpoint != null) checkpoint("before-commit");
            // Directory.Delete without recursion removes only an empty folder. A non-empty target
            // already returned above, and Directory.Move needs the target name to be free.
            if (Directory.Exists(target)) Directory.Delete(target, false);
            Directory.Move(stage, target);
            if (checkpoint != null) checkpoint("after-commit");
            // The journal is deleted last. A crash before this line leaves it in place, so the
            // next Prepare goes through Recover and the populated-target branch.
            File.Delete(pending);
            return target;
        }

        /// <summary>
        /// The entry point for migration. It returns the absolute target folder, creating it empty
        /// when no legacy directory holds a profile.
        /// </summary>
        internal static string Prepare(string destination, IEnumerable<string> legacyDirectories,
            Action<string> checkpoint)
        {
            string target = Full(destination);
            string parent = Path.GetDirectoryName(target);
            NoReparse(target);
            Directory.CreateDirectory(parent);
            string pending = target + ".migration.pending";
            string locked = target + ".migration.lock";
            NoReparse(locked);
            // The lock file is held with FileShare.None for the whole call, so a second concurrent
            // caller fails with an IOException while opening it. The lock file is never deleted.
            using (new FileStream(locked, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                if (Directory.Exists(pending)) throw new IOException("Путь журнала переноса занят папкой.");
                if (File.Exists(pending)) return Recover(target, pending, checkpoint);
                if (File.Exists(target)) throw new IOException("Путь UserData занят файлом.");
                // A target that already has content is returned without migrating. An empty
                // existing target falls through, and migration may then fill it.
                if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) return target;

                foreach (string raw in legacyDirectories)
                {
                    // Unrooted or blank candidates are skipped quietly, rather than letting Full
                    // throw on them.
                    if (string.IsNullOrWhiteSpace(raw) || !Path.IsPathRooted(raw)) continue;
                    string source = Full(raw);
                    if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(source)) continue;
                    NoReparse(source);
                    if (!HasProfile(source)) continue;
                    List<Snapshot> files = ReadProfile(source);
                    if (files.Count == 0) continue;
                    XElement journal = new XElement("customerDataMigration",
                        new XAttribute("version", 1), new XAttribute("id", Guid.NewGuid().ToString("N")),
                        new XAttribute("source", source),
                        files.Select(f => new XElement("file",
                            new XAttribute("name", f.Name), new XAttribute("size", f.Bytes.LongLength),
                            new XAttribute("sha256", f.Hash))));
                    byte[] journalBytes = Encoding.UTF8.GetBytes(journal.ToString(SaveOptions.DisableFormatting));
                    // The journal is written under a temporary name and then renamed, so the
                    // pending path exists only with complete content. If the rename fails, the
                    // finally block removes the temporary file.
                    string temp = pending + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        WriteNew(temp, journalBytes);
                        File.Move(temp, pending);
                    }
                    finally
                    {
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                    if (checkpoint != null) checkpoint("journal");
                    // Only the first legacy directory that yields a profile is migrated; the
                    // remaining candidates are not examined.
                    return Recover(target, pending, checkpoint);
                }
                Directory.CreateDirectory(target);
                return target;
            }
        }
    }
}
