/*
 * Moves a native window onto given screen bounds and shows it, using Win32 SetWindowPos.
 */
using System;
using System.Runtime.InteropServices;
using Lanrotor.Core.Presentations;

namespace Lanrotor.App.Presentations;

internal static class PresentationInterop
{
    private const int SWP_SHOWWINDOW = 0x0040;
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    public static void MoveWindow(IntPtr hwnd, ScreenBounds b)
    {
        if (hwnd == IntPtr.Zero) return;
        // A null hWndInsertAfter is HWND_TOP, so the window is also raised to the top.
        SetWindowPos(hwnd, IntPtr.Zero, b.X, b.Y, b.Width, b.Height, SWP_SHOWWINDOW);
    }
}
