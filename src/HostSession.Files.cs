using System;
using System.Collections.Generic;

namespace CalroZo
{
    // SKELETON: to be written (issue 5). The host end of the file messages.
    public partial class HostSession
    {
        /// <summary>file_offer/file_end and fs_* messages; true when handled.</summary>
        bool HandleFiles(string t, Dictionary<string, object> m) { return false; }
        /// <summary>A type 5 chunk.</summary>
        void FileChunk(byte[] d) { }
        /// <summary>The session ended: stop transfers, close files.</summary>
        void CloseFiles() { }
    }
}
