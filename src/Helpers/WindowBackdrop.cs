/*
 * Styles a WPF window's native frame through DWM and GDI calls on its window handle. Apply asks
 * DWM for a dark title bar and rounded corners. UpdateWindowRegion clips the window to a rounded
 * rectangle sized from its current screen bounds, or removes the clip while the window is
 * maximized. Both do nothing until the window's native handle exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ShellFrame.Helpers
{
    internal static class WindowBackdrop
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
        private const int DWMWCP_ROUND = 2;
        private const int DWMSBT_TABBEDWINDOW = 4;
        private const int DWMSBT_TRANSIENTWINDOW = 3;
        private const int WCA_ACCENT_POLICY = 19;
        private const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;
        private const int ACCENT_ENABLE_HOSTBACKDROP = 5;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowRgn(IntPtr hwnd, IntPtr hRgn, bool redraw);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateRoundRectRgn(int leftRect, int topRect, int rightRect, int bottomRect, int widthEllipse, int heightEllipse);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr handle);

        public static void Apply(Window window)
        {
            // The handle is zero until WPF has created the native window.
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            try
            {
                var useDarkMode = 1;
                // Each value is passed as a 4-byte int and the returned HRESULTs are ignored, so a
                // refused attribute just leaves the frame as it was.
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDarkMode, Marshal.SizeOf(typeof(int)));

                var cornerPreference = DWMWCP_ROUND;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPreference, Marshal.SizeOf(typeof(int)));
            }
            catch
            {
            }
        }

        public static void UpdateWindowRegion(Window window, int cornerRadius)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // Passing a zero region removes any clip, so a maximized window is not cut at its
            // corners.
            if (window.WindowState == WindowState.Maximized)
            {
                SetWindowRgn(hwnd, IntPtr.Zero, true);
                return;
            }

            if (!GetWindowRect(hwnd, out var rect))
            {
                return;
            }

            // The size comes from the screen rectangle in physical pixels, with at least 1 in each
            // direction.
            var width = Math.Max(1, rect.Right - rect.Left);
            var height = Math.Max(1, rect.Bottom - rect.Top);
            // CreateRoundRectRgn takes the width and height of the corner ellipse, so the radius
            // is doubled; a cornerRadius of 8 gives 16, and the least allowed is 2.
            var radius = Math.Max(2, cornerRadius * 2);

            // GDI leaves out the right and bottom edges of the rectangle, hence the +1 so the
            // region covers the whole window.
            var region = CreateRoundRectRgn(0, 0, width + 1, height + 1, radius, radius);
            if (region == IntPtr.Zero)
            {
                return;
            }

            // Once SetWindowRgn succeeds the system owns the region; only on failure is it still
            // ours to delete, which keeps the GDI handle from leaking.
            if (SetWindowRgn(hwnd, region, true) == 0)
            {
                DeleteObject(region);
            }
        }

        private static bool TrySetAccentPolicy(IntPtr hwnd, AccentPolicy accent)
        {
            var accentStructSize = Marshal.SizeOf(typeof(AccentPolicy));
            var ptr = Marshal.AllocHGlobal(accentStructSize);
            try
            {
                Marshal.StructureToPtr(accent, ptr, false);

                var data = new WindowCompositionAttributeData
                {
                    Attribute = WCA_ACCENT_POLICY,
                    SizeOfData = accentStructSize,
                    Data = ptr
                };

                return SetWindowCompositionAttribute(hwnd, ref data) != 0;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        /// <summary>
        /// Matches the Win32 RECT layout that GetWindowRect fills in screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
