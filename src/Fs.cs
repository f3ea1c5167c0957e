using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace CalroZo
{
    /// <summary>One row of a folder listing. On the wire (fs_list items) it is
    /// {name, path, dir, size, mtime (Unix seconds, UTC)} plus drive/free for a drive.</summary>
    public class FsItem
    {
        public string Name;
        /// <summary>Full path on the machine that listed it.</summary>
        public string Path;
        public bool IsDir, IsDrive;
        public long Size, Free;
        public DateTime MTime;

        public Dictionary<string, object> ToDict()
        {
            var d = Json.Obj("name", Name, "path", Path, "dir", IsDir, "size", Size,
                "mtime", MTime == DateTime.MinValue ? 0L : (long)(MTime.ToUniversalTime() - Epoch).TotalSeconds);
            if (IsDrive) { d["drive"] = true; d["free"] = Free; }
            return d;
        }

        public static FsItem From(Dictionary<string, object> d)
        {
            long mt = Json.Lng(d, "mtime", 0);
            return new FsItem
            {
                Name = Json.Str(d, "name", ""),
                Path = Json.Str(d, "path"),
                IsDir = Json.Bool(d, "dir"),
                IsDrive = Json.Bool(d, "drive"),
                Size = Json.Lng(d, "size", 0),
                Free = Json.Lng(d, "free", 0),
                MTime = mt > 0 ? Epoch.AddSeconds(mt).ToLocalTime() : DateTime.MinValue
            };
        }

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    public static class FsUtil
    {
        /// <summary>One thing to send: Rel uses '/' between parts and starts with the selected
        /// item's own name. Error is set on a folder whose contents could not be read.</summary>
        public class Entry
        {
            public bool IsDir;
            public string Full, Rel, Error;
            public long Size;
        }

        /// <summary>The selected files and folders with everything under them, each folder before
        /// its contents. total is the sum of the file sizes.</summary>
        public static List<Entry> Walk(List<string> paths, out long total)
        {
            var list = new List<Entry>();
            total = 0;
            foreach (string p in paths)
            {
                if (string.IsNullOrEmpty(p)) continue;
                string full = p;
                try { full = System.IO.Path.GetFullPath(p); } catch { }
                string name = NameOf(full);
                if (Directory.Exists(full)) WalkDir(full, name, list, ref total);
                else list.Add(FileEntry(full, name, ref total));
            }
            return list;
        }

        static string NameOf(string full)
        {
            string t = full.TrimEnd('\\', '/');
            string n = System.IO.Path.GetFileName(t);
            if (string.IsNullOrEmpty(n)) n = t.Replace(":", "");          // "C:\" -> "C"
            return string.IsNullOrEmpty(n) ? "kok" : n;
        }

        static Entry FileEntry(string full, string rel, ref long total)
        {
            var e = new Entry { Full = full, Rel = rel };
            try { e.Size = new FileInfo(full).Length; } catch { }      // the send reports why it cannot be read
            total += e.Size;
            return e;
        }

        static void WalkDir(string full, string rel, List<Entry> list, ref long total)
        {
            var d = new Entry { IsDir = true, Full = full, Rel = rel };
            list.Add(d);
            try
            {
                // A link to a folder is not followed: it could lead back up the tree.
                if (rel.IndexOf('/') >= 0 && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return;
                string[] dirs = Directory.GetDirectories(full), files = Directory.GetFiles(full);
                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string f in files) list.Add(FileEntry(f, rel + "/" + System.IO.Path.GetFileName(f), ref total));
                foreach (string s in dirs) WalkDir(s, rel + "/" + System.IO.Path.GetFileName(s), list, ref total);
            }
            catch (Exception ex) { d.Error = Friendly.File(ex); }
        }

        /// <summary>Folders first, then files, by name. path "" lists the ready drives; parent is
        /// null there, "" at a drive's root, else the folder above. error is a short reason and
        /// then the list is empty.</summary>
        public static List<FsItem> List(string path, out string parent, out string error)
        {
            var items = new List<FsItem>();
            parent = null; error = null;
            if (string.IsNullOrEmpty(path))
            {
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (!di.IsReady) continue;
                        items.Add(new FsItem { Name = di.Name, Path = di.RootDirectory.FullName, IsDir = true, IsDrive = true, Size = di.TotalSize, Free = di.AvailableFreeSpace });
                    }
                    catch { }
                }
                return items;
            }
            try
            {
                string full = System.IO.Path.GetFullPath(path);
                DirectoryInfo dir = new DirectoryInfo(full);
                parent = dir.Parent == null ? "" : dir.Parent.FullName;
                var dirs = new List<FsItem>(); var files = new List<FsItem>();
                foreach (FileSystemInfo fi in dir.GetFileSystemInfos())
                {
                    try
                    {
                        bool isDir = (fi.Attributes & FileAttributes.Directory) != 0;
                        var it = new FsItem { Name = fi.Name, Path = fi.FullName, IsDir = isDir, MTime = fi.LastWriteTime };
                        if (!isDir) it.Size = ((FileInfo)fi).Length;
                        (isDir ? dirs : files).Add(it);
                    }
                    catch { }
                }
                Comparison<FsItem> byName = (a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                dirs.Sort(byName); files.Sort(byName);
                items.AddRange(dirs); items.AddRange(files);
            }
            catch (Exception ex)
            {
                items.Clear();
                error = ex is DirectoryNotFoundException || ex is FileNotFoundException ? "klasör bulunamadı" : Friendly.File(ex);
                if (parent == null) parent = "";
            }
            return items;
        }

        /// <summary>"512 B", "1,5 MB": one decimal from KB up, a comma as the decimal mark.</summary>
        public static string Human(long n)
        {
            if (n < 1024) return n + " B";
            string[] u = { "KB", "MB", "GB", "TB", "PB" };
            double v = n; int i = -1;
            do { v /= 1024; i++; } while (v >= 1024 && i < u.Length - 1);
            return v.ToString(v >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " " + u[i];
        }
    }

    /// <summary>The receiving end of a transfer (download on the expert, upload on the host):
    /// folders and files by relative path inside one folder. Nothing lands outside it; a name
    /// already there gets " (1)", " (2)"… and a renamed folder takes its contents with it.
    /// Calls may come from two threads (the reader and a Cancel).</summary>
    public class FsReceiver
    {
        readonly string root;
        readonly object l = new object();
        readonly Dictionary<uint, FileStream> open = new Dictionary<uint, FileStream>();
        readonly Dictionary<string, string> dirs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int errors;
        string first;
        bool aborted;

        public int Files;
        public long Bytes;
        /// <summary>The first problem as "name: reason" (and how many more), else null.</summary>
        public string Error;

        public FsReceiver(string dir) { root = System.IO.Path.GetFullPath(dir); }

        public void MkDir(string rel)
        {
            lock (l)
            {
                if (aborted) return;
                string[] parts = Split(rel);
                if (parts == null) return;
                string key = string.Join("/", parts);
                try
                {
                    string parent = Parent(parts), want = System.IO.Path.Combine(parent, parts[parts.Length - 1]);
                    string got = want;
                    if (File.Exists(want) || Directory.Exists(want)) got = Unique(want, true);
                    Directory.CreateDirectory(got);
                    dirs[key] = got;
                }
                catch (Exception ex) { Fail(rel, ex); }
            }
        }

        /// <summary>Opens a new file for id; returns its full path, or null when refused.</summary>
        public string BeginFile(uint id, string rel)
        {
            lock (l)
            {
                if (aborted) return null;
                string[] parts = Split(rel);
                if (parts == null) return null;
                try
                {
                    string parent = Parent(parts);
                    Directory.CreateDirectory(parent);
                    string p = Unique(System.IO.Path.Combine(parent, parts[parts.Length - 1]), false);
                    FileStream old;
                    if (open.TryGetValue(id, out old)) Drop(id, old);
                    open[id] = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
                    return p;
                }
                catch (Exception ex) { Fail(rel, ex); return null; }
            }
        }

        /// <summary>d is a type-5 payload (4-byte id, then data). False when no open file has the id.</summary>
        public bool Chunk(uint id, byte[] d)
        {
            lock (l)
            {
                FileStream f;
                if (aborted || d.Length < 4 || !open.TryGetValue(id, out f)) return false;
                try { f.Write(d, 4, d.Length - 4); Bytes += d.Length - 4; return true; }
                catch (Exception ex) { Fail(System.IO.Path.GetFileName(f.Name), ex); Drop(id, f); return false; }
            }
        }

        public void EndFile(uint id)
        {
            lock (l)
            {
                FileStream f;
                if (!open.TryGetValue(id, out f)) return;
                open.Remove(id);
                try { f.Dispose(); Files++; }
                catch (Exception ex) { Fail(System.IO.Path.GetFileName(f.Name), ex); try { File.Delete(f.Name); } catch { } }
            }
        }

        /// <summary>Stops receiving: the files still open are closed and deleted.</summary>
        public void Abort()
        {
            lock (l)
            {
                aborted = true;
                foreach (var kv in new List<KeyValuePair<uint, FileStream>>(open)) Drop(kv.Key, kv.Value);
            }
        }

        void Drop(uint id, FileStream f)
        {
            open.Remove(id);
            try { f.Dispose(); } catch { }
            try { File.Delete(f.Name); } catch { }
        }

        void Fail(string what, Exception ex) { Fail(what, Friendly.File(ex)); }
        void Fail(string what, string why)
        {
            errors++;
            if (errors == 1) first = what + ": " + why;
            Error = FsSender.Err(first, errors);
        }

        /// <summary>The parts of a relative path, or null (and an error) when it is empty, rooted
        /// or climbs out with "..".</summary>
        string[] Split(string rel)
        {
            var parts = new List<string>();
            bool bad = string.IsNullOrEmpty(rel) || rel[0] == '/' || rel[0] == '\\' || rel.IndexOf(':') >= 0;
            if (!bad)
                foreach (string s in rel.Split('/', '\\'))
                {
                    if (s.Length == 0 || s == ".") continue;
                    if (s == ".." || s.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || s.Trim().Length == 0) { bad = true; break; }
                    parts.Add(s);
                }
            if (bad || parts.Count == 0) { Fail(rel ?? "", "geçersiz yol"); return null; }
            return parts.ToArray();
        }

        /// <summary>Where the folder of parts lives: under the folder MkDir made for its nearest
        /// announced ancestor (which may have been renamed), else as named.</summary>
        string Parent(string[] parts)
        {
            string baseDir = root; int from = 0;
            for (int i = parts.Length - 1; i > 0; i--)
            {
                string got;
                if (dirs.TryGetValue(string.Join("/", parts, 0, i), out got)) { baseDir = got; from = i; break; }
            }
            string p = baseDir;
            for (int i = from; i < parts.Length - 1; i++) p = System.IO.Path.Combine(p, parts[i]);
            return System.IO.Path.GetFullPath(p);
        }

        /// <summary>p itself when free, else "name (1).ext", "name (2).ext"… (a folder keeps its
        /// dots: "v1.2 (1)").</summary>
        static string Unique(string p, bool dir)
        {
            if (!File.Exists(p) && !Directory.Exists(p)) return p;
            string d = System.IO.Path.GetDirectoryName(p), n = System.IO.Path.GetFileName(p);
            string stem = dir ? n : System.IO.Path.GetFileNameWithoutExtension(n), ext = dir ? "" : System.IO.Path.GetExtension(n);
            for (int i = 1; ; i++)
            {
                string c = System.IO.Path.Combine(d, stem + " (" + i + ")" + ext);
                if (!File.Exists(c) && !Directory.Exists(c)) return c;
            }
        }
    }

    /// <summary>The sending end: fs_dir {req, rel}, fs_file {req, id, rel, size}, the file's
    /// type-5 chunks and fs_fend {req, id}, entry by entry. A file that cannot be read is
    /// skipped and named in err; a cancel stops between chunks (the partial file is the
    /// receiver's to drop). Stream errors are thrown.</summary>
    public static class FsSender
    {
        public const int CHUNK = 128 * 1024;
        static int seq;

        /// <summary>Ids for file-manager chunks: always ≥ 0x40000000, below them are one-way files.</summary>
        static uint NextId() { return 0x40000000u | ((uint)Interlocked.Increment(ref seq) & 0x3fffffffu); }

        public static int Send(FrameStream fs, long req, List<FsUtil.Entry> es, Func<bool> cancelled, Action<long> progress, out long sent, out string err)
        {
            sent = 0; err = null;
            int files = 0, errors = 0;
            string first = null;
            byte[] buf = new byte[CHUNK];
            foreach (FsUtil.Entry e in es)
            {
                if (cancelled != null && cancelled()) break;
                if (e.IsDir)
                {
                    fs.WriteJson(Json.Obj("t", "fs_dir", "req", req, "rel", e.Rel));
                    if (e.Error != null) Note(ref errors, ref first, e.Rel + ": " + e.Error);
                    continue;
                }
                FileStream src;
                try { src = new FileStream(e.Full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, CHUNK); }
                catch (Exception ex) { Note(ref errors, ref first, Name(e) + ": " + Friendly.File(ex)); continue; }
                uint id = NextId();
                bool whole = true;
                using (src)
                {
                    fs.WriteJson(Json.Obj("t", "fs_file", "req", req, "id", (long)id, "rel", e.Rel, "size", e.Size));
                    while (true)
                    {
                        if (cancelled != null && cancelled()) { err = Err(first, errors); return files; }
                        int n;
                        try { n = src.Read(buf, 0, buf.Length); }
                        catch (Exception ex) { Note(ref errors, ref first, Name(e) + ": " + Friendly.File(ex)); whole = false; break; }
                        if (n <= 0) break;
                        fs.Write(K.T_FILE, Proto.FileChunk(id, buf, 0, n));
                        sent += n;
                        if (progress != null) progress(sent);
                    }
                }
                fs.WriteJson(Json.Obj("t", "fs_fend", "req", req, "id", (long)id));
                if (whole) files++;
            }
            err = Err(first, errors);
            return files;
        }

        /// <summary>Every problem is counted; the first one is named.</summary>
        static void Note(ref int errors, ref string first, string what) { errors++; if (first == null) first = what; }

        static string Name(FsUtil.Entry e) { int i = e.Rel.LastIndexOf('/'); return i >= 0 ? e.Rel.Substring(i + 1) : e.Rel; }
        /// <summary>"first problem" or "first problem (+N sorun daha)"; null when there was none.</summary>
        internal static string Err(string first, int n) { return first == null ? null : n > 1 ? first + " (+" + (n - 1) + " sorun daha)" : first; }
    }
}
