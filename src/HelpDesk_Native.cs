/*
 * Declares plain structs whose fields follow the Win32 bitmap-info, cursor-info and point layouts
 * field for field, in declaration order.
 */
using System;

namespace CalroZo
{
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        /// <summary>
        /// Holds a single color-table entry after the header.
        /// </summary>
        public uint cols;
    }

    public struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    public struct CURSORINFO
    {
        /// <summary>
        /// Win32 expects this set to the struct's size in bytes before the call.
        /// </summary>
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public POINT ptScreenPos;
    }

    public struct POINT
    {
        public int x;
        public int y;
    }
}
