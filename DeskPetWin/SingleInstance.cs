using System.Runtime.Versioning;

namespace DeskPet.Win;

/// <summary>
/// A pet on top of the desktop, windowless for the most part, read as two copies overlapping and a
/// double-clicked shortcut as a broken app. So the second launch becomes a message to the first: it
/// signals a named event and exits before Avalonia starts, the first listens and raises the pet the
/// way the tray item does.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// This name must match across both launches; the listener creates the event and a second
    /// launch only opens it.
    /// </summary>
    const string showEventName = "Deskfloof.ShowPet";

    [SupportedOSPlatform("windows")]
    public static void signalFirst()
    {
        try
        {
            // With no first instance the event does not exist, and this returns without
            // signalling.
            if (!EventWaitHandle.TryOpenExisting(showEventName, out var ev)) return;
            ev.Set();
            ev.Dispose();
        }
        catch { }
    }

    public static void listen(Action onShow)
    {
        EventWaitHandle ev;
        // If the event cannot be created, no listener runs and second launches just go unanswered.
        try { ev = new(false, EventResetMode.AutoReset, showEventName); }
        catch { return; }
        // A background thread so it never keeps the process alive; AutoReset wakes it once per
        // Set.
        new Thread(() =>
        {
            while (true)
            {
                ev.WaitOne();
                onShow();
            }
        }) { IsBackground = true, Name = "Deskfloof.SingleInstance" }.Start();
    }
}
