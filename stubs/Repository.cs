// Stand-in for the panel's psarepository library (its native backup repository, local or on FTP):
// a repository in a local folder. Content is packed into zip archives (optionally uncompressed and
// cut into volumes), unpacked again, and the incremental index, discovery and dump index records
// are plain text files in the repository. The native pointers the host hands in are GCHandles:
// the logger one to a TextWriter, the repository one to another Repository.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace psarepository
{
    public class Repository
    {
        private static readonly object s_recordLock = new object();
        private readonly TextWriter m_logger;
        private readonly bool m_verbose;
        private string m_root;

        public Repository(bool verbose) : this(IntPtr.Zero, verbose)
        {
        }

        /// <param name="logger">GCHandle.ToIntPtr of the host's logger (a TextWriter), or IntPtr.Zero for none.</param>
        public Repository(IntPtr logger, bool verbose)
        {
            if (logger != IntPtr.Zero)
                m_logger = (TextWriter)GCHandle.FromIntPtr(logger).Target;
            m_verbose = verbose;
        }

        public void ConnectToStd(string url, string login, string pwd)
        {
            Connect(url, login, pwd, false);
        }

        /// <summary>
        /// Connects to a local folder (a path or a file:// URL), creating it when missing. The
        /// login, password and passive mode are for a server, which this repository never reaches:
        /// a URL with another scheme is refused.
        /// </summary>
        public void Connect(string url, string login, string pwd, bool passiveMode)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException("The repository URL is empty", "url");
            string path = url;
            Uri uri;
            if (url.Contains("://") && Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                if (!uri.IsFile)
                    throw new NotSupportedException(string.Format(
                        "Cannot connect to repository '{0}': only a repository in a local folder is supported, there is no {1} server here", url, uri.Scheme));
                path = uri.LocalPath;
            }
            m_root = Path.GetFullPath(path);
            Directory.CreateDirectory(m_root);
            LogDebug("Connected to repository " + m_root);
        }

        /// <summary>Takes over the folder of another connected repository (a GCHandle pointer).</summary>
        public void ConnectToExists(IntPtr repository)
        {
            Repository other = GCHandle.FromIntPtr(repository).Target as Repository;
            if (other == null || other.m_root == null)
                throw new InvalidOperationException("The repository handed in is not a connected repository");
            m_root = other.m_root;
        }

        public string getRepositoryUrl()
        {
            return Root;
        }

        /// <summary>The server of a repository URL; empty for a local folder.</summary>
        public static string GetHostFromUrl(string url)
        {
            Uri uri;
            if (!string.IsNullOrEmpty(url) && url.Contains("://") && Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile)
                return uri.Host;
            return string.Empty;
        }

        /// <summary>The default dump folder: the host setting DefaultDumpDir, empty when unset.</summary>
        public static string getDumpDirectory()
        {
            return psabackupcommon.HostSettings.Get("DefaultDumpDir") ?? string.Empty;
        }

        /// <summary>
        /// Packs source (a folder, or a single file) into "&lt;objectPath&gt;/&lt;fileName&gt;.zip".
        /// With a listing file only the listed entries go in (one path per line, relative to the
        /// source folder; a listed folder is stored as an empty folder); otherwise every file and
        /// empty folder that matches include (when given) and no exclude pattern. A pattern without
        /// '/' matches at any depth, one with '/' from the source folder; '*' and '?' stay within a
        /// name, '**' crosses folders; a matching folder covers all below it. With splitSize &gt; 0 the
        /// archive is cut into volumes "&lt;name&gt;", "&lt;name&gt;.1", ... of at most splitSize bytes.
        /// Returns each volume's file name (relative to objectPath) and size.
        /// </summary>
        public List<KeyValuePair<string, long>> Pack(string source, string listingFile, string[] include, string[] exclude,
            string objectPath, string fileName, bool noCompression, long splitSize)
        {
            string archive = fileName + ".zip";
            string target = FullPath(objectPath, archive);
            string temp = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            CompressionLevel level = noCompression ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
            int count = 0;
            try
            {
                using (ZipArchive zip = ZipFile.Open(temp, ZipArchiveMode.Create))
                {
                    foreach (KeyValuePair<string, string> entry in SelectEntries(source, listingFile, include, exclude))
                    {
                        if (entry.Value == temp)
                            continue;
                        if (entry.Key.EndsWith("/"))
                            zip.CreateEntry(entry.Key);
                        else
                            zip.CreateEntryFromFile(entry.Value, entry.Key, level);
                        count++;
                    }
                }
            }
            catch
            {
                File.Delete(temp);
                throw;
            }
            LogDebug(string.Format("Packed {0} entries of '{1}' into '{2}'", count, source, target));
            return Split(temp, target, archive, splitSize);
        }

        /// <summary>Copies a file as it is to "&lt;objectPath&gt;/&lt;fileName&gt;".</summary>
        public void PutFile(string file, string objectPath, string fileName)
        {
            string target = FullPath(objectPath, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
            LogDebug(string.Format("Put '{0}' to '{1}'", file, target));
        }

        /// <summary>
        /// Extracts the archive made of files (its volumes in order, relative to the repository
        /// root) into toDir: everything, or only the includes (entries or folders). A file that is
        /// not an archive is copied as it is. The extracted names, relative to toDir, are added to
        /// extractedFiles when it is given.
        /// </summary>
        public void Unpack(string[] files, string toDir, string[] includes, List<string> extractedFiles)
        {
            string dir = Path.GetFullPath(toDir);
            Directory.CreateDirectory(dir);
            using (Stream data = OpenVolumes(files.Select(f => FullPath(f, "")).ToArray()))
            {
                if (!IsZip(data))
                {
                    string name = Path.GetFileName(files[0]);
                    using (FileStream output = File.Create(Path.Combine(dir, name)))
                        data.CopyTo(output);
                    if (extractedFiles != null)
                        extractedFiles.Add(name);
                    return;
                }
                using (ZipArchive zip = new ZipArchive(data, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string name = entry.FullName.TrimEnd('/');
                        if (includes != null && !includes.Select(i => i.Replace('\\', '/').Trim('/'))
                                .Any(i => name == i || name.StartsWith(i + "/")))
                            continue;
                        string dest = Path.GetFullPath(Path.Combine(dir, name));
                        if (!dest.StartsWith(dir + Path.DirectorySeparatorChar))
                            throw new InvalidDataException(string.Format("Archive entry '{0}' points outside '{1}'", entry.FullName, dir));
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(dest);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        entry.ExtractToFile(dest, true);
                        if (extractedFiles != null)
                            extractedFiles.Add(name);
                    }
                }
            }
            LogDebug(string.Format("Unpacked '{0}' to '{1}'", string.Join(", ", files), dir));
        }

        /// <summary>
        /// Compares the files named by listingFilePath (a listing file, one path a line, relative
        /// to baseDir, or to the listing file's folder when baseDir is null; or a folder: all files
        /// in it) with the last index. New and changed files (other size or time) are written to
        /// outChangedFileListPath as listed, and are held by incrementFile; unchanged ones stay held
        /// by the increment the last index names (lastIncrementFile when it names none), which is
        /// added to outDependencies. Files matching excludes are left out. The index written to
        /// outIndexFilePath has a first line "#domain &lt;domainId&gt;", then one line a file:
        /// "path TAB size TAB mtime-ticks TAB increment". A last index of another domain is not used.
        /// </summary>
        public void CreateIncrementIndex(string listingFilePath, string baseDir, string lastIndexPath, string lastIncrementFile,
            string incrementFile, string outChangedFileListPath, string outIndexFilePath, SortedSet<string> outDependencies,
            string domainId, List<string> excludes)
        {
            IEnumerable<string> entries;
            if (Directory.Exists(listingFilePath))
            {
                baseDir = listingFilePath;
                entries = Directory.EnumerateFiles(listingFilePath, "*", SearchOption.AllDirectories)
                    .Select(f => EntryName(listingFilePath, f)).OrderBy(f => f, StringComparer.Ordinal);
            }
            else
            {
                baseDir = baseDir ?? Path.GetDirectoryName(Path.GetFullPath(listingFilePath));
                entries = File.ReadAllLines(listingFilePath).Where(l => l.Trim().Length > 0);
            }
            Dictionary<string, string[]> last = ReadIndex(lastIndexPath, domainId);
            string[] excluded = excludes == null ? null : excludes.ToArray();
            int changedCount = 0;
            using (StreamWriter changed = new StreamWriter(outChangedFileListPath))
            using (StreamWriter index = new StreamWriter(outIndexFilePath))
            {
                index.WriteLine("#domain " + domainId);
                foreach (string entry in entries)
                {
                    string full = Path.GetFullPath(Path.Combine(baseDir, entry));
                    if (!IsSelected(EntryName(baseDir, full), null, excluded))
                        continue;
                    FileInfo info = new FileInfo(full);
                    if (!info.Exists)
                    {
                        if (Directory.Exists(full))
                            changed.WriteLine(entry);
                        continue;
                    }
                    string size = info.Length.ToString();
                    string time = info.LastWriteTimeUtc.Ticks.ToString();
                    string[] old;
                    string holder = null;
                    if (last.TryGetValue(entry, out old) && old[1] == size && old[2] == time)
                        holder = (old.Length > 3 && old[3].Length > 0) ? old[3] : lastIncrementFile;
                    if (string.IsNullOrEmpty(holder))
                    {
                        holder = incrementFile;
                        changed.WriteLine(entry);
                        changedCount++;
                    }
                    else if (outDependencies != null)
                    {
                        outDependencies.Add(holder);
                    }
                    index.WriteLine(string.Join("\t", entry, size, time, holder));
                }
            }
            LogDebug(string.Format("{0} new or changed files for '{1}' in '{2}'", changedCount, incrementFile, outChangedFileListPath));
        }

        /// <summary>
        /// Writes the discovery record of a dump XML: "&lt;repo&gt;/.discovered/&lt;objectPath&gt;/&lt;xmlName&gt;",
        /// one "name=value" line a property.
        /// </summary>
        public void AddDiscovery(string objectPath, string xmlName, long size, string objectId, string guid,
            string ownerGuid, string ownerType, bool isMain)
        {
            string file = FullPath(Path.Combine(".discovered", TrimPath(objectPath)), xmlName);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, new[]
            {
                "xml=" + xmlName + ".xml", "size=" + size, "objectid=" + objectId, "guid=" + guid,
                "ownerguid=" + ownerGuid, "ownertype=" + ownerType, "main=" + (isMain ? "true" : "false")
            });
        }

        /// <summary>
        /// Appends the dump XML to "&lt;repo&gt;/.dump-index": one line "xml TAB index path TAB
        /// index name" for each content index the XML's object registered, or the XML alone.
        /// </summary>
        public void AddDumpIndex(string objectPath, string xmlName, IDictionary<string, string> indexes)
        {
            string xml = string.IsNullOrEmpty(TrimPath(objectPath)) ? xmlName + ".xml" : TrimPath(objectPath) + "/" + xmlName + ".xml";
            List<string> lines = new List<string>();
            if (indexes == null || indexes.Count == 0)
                lines.Add(xml);
            else
                lines.AddRange(indexes.Select(i => string.Join("\t", xml, i.Key, i.Value)));
            lock (s_recordLock)
                File.AppendAllLines(Path.Combine(Root, ".dump-index"), lines);
        }

        public void LogError(string msg) { Log("ERROR", msg); }
        public void LogWarning(string msg) { Log("WARNING", msg); }
        public void LogInfo(string msg) { Log("INFO", msg); }
        public void LogDebug(string msg) { if (m_verbose) Log("DEBUG", msg); }
        public void LogTrace(string msg) { if (m_verbose) Log("TRACE", msg); }

        /// <summary>One line to the host's logger; without one the repository logs nowhere.</summary>
        private void Log(string level, string msg)
        {
            if (m_logger == null)
                return;
            lock (m_logger)
            {
                m_logger.WriteLine("{0}: {1}", level, (msg ?? "").Replace("\r", " ").Replace("\n", " "));
                m_logger.Flush();
            }
        }

        private string Root
        {
            get
            {
                if (m_root == null)
                    throw new InvalidOperationException("The repository is not connected");
                return m_root;
            }
        }

        private static string TrimPath(string path)
        {
            return (path ?? "").Replace('\\', '/').Trim('/');
        }

        private string FullPath(string objectPath, string name)
        {
            return Path.Combine(Root, TrimPath(objectPath), name);
        }

        /// <summary>Entry name of a file below baseDir: relative, with '/'; a file elsewhere keeps its full path.</summary>
        private static string EntryName(string baseDir, string full)
        {
            string relative = Path.GetRelativePath(baseDir, full);
            if (relative.StartsWith("..") || Path.IsPathRooted(relative))
                relative = full;
            return TrimPath(relative);
        }

        /// <summary>Archive entries (name, full path) of source; folder entries end with '/'.</summary>
        private IEnumerable<KeyValuePair<string, string>> SelectEntries(string source, string listingFile, string[] include, string[] exclude)
        {
            if (File.Exists(source))
            {
                string name = Path.GetFileName(source);
                if (IsSelected(name, include, exclude))
                    yield return new KeyValuePair<string, string>(name, source);
                yield break;
            }
            if (listingFile != null)
            {
                foreach (string line in File.ReadAllLines(listingFile).Where(l => l.Trim().Length > 0))
                {
                    string full = Path.GetFullPath(Path.Combine(source, line));
                    if (File.Exists(full))
                        yield return new KeyValuePair<string, string>(EntryName(source, full), full);
                    else if (Directory.Exists(full))
                        yield return new KeyValuePair<string, string>(EntryName(source, full) + "/", full);
                    else
                        LogWarning(string.Format("The listed file '{0}' does not exist", full));
                }
                yield break;
            }
            foreach (string path in Directory.EnumerateFileSystemEntries(source, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = EntryName(source, path);
                bool isDir = Directory.Exists(path);
                if ((isDir && Directory.EnumerateFileSystemEntries(path).Any()) || !IsSelected(name, include, exclude))
                    continue;
                yield return new KeyValuePair<string, string>(isDir ? name + "/" : name, path);
            }
        }

        private static bool IsSelected(string name, string[] include, string[] exclude)
        {
            if (include != null && include.Length > 0 && !include.Any(p => Matches(p, name)))
                return false;
            return exclude == null || !exclude.Any(p => Matches(p, name));
        }

        private static bool Matches(string pattern, string name)
        {
            string p = TrimPath(pattern == null ? "" : pattern.Trim());
            if (p.StartsWith("./"))
                p = p.Substring(2);
            if (p.Length == 0)
                return false;
            string glob = Regex.Escape(p).Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]");
            return Regex.IsMatch(name, (p.Contains('/') ? "^" : "^(.*/)?") + glob + "(/.*)?$");
        }

        private List<KeyValuePair<string, long>> Split(string temp, string target, string archive, long splitSize)
        {
            List<KeyValuePair<string, long>> volumes = new List<KeyValuePair<string, long>>();
            long length = new FileInfo(temp).Length;
            if (splitSize <= 0 || length <= splitSize)
            {
                File.Move(temp, target, true);
                volumes.Add(new KeyValuePair<string, long>(archive, length));
                return volumes;
            }
            byte[] buffer = new byte[81920];
            using (FileStream input = File.OpenRead(temp))
            {
                for (int i = 0; input.Position < length; i++)
                {
                    string name = i == 0 ? archive : archive + "." + i;
                    long written = 0;
                    using (FileStream output = File.Create(Path.Combine(Path.GetDirectoryName(target), name)))
                    {
                        int read;
                        while (written < splitSize && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, splitSize - written))) > 0)
                        {
                            output.Write(buffer, 0, read);
                            written += read;
                        }
                    }
                    volumes.Add(new KeyValuePair<string, long>(name, written));
                }
            }
            File.Delete(temp);
            return volumes;
        }

        /// <summary>The volumes as one readable stream (a temporary file when there are several).</summary>
        private static Stream OpenVolumes(string[] paths)
        {
            if (paths.Length == 1)
                return File.OpenRead(paths[0]);
            FileStream joined = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
                FileShare.None, 81920, FileOptions.DeleteOnClose);
            foreach (string path in paths)
            {
                using (FileStream volume = File.OpenRead(path))
                    volume.CopyTo(joined);
            }
            joined.Position = 0;
            return joined;
        }

        private static bool IsZip(Stream data)
        {
            byte[] head = new byte[4];
            int read = data.Read(head, 0, 4);
            data.Position = 0;
            return read == 4 && head[0] == 'P' && head[1] == 'K' && ((head[2] == 3 && head[3] == 4) || (head[2] == 5 && head[3] == 6));
        }

        /// <summary>The last index as path -> fields; empty when missing or of another domain.</summary>
        private static Dictionary<string, string[]> ReadIndex(string indexPath, string domainId)
        {
            Dictionary<string, string[]> index = new Dictionary<string, string[]>();
            if (string.IsNullOrEmpty(indexPath) || !File.Exists(indexPath))
                return index;
            string[] lines = File.ReadAllLines(indexPath);
            if (lines.Length == 0 || lines[0] != "#domain " + domainId)
                return index;
            foreach (string line in lines.Skip(1))
            {
                string[] fields = line.Split('\t');
                if (fields.Length >= 3)
                    index[fields[0]] = fields;
            }
            return index;
        }
    }
}
