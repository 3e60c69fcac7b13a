using System.Runtime.InteropServices;
using SkiaSharp;

namespace DeskPet.Win;

/// <summary>
/// A per-pixel-alpha window drawn with UpdateLayeredWindow: the whole point of the rewrite is
/// that the cat is its own window, so a click on its fur reaches this window's wndproc and
/// nothing underneath it.
/// </summary>
public class LayeredWindow : IDisposable
{
    const string className = "DeskPetLayeredWindow";
    static bool classRegistered;

    // Every wndproc arrives on the UI thread, so plain nint values in a Dictionary are safe.
    static readonly Native.WndProc wndProc = staticWndProc;
    static readonly Dictionary<nint, LayeredWindow> windows = new();

    public nint handle { get; private set; }
    public int width { get; private set; }
    public int height { get; private set; }
    public int x { get; private set; }
    public int y { get; private set; }
    public bool isVisible { get; private set; }
    public bool clickThrough { get; private set; } = true;

    // DIB: the surface draws straight into this memory, which the layered window then shows.
    nint memDC, bitmap, oldBitmap, bits;
    SKSurface? surface;
    byte opacity = 255;

    public LayeredWindow(int width, int height)
    {
        // The class is registered once per process and reused by every window.
        registerClass();
        // WS_EX_LAYERED is fixed at creation for a UpdateLayeredWindow surface. NOACTIVATE keeps focus with
        // whatever the owner was using, so writing beside your pet no longer tears the sentence apart.
        // The window starts click-through.
        const int exStyle = Native.WS_EX_LAYERED | Native.WS_EX_TOPMOST
                          | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TRANSPARENT;
        handle = Native.CreateWindowExW(
            exStyle, className, AppInfo.name,
            Native.WS_POPUP, 0, 0, Math.Max(1, width), Math.Max(1, height), default, default,
            Native.GetModuleHandleW(null), default);
        if (handle == default)
            throw new InvalidOperationException("CreateWindowEx failed: " + Marshal.GetLastWin32Error());
        // Registered before resize so any message sent from here on finds its window.
        windows[handle] = this;
        resize(width, height);
    }

