/*
 * Tests file transfer end to end without a network. FsUtil.Walk lists what to send, and
 * FsSender.Send writes it as frames into a MemoryStream. Those frames are replayed into an
 * FmClient download or fed straight into an FsReceiver. The tests check sizes and contents,
 * renaming on name clashes, skipping unreadable entries with a reason, cancelling mid-file with
 * cleanup by Abort, refusing paths that leave the target folder, and FsUtil.List for folders,
 * drives and missing paths. Each test gets its own temp folder holding src and dst, deleted
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CalroZo;
using Xunit;

namespace CalroZo.Tests
{
    public class FsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh GUID-named folder.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "fs-tests-" + Guid.NewGuid().ToString("N"));
        readonly string src, dst;

        public FsTests()
        {
            src = Directory.CreateDirectory(Path.Combine(tmp, "src")).FullName;
            dst = Directory.CreateDirectory(Path.Combine(tmp, "dst")).FullName;
        }
        /// <summary>
        /// Deletion errors are swallowed so a leftover that cannot be removed does not fail the
        /// test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(tmp, true); } catch { } }

        /// <summary>
        /// A seeded Random gives the same bytes for the same n and seed, so a test can rebuild the
        /// expected contents instead of keeping them.
        /// </summary>
        static byte[] Bytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }
        string Put(string rel, byte[] data)
        {
            // rel is written with '/' and turned into the platform separator under src.
            string p = Path.Combine(src, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, data);
            return p;
        }

        /// <summary>Sends entries into a buffer, then plays the frames into an FmClient download the
        /// way ViewerSession's loop does (JSON to Handle, type 5 to Chunk).</summary>
        static FmClient.Job Download(List<string> paths, string into, Func<bool> cancelled, out List<string> seen)
        {
            var wire = new MemoryStream();
            // The factory hands out a FrameStream over an empty MemoryStream, so whatever the
            // client writes goes nowhere and only the replayed frames below drive it.
            var fm = new FmClient(() => new FrameStream(new MemoryStream()));
            // Download registers the job and gives it the request id that Send is then given.
            FmClient.Job job = fm.Download(paths, into, null, null);
            long total, sent; string err;
            var es = FsUtil.Walk(paths, out total);
            int files = FsSender.Send(new FrameStream(wire), job.Req, es, cancelled, null, out sent, out err);
            // The closing fs_done carries the file count and error from Send; after Handle takes
            // it, the job reports Finished.
            new FrameStream(wire).WriteJson(Json.Obj("t", "fs_done", "req", job.Req, "files", files, "error", err));
            // Rewinds so the same stream is read from its start.
            wire.Position = 0;
            var rd = new FrameStream(wire);
            byte t; byte[] p;
            seen = new List<string>();
            while (rd.Read(out t, out p))
            {
                // File chunk frames carry an id of at least 0x40000000, read by Proto.FileId, and
                // go to Chunk; every other frame is JSON for Handle.
                if (t == K.T_FILE) { Assert.True(Proto.FileId(p) >= 0x40000000u); Assert.True(fm.Chunk(p)); continue; }
                var m = Json.Parse(Encoding.UTF8.GetString(p));
                seen.Add(Json.Str(m, "t"));
                Assert.True(fm.Handle(Json.Str(m, "t"), m));
            }
            Assert.True(job.Finished);
            return job;
        }

        [Fact]
        public void TreeRoundTripsWithSizesAndContents()
        {
            // a and b have different sizes, so mixing them up fails. total must be 307207 + 5000 =
            // 312207, because folders and the empty file add nothing.
            byte[] a = Bytes(300 * 1024 + 7, 1), b = Bytes(5000, 2);
            string pa = Put("a.txt", a);
            Put("proje/b.bin", b);
            Put("proje/alt/bos.dat", new byte[0]);
            Directory.CreateDirectory(Path.Combine(src, "proje", "alt", "boş klasör"));
            File.WriteAllText(Path.Combine(dst, "a.txt"), "eski");               // a clash

            long total;
            var es = FsUtil.Walk(new List<string> { pa, Path.Combine(src, "proje") }, out total);
            Assert.Equal(a.Length + b.Length, total);
            // Rel uses '/' and is relative to each root's parent. Each folder is listed before
            // what it holds, and within a folder its files come before its subfolders.
            Assert.Equal(new[] { "a.txt", "proje", "proje/b.bin", "proje/alt", "proje/alt/bos.dat", "proje/alt/boş klasör" }, es.Select(e => e.Rel));

            List<string> seen;
            var job = Download(new List<string> { pa, Path.Combine(src, "proje") }, dst, null, out seen);
            Assert.Null(job.Error);
            // Three files, counting the empty bos.dat; folders are not counted.
            Assert.Equal(3, job.Files);
            Assert.Equal(total, job.Done);
            // The clashing a.txt is left alone, and the new one gets " (1)" before the extension.
            Assert.Equal("eski", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal(a, File.ReadAllBytes(Path.Combine(dst, "a (1).txt")));
            Assert.Equal(b, File.ReadAllBytes(Path.Combine(dst, "proje", "b.bin")));
            Assert.Empty(File.ReadAllBytes(Path.Combine(dst, "proje", "alt", "bos.dat")));
            // Empty folders are recreated, and the non-ASCII name survives.
            Assert.True(Directory.Exists(Path.Combine(dst, "proje", "alt", "boş klasör")));
        }

        [Fact]
        public void ExistingFolderIsRenamedAndKeepsItsContents()
        {
            Put("proje/b.bin", Bytes(10, 3));
            // An existing target folder is not merged into: the download becomes "proje (1)" and
            // the old folder stays empty.
            Directory.CreateDirectory(Path.Combine(dst, "proje"));
            List<string> seen;
            Download(new List<string> { Path.Combine(src, "proje") }, dst, null, out seen);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dst, "proje")));
            Assert.Equal(Bytes(10, 3), File.ReadAllBytes(Path.Combine(dst, "proje (1)", "b.bin")));
        }

        [Fact]
        public void UnreadableFileIsSkippedWithItsReason()
        {
            string ok = Put("iyi.txt", Bytes(100, 4));
            List<string> seen;
            // The first path does not exist. Its error names it by file name, and the transfer
            // goes on with the next path.
            var job = Download(new List<string> { Path.Combine(src, "yok.txt"), ok }, dst, null, out seen);
            Assert.Equal("yok.txt: dosya bulunamadı", job.Error);
            Assert.Equal(1, job.Files);
            Assert.Equal(new[] { "iyi.txt" }, Directory.GetFiles(dst).Select(Path.GetFileName));
        }

        [Fact]
        public void CancelStopsMidFileAndAbortDropsThePartialFile()
        {
            // Four chunks, so stopping after two lands mid-file.
            string big = Put("buyuk.bin", Bytes(4 * FsSender.CHUNK, 5));
            var wire = new MemoryStream();
            long total, sent; string err; int calls = 0;
            var es = FsUtil.Walk(new List<string> { big, Put("sonra.txt", Bytes(10, 6)) }, out total);
            // Uses request id 9. The progress callback counts calls, and the cancel check turns
            // true once it has run twice. The asserts show the sender stops after exactly two
            // chunks, with no file finished and sonra.txt never sent.
            int files = FsSender.Send(new FrameStream(wire), 9, es, () => calls >= 2, d => calls++, out sent, out err);
            Assert.Equal(0, files);
            Assert.Equal(2L * FsSender.CHUNK, sent);

            // This receiver writes straight into dst and is fed the frames by hand rather than
            // through FmClient.
            var rx = new FsReceiver(dst);
            wire.Position = 0;
            var rd = new FrameStream(wire);
            byte t; byte[] p; var types = new List<string>();
            while (rd.Read(out t, out p))
            {
                if (t == K.T_FILE) { Assert.True(rx.Chunk(Proto.FileId(p), p)); continue; }
                var m = Json.Parse(Encoding.UTF8.GetString(p));
                types.Add(Json.Str(m, "t"));
                // Each fs_file message opens the file named by its id and rel.
                rx.BeginFile((uint)Json.Lng(m, "id"), Json.Str(m, "rel"));
            }
            Assert.Equal(new[] { "fs_file" }, types);                      // no fs_fend, nothing after
            // The partial file is on disk, holding the two chunks that arrived.
            Assert.Equal(2L * FsSender.CHUNK, new FileInfo(Path.Combine(dst, "buyuk.bin")).Length);
            // Abort removes the unfinished file, leaving dst empty with no file counted.
            rx.Abort();
            Assert.Empty(Directory.GetFileSystemEntries(dst));
            Assert.Equal(0, rx.Files);
        }

        /// <summary>
        /// Relative escapes, rooted Unix and Windows paths, a drive path and an empty name must
        /// each be refused.
        /// </summary>
        [Theory]
        [InlineData("../kacak.txt")]
        [InlineData("a/../../kacak.txt")]
        [InlineData("/tmp/kacak.txt")]
        [InlineData("\\kacak.txt")]
        [InlineData("C:/kacak.txt")]
        [InlineData("")]
        public void ReceiverRefusesPathsOutsideItsFolder(string rel)
        {
            string inner = Directory.CreateDirectory(Path.Combine(dst, "ic")).FullName;
            var rx = new FsReceiver(inner);
            // BeginFile returns null for a refused path, MkDir leaves nothing behind, and a chunk
            // for the never-begun id is refused.
            Assert.Null(rx.BeginFile(0x40000001u, rel));
            rx.MkDir(rel);
            Assert.False(rx.Chunk(0x40000001u, new byte[] { 0x40, 0, 0, 1, 42 }));
            Assert.NotNull(rx.Error);
            Assert.Empty(Directory.GetFileSystemEntries(inner));
            // Nothing landed beside inner in dst either, so no escape path was followed.
            Assert.Equal(new[] { inner }, Directory.GetFileSystemEntries(dst));
            Assert.False(File.Exists("/tmp/kacak.txt"));
        }

        [Fact]
        public void ListGivesFoldersFirstWithParentAndSizes()
        {
            // 1536 bytes feeds the Human check below: 1536 / 1024 = 1.5, shown with a comma as
            // "1,5 KB".
            Put("b.txt", Bytes(1536, 7));
            Put("A.txt", Bytes(3, 8));
            Directory.CreateDirectory(Path.Combine(src, "z klasör"));
            string parent, error;
            var items = FsUtil.List(src, out parent, out error);
            Assert.Null(error);
            Assert.Equal(tmp, parent);
            // The folder comes first even though its name sorts last, then the files by name.
            Assert.Equal(new[] { "z klasör", "A.txt", "b.txt" }, items.Select(i => i.Name));
            Assert.Equal(new[] { true, false, false }, items.Select(i => i.IsDir));
            Assert.Equal(1536, items[2].Size);
            Assert.Equal(Path.Combine(src, "b.txt"), items[2].Path);
            // The wire form parses back to the same item.
            var back = FsItem.From(Json.Parse(Json.Ser(items[2].ToDict())));
            // ToDict, Json.Ser, Json.Parse and FsItem.From round-trip an item, with Size coming
            // back as long.
            Assert.Equal(new object[] { "b.txt", items[2].Path, false, 1536L }, new object[] { back.Name, back.Path, back.IsDir, back.Size });
            Assert.Equal("1,5 KB", FsUtil.Human(1536));

            FsUtil.List(Path.GetPathRoot(src), out parent, out error);
            Assert.Equal("", parent);                                         // a root goes up to the drive list
        }

        [Fact]
        public void DriveListAndMissingFolder()
        {
            string parent, error;
            var drives = FsUtil.List("", out parent, out error);
            // The drive list is the top level, so its parent is null, unlike a root whose parent
            // is the empty string.
            Assert.Null(parent);
            Assert.Null(error);
            Assert.Contains(drives, d => d.IsDrive && d.IsDir && d.Path == Path.GetPathRoot(src));

            // A missing folder gives an empty list, an error text, and its containing folder as
            // the parent.
            var none = FsUtil.List(Path.Combine(src, "yok"), out parent, out error);
            Assert.Empty(none);
            Assert.Equal("klasör bulunamadı", error);
            Assert.Equal(src, parent);
        }
    }
}
