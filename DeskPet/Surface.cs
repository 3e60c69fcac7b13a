namespace DeskPet;

/// The kind of ground the character can walk on.
public readonly record struct SurfaceKind : IEquatable<SurfaceKind>
{
    public enum Tag
    {
        /// The single wide surface of a screen's visibleFrame (excluding Dock/menu bar).
        floor,

        /// The Dock.
        dock,

        /// The title bar of another app's window.
        window
    }

    public readonly Tag tag;
    public readonly int screen;
    public readonly int part;
    public readonly uint id;

    /// <summary>
    /// Private so every value comes from the factories below, which zero the fields a tag does not
    /// use; record equality then compares only meaningful fields.
    /// </summary>
    SurfaceKind(Tag tag, int screen, int part, uint id)
    {
        this.tag = tag;
        this.screen = screen;
        this.part = part;
        this.id = id;
    }

    public static SurfaceKind floor(int screen, int part) => new(Tag.floor, screen, part, 0);

    /// <summary>
    /// There is one dock value with screen 0, so docks on different screens compare equal.
    /// </summary>
    public static readonly SurfaceKind dock = new(Tag.dock, 0, 0, 0);

    public static SurfaceKind window(uint id) => new(Tag.window, 0, 0, id);

    public bool isFloor => tag == Tag.floor;
    public bool isDock => tag == Tag.dock;
    public bool isWindow => tag == Tag.window;

    /// <summary>
    /// Null for floor and dock, so a window id of 0 is still distinguishable from no window.
    /// </summary>
    public uint? windowID => tag == Tag.window ? id : null;

    public override string ToString() => tag switch
    {
        Tag.floor => $"floor({screen}, {part})",
        Tag.dock => "dock",
        _ => $"window({id})"
    };
}

/// One continuous walkable strip. `y` is the top coordinate of the strip
/// (the character walks above this line); `minX...maxX` is the X range
/// where the feet can be placed. Always horizontal.
public record struct Surface(SurfaceKind kind, double y, double minX, double maxX)
{
    /// <summary>
    /// Negative if minX exceeds maxX; contains is then false for every x when margin is 0.
    /// </summary>
    public readonly double width => maxX - minX;

    /// <summary>
    /// Inclusive at both ends; a positive margin widens the range on each side, e.g. minX 100, maxX
    /// 200, margin 5 accepts 95 through 205.
    /// </summary>
    public readonly bool contains(double x, double margin = 0) => x >= minX - margin && x <= maxX + margin;
}

/// A read-only snapshot of another app's window. The caller does not have to
/// know about NSWindow.
public record struct TrackedWindow(uint id, CGRect frame, string owner, int pid);

/// Information about a display (screen).
public sealed class ScreenInfo
{
    /// The whole screen region (for boundary clamping)
    public CGRect frame;

    /// The usable region excluding the Dock and menu bar (used for floor computation)
    public CGRect visibleFrame;

    /// The horizontal range the Dock occupies at the screen bottom.
    public (double minX, double maxX)? dockRange;

    public ScreenInfo(CGRect frame, CGRect visibleFrame, (double minX, double maxX)? dockRange = null)
    {
        this.frame = frame;
        this.visibleFrame = visibleFrame;
        this.dockRange = dockRange;
    }
}

/// OS window and display surface.
///
/// Core only sees this interface; it never depends on concrete AppKit/Win32
/// types.
///
/// Coordinate conventions:
/// - All values returned by windowFrame() / windows() / screens() are macOS
///   screen coordinates (bottom-left origin, Y up, points).
/// - The conversion from the OS's native coordinates to macOS coordinates
///   is the implementation's responsibility.
public interface IDesktop
{
    /// All displays' screens. The first one is the main screen.
    IReadOnlyList<ScreenInfo> screens();

    /// The list of other apps' windows, front to back.
    IReadOnlyList<TrackedWindow> windows();

    // The current macOS frame of the window with the given id (null if already closed).
    CGRect? windowFrame(uint id) => null;

    /// The PID of the topmost app (null if none).
    int? frontPID();

    /// The process's own PID (for excluding our own windows at scan time).
    int myPID { get; }
}

/// The null implementation (used with no OS connection: tests, previews).
public sealed class EmptyDesktop : IDesktop
{
    /// <summary>
    /// Visible frame starts 48 points above the bottom, leaving room for a Dock band: height 900 -
    /// 48 = 852.
    /// </summary>
    readonly List<ScreenInfo> list = [new(new CGRect(0, 0, 1440, 900), new CGRect(0, 48, 1440, 852))];

    public IReadOnlyList<ScreenInfo> screens() => list;

    public IReadOnlyList<TrackedWindow> windows() => [];

    public int? frontPID() => null;

    /// <summary>
    /// -1 is never a real process id, so no window is excluded as our own.
    /// </summary>
    public int myPID => -1;
}