    static void registerClass()
    {
        if (classRegistered) return;
        Native.WNDCLASSEXW klass = new()
        {
            cbSize = (uint)Marshal.SizeOf<Native.WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProc),
            hInstance = Native.GetModuleHandleW(null),
            hCursor = Native.LoadCursorW(default, Native.IDC_ARROW),
            lpszClassName = className,
        };
        if (Native.RegisterClassExW(ref klass) == 0)
            throw new InvalidOperationException("RegisterClassEx failed: " + Marshal.GetLastWin32Error());
        classRegistered = true;
    }

    /// <summary>Reallocates the backing surface bitmap. Cheap when the size has not changed.</summary>
    public void resize(int w, int h)
    {
        w = Math.Max(1, w); h = Math.Max(1, h);
        // The surface check forces the first allocation even though width and height start at the
        // requested size.
        if (w == width && h == height && surface is not null) return;
        // Skia must release the old DIB before it is freed, so freeBuffer disposes the surface
        // first.
        freeBuffer();
        width = w; height = h;

        nint screenDC = Native.GetDC(default);
        memDC = Native.CreateCompatibleDC(screenDC);
        // The screen DC is only needed to make the memory DC compatible, so it is released at
        // once.
        Native.ReleaseDC(default, screenDC);

        // Negative height: top-down rows, so row 0 is the top of the window.
        Native.BITMAPINFO header = new()
        {
            bmiHeader = new Native.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
                biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32, biCompression = 0
            }
        };
        bitmap = Native.CreateDIBSection(memDC, ref header, 0, out bits, default, 0);
        if (bitmap == default || bits == default)
            throw new InvalidOperationException("CreateDIBSection failed");
        // The old bitmap is kept so freeBuffer can select it back before deleting the DC.
        oldBitmap = Native.SelectObject(memDC, bitmap);

        // Premultiplied BGRA: the DIB's layout, and what UpdateLayeredWindow composites.
        var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        // Row stride is width × 4 bytes: 32 bits per pixel with no padding.
        surface = SKSurface.Create(info, bits, w * 4);
    }

    void freeBuffer()
    {
        surface?.Dispose(); surface = null;
        if (memDC != default)
        {
            // A DIB must be deselected from its DC before DeleteObject can free it.
            if (oldBitmap != default) Native.SelectObject(memDC, oldBitmap);
            Native.DeleteDC(memDC);
        }
        if (bitmap != default) Native.DeleteObject(bitmap);
        memDC = bitmap = oldBitmap = bits = default;
    }

    /// <summary>Renders a frame at 1:1 and presents it. The painter draws in pixel coordinates.</summary>
    public void draw(Action<SKCanvas> painter)
    {
        if (surface is null) return;
        var canvas = surface.Canvas;
        canvas.ResetMatrix();
        // Clearing to transparent each frame keeps the previous pose from showing through the
        // alpha.
        canvas.Clear(SKColors.Transparent);
        painter(canvas);
        // Flush makes sure every pixel has reached the DIB before UpdateLayeredWindow reads it.
        canvas.Flush();
        present();
    }

    void present()
    {
        // Skips presenting after Dispose or before a buffer exists.
        if (handle == default || memDC == default) return;
        nint screenDC = Native.GetDC(default);
        Native.POINT position = new(x, y), src = new(0, 0);
        Native.SIZE size = new(width, height);
        Native.BLENDFUNCTION blend = new()
        {
            BlendOp = Native.AC_SRC_OVER, BlendFlags = 0,
            SourceConstantAlpha = opacity, AlphaFormat = Native.AC_SRC_ALPHA
        };
        // Position, size, pixels and constant opacity all go in one call, so opacity changes need
        // a present.
        Native.UpdateLayeredWindow(handle, screenDC, ref position, ref size, memDC, ref src, 0, ref blend,
            Native.ULW_ALPHA);
        Native.ReleaseDC(default, screenDC);
    }

    public void setOpacity(double a)
    {
        // Clamped to 0…1 before scaling: 0.5 gives 128.
        opacity = (byte)Math.Round(255 * Math.Clamp(a, 0, 1));
        if (isVisible) present(); // opacity lives in the same UpdateLayeredWindow call as the pixels
    }

    public void moveTo(int px, int py)
    {
        // Skipping unchanged positions avoids a SetWindowPos call on every frame of a pet standing
        // still.
        if (px == x && py == y) return;
        x = px; y = py;
        Native.SetWindowPos(handle, default, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOSENDCHANGING);
    }

    public void show()
    {
        if (isVisible) return;
        isVisible = true;
        // Showing with HWND_TOPMOST also re-asserts the topmost band each time the pet comes back.
        Native.SetWindowPos(handle, Native.HWND_TOPMOST, x, y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
    }

    public void hide()
    {
        if (!isVisible) return;
        isVisible = false;
        // 0 is SW_HIDE; the pixel buffer is kept for the next show.
        Native.ShowWindow(handle, 0);
    }

    /// <summary>
    /// z-order inside the always-on-top band. A plain SetWindowPos(HWND_TOP) would push this pet
    /// above another pet's sign the moment it was clicked, the arbitration rule inverted.
    /// </summary>
    public void bringToTop() => Native.SetWindowPos(handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
        Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);

    public void placeBelow(LayeredWindow other) => Native.SetWindowPos(handle, other.handle, 0, 0, 0, 0,
        Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);

    /// <summary>
    /// Arguments are swapped on purpose: it moves the other window below this one.
    /// </summary>
    public void placeAbove(LayeredWindow other) => Native.SetWindowPos(other.handle, handle, 0, 0, 0, 0,
        Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);

    /// <summary>
    /// WS_EX_TRANSPARENT decides per-window whether the system hit-tests it at all: with it the
    /// click falls through to whatever is below and this wndproc never sees it; without it the
    /// click lands here and the pet can be picked up.
    /// </summary>
    public void setClickThrough(bool through)
    {
        // The cached flag avoids a style read/write per mouse move; style changes made elsewhere
        // would bypass it.
        if (through == clickThrough) return;
        clickThrough = through;
        long style = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE);
        style = through ? style | Native.WS_EX_TRANSPARENT : style & ~(long)Native.WS_EX_TRANSPARENT;
        Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE, new(style));
    }

    public void captureMouse() => Native.SetCapture(handle);
    public void releaseMouse() => Native.ReleaseCapture();

    // ---- Messages --------------------------------------------------------------

    static nint staticWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // Messages for windows not yet registered or already removed fall through to
        // DefWindowProc.
        if (windows.TryGetValue(hWnd, out var win))
        {
            try
            {
                if (win.handleMessage(msg, wParam, lParam) is { } result) return result;
            }
            catch (Exception e) { Log.error($"window message {msg}", e); }
        }
        return Native.DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    protected virtual nint? handleMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            // Clicking the pet must not take focus from whatever the owner was using.
            case Native.WM_MOUSEACTIVATE:
                return (nint)Native.MA_NOACTIVATE;

            case Native.WM_LBUTTONDOWN:
                { var (cx, cy) = cursorPixels(); onLeftDown?.Invoke(cx, cy); return 0; }
            case Native.WM_LBUTTONUP:
                { var (cx, cy) = cursorPixels(); onLeftUp?.Invoke(cx, cy); return 0; }
            case Native.WM_RBUTTONDOWN:
                { var (cx, cy) = cursorPixels(); onRightDown?.Invoke(cx, cy); return 0; }
            case Native.WM_MOUSEMOVE:
                if (!tracking)
                {
                    Native.TRACKMOUSEEVENT tme = new() { cbSize = (uint)Marshal.SizeOf<Native.TRACKMOUSEEVENT>(), dwFlags = Native.TME_LEAVE, hwndTrack = handle };
                    // TME_LEAVE is one-shot, so tracking is re-armed on the first move after each
                    // leave.
                    tracking = Native.TrackMouseEvent(ref tme);
                }
                { var (cx, cy) = cursorPixels(); onMouseMove?.Invoke(cx, cy); }
                return 0;
            case Native.WM_MOUSELEAVE:
                tracking = false;
                onMouseLeave?.Invoke();
                return 0;
            case Native.WM_DESTROY:
                windows.Remove(handle);
                // Returning null lets DefWindowProc still handle WM_DESTROY after the map entry is
                // removed.
                return null;
            default:
                return null;
        }
    }

    bool tracking;
    // Pixels, in screen coordinates, not window-local.
    public Action<int, int>? onLeftDown, onLeftUp, onMouseMove, onRightDown;
    public Action? onMouseLeave;

    static (int, int) cursorPixels()
    {
        Native.GetCursorPos(out var p);
        return (p.X, p.Y);
    }

    public void Dispose()
    {
        // Removing the map entry here as well covers the case where WM_DESTROY arrives before the
        // entry is gone.
        if (handle != default) { Native.DestroyWindow(handle); windows.Remove(handle); handle = default; }
        freeBuffer();
        GC.SuppressFinalize(this);
    }
}
