/*
 * Wraps the Windows calls the pets need: Scale turns device pixels into WPF units, NoActivate
 * restyles a pet window, and Perches lists other programs' windows as rectangles to stand on.
 * Perches walks each top-level window, filters it, takes its bounds, divides them by Scale and
 * clips them to the work area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SystemsDesktopPets
{
  // The program's own calls into Windows.
  internal static class Native
  {
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x8000000;
    private const int SM_CXSCREEN = 0;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
      /// <summary>
      /// Field order matters: Sequential layout lays the four ints out in the order Windows writes
      /// them, 16 bytes in all, which is the size passed to DwmGetWindowAttribute.
      /// </summary>
      public int Left, Top, Right, Bottom;
    }

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr data);

    [DllImport("user32.dll")]
    internal static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr data);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr window);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out RECT box);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out RECT value, int size);

    // Device pixels per WPF unit: the screen width in pixels over the same width in WPF units.
    internal static double Scale
    {
      // Example: a primary screen 2880 pixels wide that WPF reports as 1920 units gives a scale of
      // 1.5.
      get { return GetSystemMetrics(SM_CXSCREEN) / SystemParameters.PrimaryScreenWidth; }
    }

    // Keeps a pet window from being activated and out of Alt+Tab.
    internal static void NoActivate(Window window)
    {
      IntPtr handle = new WindowInteropHelper(window).Handle;
      // Reads the current extended style and ORs the two flags into it, so styles already set stay
      // in place.
      SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    /// <summary>
    /// The visible, non-minimized, titled top-level windows of other programs, cut to the work area,
    /// in WPF units. Tool windows, the desktop and windows cloaked by the system are left out.
    /// </summary>
    internal static List<Rect> Perches(Rect workArea)
    {
      var perches = new List<Rect>();
      uint self = (uint)Process.GetCurrentProcess().Id;
      IntPtr shell = GetShellWindow();
      double scale = Scale;
      EnumWindows(delegate(IntPtr window, IntPtr data)
      {
        uint process;
        int cloaked;
        RECT box;
        GetWindowThreadProcessId(window, out process);
        // A failed cloak query counts as not cloaked. Bounds come from the frame attribute, which
        // leaves out the invisible resize border. GetWindowRect is tried only when that call
        // fails, and the window is skipped if both fail.
        if (process != self && window != shell && IsWindowVisible(window) && !IsIconic(window)
          && GetWindowTextLength(window) > 0
          && (GetWindowLong(window, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) == 0
          && (DwmGetWindowAttribute(window, DWMWA_CLOAKED, out cloaked, 4) != 0 || cloaked == 0)
          && (DwmGetWindowAttribute(window, DWMWA_EXTENDED_FRAME_BOUNDS, out box, 16) == 0 || GetWindowRect(window, out box)))
        {
          // Example: at scale 1.5, a box from (300,150) to (1500,900) becomes x 200, y 100, width
          // 800, height 500.
          var r = new Rect(box.Left / scale, box.Top / scale, (box.Right - box.Left) / scale, (box.Bottom - box.Top) / scale);
          r.Intersect(workArea);
          // A window wholly outside the work area leaves r empty, and an empty rect's size is not
          // positive, so the window is dropped.
          if (r.Width > 0 && r.Height > 0) perches.Add(r);
        }
        // Returning true keeps EnumWindows going through every top-level window.
        return true;
      }, IntPtr.Zero);
      return perches;
    }
  }
}
