/*
 * Wraps the Win32 calls used to find and capture windows and to save and restore their placement.
 * PrintWindowPixels has the window draw itself into an off-screen 32-bit top-down bitmap the size
 * of its full rectangle. It then copies out only the visible frame that the desktop window manager
 * reports, dropping the invisible resize border. The result is opaque BGRA pixels along with the
 * frame's size and screen position. ThreadDialogWindows enumerates the calling thread's top-level
 * windows and keeps the visible ones whose class is #32770, the standard dialog class used by
 * message boxes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ZallaNix
{
    /// <summary>The Windows calls (user32, gdi32, dwmapi, kernel32) the dialog and ribbon captures make:
    /// window rectangles, messages, the message boxes of this thread, and a window's own pixels; and the
    /// window placement the add-in's windows remember (WPFUtil).</summary>
    internal static class CaptureNative
    {
        /// <summary>
        /// Standard Win32 message ids, passed to SendMessage or PostMessage.
        /// </summary>
        public const int WM_CLOSE = 0x0010;
        public const int WM_NCACTIVATE = 0x0086;
        /// <summary>
        /// SetWindowPos flags that, when combined, keep the window's position and z-order and leave
        /// it inactive, ignoring the x, y and insertAfter arguments.
        /// </summary>
        public const uint SWP_NOMOVE = 0x0002;
        public const uint SWP_NOZORDER = 0x0004;
        public const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// Attribute index telling DwmGetWindowAttribute to return the visible frame rectangle.
        /// </summary>
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        /// <summary>
        /// Asks PrintWindow to render the window's full content, including content it composes
        /// through the desktop window manager.
        /// </summary>
        private const uint PW_RENDERFULLCONTENT = 2;

        /// <summary>
        /// Screen rectangle with exclusive Right and Bottom, so Right - Left is the width in
        /// pixels.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Mirrors the Win32 WINDOWPLACEMENT layout, with each POINT flattened into two ints of the
        /// same size; Win32 requires length to be set to the struct's size before the get or set
        /// calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public int minX, minY;      // ptMinPosition
            public int maxX, maxY;      // ptMaxPosition
            public RECT normalPosition;
        }

        /// <summary>The visible frame of the window on screen, without the invisible resize border; null
        /// when the desktop window manager does not say.</summary>
        public static RECT? FrameBounds(IntPtr hwnd)
        {
            // DwmGetWindowAttribute returns an HRESULT, and only 0 (S_OK) means the rectangle was
            // filled.
            return DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) == 0 ? r : (RECT?)null;
        }

        /// <summary>The visible message boxes and other native dialogs (#32770) of the calling thread.</summary>
        public static List<IntPtr> ThreadDialogWindows()
        {
            var found = new List<IntPtr>();
            // The callback returns true to keep enumerating; the delegate only needs to live
            // during this synchronous call.
            EnumThreadWindows(GetCurrentThreadId(), (h, l) =>
            {
                if (IsWindowVisible(h) && ClassName(h) == "#32770") found.Add(h);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        public static string WindowText(IntPtr hwnd)
        {
            // One extra character makes room for the terminating null, since GetWindowText copies
            // at most maxCount - 1 characters.
            var sb = new StringBuilder(GetWindowTextLength(hwnd) + 1);
            GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>The window's own pixels (32-bit BGRA, top row first, opaque) within its visible frame, as
        /// the window draws them, with the frame's size and its top-left corner on screen.</summary>
        public static byte[] PrintWindowPixels(IntPtr hwnd, out int width, out int height, out int left, out int top)
        {
            GetWindowRect(hwnd, out RECT full);
            // Without a DWM answer the full rectangle is used, so the crop offsets below are zero.
            RECT frame = FrameBounds(hwnd) ?? full;
            int fullWidth = full.Right - full.Left, fullHeight = full.Bottom - full.Top;
            width = frame.Right - frame.Left;
            height = frame.Bottom - frame.Top;
            left = frame.Left;
            top = frame.Top;

            // A negative biHeight makes the DIB top-down; biCompression left at 0 means
            // uncompressed RGB.
            var info = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = fullWidth,
                biHeight = -fullHeight,         // top row first
                biPlanes = 1,
                biBitCount = 32,
            };
            IntPtr screen = GetDC(IntPtr.Zero);
            IntPtr dc = CreateCompatibleDC(screen);
            // Usage 0 selects RGB colour entries; bits receives the address of the pixel memory
            // that PrintWindow writes.
            IntPtr bitmap = CreateDIBSection(dc, ref info, 0, out IntPtr bits, IntPtr.Zero, 0);
            // The previous object is kept so it can be put back before the bitmap is deleted.
            IntPtr old = SelectObject(dc, bitmap);
            try
            {
                PrintWindow(hwnd, dc, PW_RENDERFULLCONTENT);
                var pixels = new byte[width * height * 4];
                // Offset of the visible frame inside the full bitmap. For example, a full left of
                // 100 and a frame left of 107 give dx = 7. The source row stride is fullWidth * 4,
                // because 32-bit rows need no padding.
                int dx = frame.Left - full.Left, dy = frame.Top - full.Top;
                for (int row = 0; row < height; row++)
                    Marshal.Copy(bits + ((dy + row) * fullWidth + dx) * 4, pixels, row * width * 4, width * 4);
                // Every alpha byte is set to 0xFF, so the pixels start fully opaque for
                // CaptureImage's corner masking.
                for (int p = 3; p < pixels.Length; p += 4) pixels[p] = 0xFF;
                return pixels;
            }
            finally
            {
                // The bitmap is deselected before DeleteObject, and the memory DC is deleted
                // before the screen DC is released.
                SelectObject(dc, old);
                DeleteObject(bitmap);
                DeleteDC(dc);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }

        private static string ClassName(IntPtr hwnd)
        {
            // 256 characters is the longest window class name Win32 allows.
            var sb = new StringBuilder(256);
            GetClassName(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// Only biSize, biWidth, biHeight, biPlanes and biBitCount are set here; the other fields
        /// stay 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT placement);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT placement);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        /// <summary>
        /// SendMessage waits until the window has handled the message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// PostMessage queues the message and returns without waiting.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Visits only the thread's top-level windows.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER info, uint usage, out IntPtr bits, IntPtr section, uint offset);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr obj);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// Returns an HRESULT rather than a BOOL.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
    }
}
