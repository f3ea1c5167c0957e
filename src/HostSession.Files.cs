using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CalroZo
{
    /// <summary>
    /// The host end of the file messages (see FmClient for the expert's end).
    ///  - one-way: file_offer {id,name,size} + type-5 chunks (id below 0x40000000) + file_end {id}
    ///    land in the user's Downloads folder; answered by file_accept {id} and file_done {id,name}.
    ///  - file manager: fs_list, fs_get (we send with FsSender), fs_put (we receive with
    ///    FsReceiver), fs_cancel. Every fs_get/fs_put ends with fs_done {req, files, error};
    ///    error "İptal edildi" after a cancel.
    /// Uses the session's FrameStream field `fs` (thread-safe writes).
    /// </summary>
    public partial class HostSession
    {
        class GetJob { public volatile bool Cancel; }

        readonly object filesLock = new object();
        readonly Dictionary<long, GetJob> gets = new Dictionary<long, GetJob>();
        FsReceiver put;         // the running upload, if any
        long putReq;
        FsReceiver drop;        // one-way files into Downloads
        readonly Dictionary<uint, string> dropNames = new Dictionary<uint, string>();
        bool filesClosed;

        const string CANCELLED = "İptal edildi";

        /// <summary>file_offer/file_end and fs_* messages; true when handled.</summary>
        bool HandleFiles(string t, Dictionary<string, object> m)
        {
            switch (t)
            {
                case "file_offer": FileOffer(m); return true;
                case "file_end": FileEnd(m); return true;
                case "fs_list": FsList(m); return true;
                case "fs_get": FsGet(m); return true;
                case "fs_put": FsPut(m); return true;
                case "fs_dir":
                case "fs_file":
                case "fs_fend":
                case "fs_putend": FsPutPart(t, m); return true;
                case "fs_cancel": FsCancel(Json.Lng(m, "req", 0)); return true;
            }
            return false;
        }

        /// <summary>A type 5 chunk.</summary>
        void FileChunk(byte[] d)
        {
            if (d == null || d.Length < 4) return;
            uint id = Proto.FileId(d);
            FsReceiver r;
            lock (filesLock) r = id >= 0x40000000u ? put : drop;
            if (r != null) r.Chunk(id, d);
        }

        /// <summary>The session ended: stop transfers, close files.</summary>
        void CloseFiles()
        {
            lock (filesLock)
            {
                filesClosed = true;
                foreach (GetJob g in gets.Values) g.Cancel = true;
                gets.Clear();
                if (put != null) put.Abort();
                if (drop != null) drop.Abort();
                put = null; drop = null;
                dropNames.Clear();
            }
        }

        void Reply(params object[] kv) { Send(Json.Obj(kv)); }

        // ---------------------------------------------------------------- one-way files
        void FileOffer(Dictionary<string, object> m)
        {
            uint id = (uint)Json.Lng(m, "id", 0);
            string name = Path.GetFileName((Json.Str(m, "name", "") ?? "").Replace('\\', '/').TrimEnd('/'));
            if (name.Length == 0) name = "dosya";
            FsReceiver r;
            lock (filesLock)
            {
                if (filesClosed) return;
                if (drop == null)
                    try { drop = new FsReceiver(Paths.UserDownloadsRoot()); }
                    catch (Exception e) { Log.E("indirilenler", e); return; }
                r = drop;
            }
            string path = r.BeginFile(id, name);
            if (path == null) { Log.W("gelen dosya açılamadı: " + r.Error); return; }
            lock (filesLock) dropNames[id] = path;
            Log.W("dosya alınıyor: " + path);
            Reply("t", "file_accept", "id", (long)id);
        }

        void FileEnd(Dictionary<string, object> m)
        {
            uint id = (uint)Json.Lng(m, "id", 0);
            FsReceiver r; string path;
            lock (filesLock)
            {
                r = drop;
                if (!dropNames.TryGetValue(id, out path)) return;
                dropNames.Remove(id);
            }
            if (r != null) r.EndFile(id);
            Reply("t", "file_done", "id", (long)id, "name", Path.GetFileName(path));
        }

        // ---------------------------------------------------------------- file manager
        void FsList(Dictionary<string, object> m)
        {
            long req = Json.Lng(m, "req", 0);
            string path = Json.Str(m, "path", "");
            new Thread(delegate ()
            {
                string parent, error;
                List<FsItem> items;
                try { items = FsUtil.List(path, out parent, out error); }
                catch (Exception e) { items = new List<FsItem>(); parent = null; error = Friendly.File(e); }
                var list = new List<object>();
                foreach (FsItem it in items) list.Add(it.ToDict());
                Reply("t", "fs_list", "req", req, "parent", parent, "items", list, "error", error);
            }) { IsBackground = true, Name = "fs-list" }.Start();
        }

        void FsGet(Dictionary<string, object> m)
        {
            long req = Json.Lng(m, "req", 0);
            var paths = new List<string>();
            object raw;
            if (m.TryGetValue("paths", out raw) && raw is IEnumerable && !(raw is string))
                foreach (object o in (IEnumerable)raw) if (o != null) paths.Add(Convert.ToString(o));
            var job = new GetJob();
            lock (filesLock)
            {
                if (filesClosed) return;
                gets[req] = job;
            }
            new Thread(delegate ()
            {
                int files = 0; string err = null;
                try
                {
                    long total;
                    List<FsUtil.Entry> es = FsUtil.Walk(paths, out total);
                    int n = 0;
                    foreach (FsUtil.Entry e in es) if (!e.IsDir) n++;
                    fs.WriteJson(Json.Obj("t", "fs_total", "req", req, "bytes", total, "files", n));
                    long sent;
                    files = FsSender.Send(fs, req, es, () => job.Cancel, null, out sent, out err);
                    Log.W("dosya gönderildi: " + files + " dosya, " + sent + " bayt" + (err != null ? " (" + err + ")" : ""));
                }
                catch (Exception e) { Log.E("fs_get", e); err = Friendly.File(e); }
                lock (filesLock) gets.Remove(req);
                if (job.Cancel) err = CANCELLED;
                Reply("t", "fs_done", "req", req, "files", files, "error", err);
            }) { IsBackground = true, Name = "fs-gonder" }.Start();
        }

        void FsPut(Dictionary<string, object> m)
        {
            long req = Json.Lng(m, "req", 0);
            string dir = Json.Str(m, "dir", "");
            string err = null;
            FsReceiver r = null;
            if (string.IsNullOrEmpty(dir)) err = "sürücü listesine aktarılamaz";
            else if (!Directory.Exists(dir)) err = "klasör bulunamadı";
            else try { r = new FsReceiver(dir); } catch (Exception e) { err = Friendly.File(e); }
            lock (filesLock)
            {
                if (filesClosed) return;
                if (put != null) put.Abort();   // one upload at a time: a new one replaces a stale one
                put = r; putReq = req;
            }
            if (err != null) Reply("t", "fs_done", "req", req, "files", 0, "error", err);
            else Log.W("dosya alınıyor: " + Json.Lng(m, "files", 0) + " dosya → " + dir);
        }

        void FsPutPart(string t, Dictionary<string, object> m)
        {
            long req = Json.Lng(m, "req", 0);
            FsReceiver r;
            lock (filesLock)
            {
                if (put == null || putReq != req) return;
                r = put;
                if (t == "fs_putend") put = null;
            }
            switch (t)
            {
                case "fs_dir": r.MkDir(Json.Str(m, "rel")); break;
                case "fs_file": r.BeginFile((uint)Json.Lng(m, "id", 0), Json.Str(m, "rel")); break;
                case "fs_fend": r.EndFile((uint)Json.Lng(m, "id", 0)); break;
                case "fs_putend":
                    r.Abort();   // closes (and drops) anything left half-open
                    Reply("t", "fs_done", "req", req, "files", r.Files, "error", r.Error);
                    break;
            }
        }

        void FsCancel(long req)
        {
            FsReceiver r = null;
            lock (filesLock)
            {
                GetJob g;
                if (gets.TryGetValue(req, out g)) g.Cancel = true;   // its thread answers fs_done
                if (put != null && putReq == req) { r = put; put = null; }
            }
            if (r != null)
            {
                r.Abort();
                Reply("t", "fs_done", "req", req, "files", r.Files, "error", CANCELLED);
            }
        }
    }
}
