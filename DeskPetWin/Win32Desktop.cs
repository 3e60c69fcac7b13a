using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DeskPet.Win;

/// <summary>
/// The Win32 desktop as the library sees it: points, y up, origin at the primary screen's
/// bottom-left. Win32 gives pixels, y down, origin at the primary screen's top-left.
/// </summary>
public sealed class Win32Desktop : IDesktop
{
    /// <summary>Pixels per point: the system DPI over 96.</summary>
    public static readonly double scale = Native.GetDpiForSystem() / 96.0 is > 0 and var s ? s : 1;
    /// <summary>The primary screen's bottom edge in pixels, which is the library's y = 0.</summary>
    static int primaryBottom;

    readonly Dictionary<int, string> processNames = new();

    public int myPID { get; } = Environment.ProcessId;

    public static CGPoint toLib(int x, int y) => new(x / scale, (primaryBottom - y) / scale);

    /// <summary>The pixel position of a point in the library's coordinates.</summary>
    public static (int x, int y) toPixels(CGPoint p) =>
        ((int)Math.Round(p.x * scale), (int)Math.Round(primaryBottom - p.y * scale));

    static CGRect toLib(Native.RECT r) =>
        new(r.left / scale, (primaryBottom - r.bottom) / scale, (r.right - r.left) / scale, (r.bottom - r.top) / scale);

    public static CGPoint cursor()
    {
        Native.GetCursorPos(out var p);
        return toLib(p.X, p.Y);
    }

    public IReadOnlyList<ScreenInfo> screens()
    {
        var monitors = new List<Native.MONITORINFO>();
        Native.EnumDisplayMonitors(default, default, (nint m, nint _, ref Native.RECT _, nint _) =>
        {
            var info = new Native.MONITORINFO { cbSize = (uint)Marshal.SizeOf<Native.MONITORINFO>() };
            if (Native.GetMonitorInfoW(m, ref info)) monitors.Add(info);
            return true;
        }, default);
        // The primary screen comes first.
        monitors.Sort((a, b) => (b.dwFlags & Native.MONITORINFOF_PRIMARY).CompareTo(a.dwFlags & Native.MONITORINFOF_PRIMARY));
        if (monitors.Count == 0) return [];
        primaryBottom = monitors[0].rcMonitor.bottom;

        var list = new List<ScreenInfo>();
        foreach (var m in monitors)
        {
            (double, double)? dock = null;
            // The taskbar is the dock when it sits along the primary screen's bottom edge.
            if (list.Count == 0 && Native.FindWindowW("Shell_TrayWnd", null) is var bar and not 0
                && Native.GetWindowRect(bar, out var r) && r.right - r.left > r.bottom - r.top
                && r.top >= m.rcWork.bottom - 1)
                dock = (r.left / scale, r.right / scale);
            list.Add(new ScreenInfo(toLib(m.rcMonitor), toLib(m.rcWork), dock));
        }
        return list;
    }

    /// <summary>Other programs' visible top-level windows, front to back (EnumWindows' order).</summary>
    public IReadOnlyList<TrackedWindow> windows()
    {
        var list = new List<TrackedWindow>();
        Native.EnumWindows((h, _) =>
        {
            if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return true;
            if ((Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE) & Native.WS_EX_TOOLWINDOW) != 0) return true;
            if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            Native.GetWindowThreadProcessId(h, out var pid);
            if (pid == myPID || !Native.GetWindowRect(h, out var r) || r.right <= r.left || r.bottom <= r.top) return true;
            list.Add(new TrackedWindow((uint)h, toLib(r), owner((int)pid), (int)pid));
            return true;
        }, default);
        return list;
    }

    public CGRect? windowFrame(uint id) =>
        Native.IsWindowVisible((nint)id) && !Native.IsIconic((nint)id) && Native.GetWindowRect((nint)id, out var r) ? toLib(r) : null;

    public int? frontPID()
    {
        var h = Native.GetForegroundWindow();
        if (h == 0) return null;
        Native.GetWindowThreadProcessId(h, out var pid);
        return (int)pid;
    }

    string owner(int pid)
    {
        if (!processNames.TryGetValue(pid, out var name))
        {
            try { name = Process.GetProcessById(pid).ProcessName; } catch { name = ""; }
            processNames[pid] = name;
        }
        return name;
    }

    /// <summary>Seconds since the user last touched the mouse or keyboard.</summary>
    public static double idleSeconds()
    {
        var info = new Native.LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<Native.LASTINPUTINFO>() };
        return Native.GetLastInputInfo(ref info) ? unchecked(Native.GetTickCount() - info.dwTime) / 1000.0 : 0;
    }
}
