/*
 * Sends file listing, download and upload requests over a FrameStream fetched from the getter on
 * each use, and tags each request with a number from one shared counter that replies echo back in
 * "req". Listing callbacks wait in a locked dictionary keyed by that number. Transfers are tracked
 * through a single current Job, which each new Download or Upload replaces. Incoming fs_ messages
 * arrive through Handle and binary frames through Chunk; download data goes to the job's
 * FsReceiver, and upload data leaves from a background thread through FsSender.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CalroZo
{
    /// <summary>Uzak dosya trafiği. Her istek bir id taşır ve yanıt ona göre eşlenir.</summary>
    public class FmClient
    {
        /// <summary>
        /// State of one transfer, written by the caller, the message handler and the upload thread.
        /// Total and Done count bytes, while Files and TotalFiles count files.
        /// </summary>
        public class Job
        {
            public long Req;
            public bool Download;
            public long Total;
            public long Done;
            public int Files;
            public int TotalFiles;
            public string Error;
            public volatile bool Cancelled;
            public volatile bool Finished;
            public FsReceiver Rx;
            public Action<Job> Progress;
            public Action<Job> Completed;
        }

        readonly Func<FrameStream> getFs;
        /// <summary>
        /// Incremented with Interlocked, so the first request gets 1, and a missing "req" that
        /// Handle reads as 0 matches nothing.
        /// </summary>
        long reqSeq;
        Job job;
        long lastFire;
        readonly Dictionary<long, Action<string, List<FsItem>, string>> lists =
            new Dictionary<long, Action<string, List<FsItem>, string>>();

        public FmClient(Func<FrameStream> getFs) { this.getFs = getFs; }
        FrameStream fs { get { return getFs(); } }

        public void ConnectionLost()
        {
            Action<string, List<FsItem>, string>[] ls;
            // Copying and clearing under the lock lets the callbacks run outside it, and a listing
            // started from inside a callback is not failed by this sweep.
            lock (lists) { ls = new List<Action<string, List<FsItem>, string>>(lists.Values).ToArray(); lists.Clear(); }
            foreach (var cb in ls) { try { cb(null, new List<FsItem>(), "Bağlantı koptu"); } catch { } }
            Job j = job;
            if (j != null && !j.Finished)
            {
                j.Cancelled = true;
                if (j.Rx != null) j.Rx.Abort();
                j.Error = "Bağlantı koptu";
                Finish(j);
            }
        }

        public Job Current { get { return job; } }

        public void List(string path, Action<string, List<FsItem>, string> cb)
        {
            long req = Interlocked.Increment(ref reqSeq);
            lock (lists) lists[req] = cb;
            // A null path is sent as an empty string. If writing fails, the callback is
            // unregistered and called at once with an error, so it never waits for a reply.
            try { fs.WriteJson(Json.Obj("t", "fs_list", "req", req, "path", path ?? "")); }
            catch { lock (lists) lists.Remove(req); cb(null, new List<FsItem>(), "Bağlantı yok"); }
        }

        public Job Download(List<string> remotePaths, string localDir, Action<Job> progress, Action<Job> done)
        {
            Job j = new Job
            {
                Req = Interlocked.Increment(ref reqSeq),
                Download = true,
                Rx = new FsReceiver(localDir),
                Progress = progress,
                Completed = done
            };
            // Stored before the request is written, so replies that arrive right after the write
            // already find a matching job.
            job = j;
            try { fs.WriteJson(Json.Obj("t", "fs_get", "req", j.Req, "paths", remotePaths)); }
            catch { job = null; j.Rx.Abort(); throw; }
            return j;
        }

        public Job Upload(List<string> localPaths, string remoteDir, Action<Job> progress, Action<Job> done)
        {
            Job j = new Job { Req = Interlocked.Increment(ref reqSeq), Download = false, Progress = progress, Completed = done };
            job = j;
            // Dosya okuma ağır olabilir; ekranı dondurmamak için ayrı iş parçacığı.
            new Thread(delegate ()
            {
                try
                {
                    long total;
                    // Totals are computed on this thread, and the fs_put header announces the file
                    // count (directories excluded) and the byte total before any data is sent.
                    List<FsUtil.Entry> es = FsUtil.Walk(localPaths, out total);
                    j.Total = total;
                    foreach (var e in es) if (!e.IsDir) j.TotalFiles++;
                    fs.WriteJson(Json.Obj("t", "fs_put", "req", j.Req, "dir", remoteDir,
                        "files", j.TotalFiles, "bytes", total));
                    long last = 0;
                    long sent; string err;
                    j.Files = FsSender.Send(fs, j.Req, es, () => j.Cancelled,
                        delegate (long d)
                        {
                            j.Done = d;
                            long now = Environment.TickCount;
                            if (now - last > 150) { last = now; Fire(j.Progress, j); }
                        }, out sent, out err);
                    j.Done = sent;
                    if (err != null) j.Error = err;
                    // The job is not finished here: it ends when the matching fs_done reaches
                    // Handle, or locally in the catch below.
                    if (j.Cancelled) fs.WriteJson(Json.Obj("t", "fs_cancel", "req", j.Req));
                    else fs.WriteJson(Json.Obj("t", "fs_putend", "req", j.Req));
                    Fire(j.Progress, j);
                }
                catch (Exception ex) { j.Error = Friendly.File(ex); Log.E("", ex); Finish(j); }
            }) { IsBackground = true, Name = "fm-yukle" }.Start();
            return j;
        }

        public void Cancel()
        {
            Job j = job;
            if (j == null || j.Finished) return;
            // For an upload only this flag is set, and the upload thread sends fs_cancel itself;
            // that job ends on fs_done. A download is cancelled and finished right away.
            j.Cancelled = true;
            if (j.Download)
            {
                try { fs.WriteJson(Json.Obj("t", "fs_cancel", "req", j.Req)); } catch { }
                j.Rx.Abort();
                j.Error = "İptal edildi";
                Finish(j);
            }
        }

        void Finish(Job j)
        {
            if (j.Finished) return;
            j.Finished = true;
            // The reference check keeps a newer job, started since, from being cleared.
            if (ReferenceEquals(job, j)) job = null;
            Fire(j.Completed, j);
        }
        /// <summary>
        /// Callback exceptions are logged rather than thrown, so the message loop and the upload
        /// thread keep running.
        /// </summary>
        static void Fire(Action<Job> a, Job j) { if (a != null) try { a(j); } catch (Exception e) { Log.E("", e); } }

        public bool Handle(string t, Dictionary<string, object> m)
        {
            // Returns false only for types without the "fs_" prefix, which leaves them to other
            // handlers. Every fs_ message counts as handled, even one that matches nothing.
            if (t == null || !t.StartsWith("fs_")) return false;
            long req = Json.Lng(m, "req", 0);
            if (t == "fs_list")
            {
                Action<string, List<FsItem>, string> cb;
                lock (lists) { lists.TryGetValue(req, out cb); lists.Remove(req); }
                if (cb != null)
                {
                    List<FsItem> list = new List<FsItem>();
                    object raw;
                    if (m.TryGetValue("items", out raw))
                        if (raw is System.Collections.IEnumerable)
                            foreach (object o in (System.Collections.IEnumerable)raw)
                            {
                                var d = o as Dictionary<string, object>;
                                if (d != null) list.Add(FsItem.From(d));
                            }
                    cb(m.ContainsKey("parent") ? Json.Str(m, "parent") : null, list, Json.Str(m, "error"));
                }
                return true;
            }

            Job j = job;
            if (j == null || j.Req != req) return true;
            switch (t)
            {
                case "fs_total":
                    j.Total = Json.Lng(m, "bytes", 0); j.TotalFiles = (int)Json.Lng(m, "files", 0);
                    Fire(j.Progress, j);
                    break;
                case "fs_dir":
                    if (j.Download && !j.Cancelled) j.Rx.MkDir(Json.Str(m, "rel"));
                    break;
                case "fs_file":
                    if (j.Download && !j.Cancelled) j.Rx.BeginFile((uint)Json.Lng(m, "id", 0), Json.Str(m, "rel"));
                    break;
                case "fs_fend":
                    if (j.Download) { j.Rx.EndFile((uint)Json.Lng(m, "id", 0)); j.Files = j.Rx.Files; Fire(j.Progress, j); }
                    break;
                case "fs_prog":
                    // Yükleme yolu ilerlemeyi Fire'dan alır; sayıları yarıştırma.
                    break;
                case "fs_done":
                    // Uploads take the file count from the server and keep the current count if it
                    // is missing; downloads take the byte count from the receiver.
                    if (!j.Download) j.Files = (int)Json.Lng(m, "files", j.Files);
                    else j.Done = j.Rx.Bytes;
                    string e = Json.Str(m, "error");
                    if (!string.IsNullOrEmpty(e)) j.Error = e;
                    // The receiver's error is assigned last, so it overrides any error sent by the
                    // server.
                    if (j.Download && j.Rx.Error != null) j.Error = j.Rx.Error;
                    Finish(j);
                    break;
            }
            return true;
        }

        public bool Chunk(byte[] d)
        {
            // Frames shorter than four bytes, or with a file id below 0x40000000, return false for
            // other consumers. Anything else returns true, even when it is dropped because no
            // download is running or it was cancelled.
            if (d.Length < 4) return false;
            uint id = Proto.FileId(d);
            if (id < 0x40000000u) return false;
            Job j = job;
            if (j == null || !j.Download || j.Cancelled) return true;
            if (j.Rx.Chunk(id, d))
            {
                j.Done = j.Rx.Bytes;
                long now = Environment.TickCount;
                if (now - lastFire > 150) { lastFire = now; Fire(j.Progress, j); }
            }
            return true;
        }
    }
}
