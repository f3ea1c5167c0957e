using System;
using System.Collections.Generic;

namespace CalroZo
{
    // SKELETON: to be written (issue 5).
    public class FsItem
    {
        public static FsItem From(Dictionary<string, object> d) { return new FsItem(); }
    }
    public static class FsUtil
    {
        public class Entry { public bool IsDir; }
        public static List<Entry> Walk(List<string> paths, out long total) { total = 0; return new List<Entry>(); }
        public static List<FsItem> List(string path, out string parent, out string error) { parent = null; error = null; return new List<FsItem>(); }
        public static string Human(long n) { return n.ToString(); }
    }
    public class FsReceiver
    {
        public FsReceiver(string dir) { }
        public int Files; public long Bytes; public string Error;
        public void MkDir(string rel) { }
        public void BeginFile(uint id, string rel) { }
        public bool Chunk(uint id, byte[] d) { return false; }
        public void EndFile(uint id) { }
        public void Abort() { }
    }
    public static class FsSender
    {
        public static int Send(FrameStream fs, long req, List<FsUtil.Entry> es, Func<bool> cancelled, Action<long> progress, out long sent, out string err) { sent = 0; err = null; return 0; }
    }
}
