namespace DeskPet.Win;

/// <summary>One release-notes entry: a version, a title, its lines and an optional footer with a link.</summary>
public sealed record ReleaseNote(
    string version,
    string title,
    List<ReleaseNote.Item> items,
    string? footer = null,
    string? footerLink = null)
{
    /// <param name="emoji">Small icon shown before the line.</param>
    /// <param name="text">One short, plain sentence.</param>
    /// <param name="clip">Optional animation for this line.</param>
    public sealed record Item(string emoji, string text, ClipKind? clip = null);

    /// <summary>
    /// Only the leading scheme text is meant to go, but Replace strips every occurrence anywhere in
    /// the link; null footerLink gives null.
    /// </summary>
    public string?  footerLinkTitle => footerLink?.Replace("https://", "").Replace("http://", "");
}

/// <summary>
/// The notes list must stay newest first: releaseNotesText and note take the first exact match, so
/// a duplicate version further down is never read.
/// </summary>
public static class WhatsNew
{
    /// <summary>
    /// Settings key for the last version the user has seen; changing it makes every existing
    /// install look unseen and reopen the window once.
    /// </summary>
    public const string lastSeenKey = "deskpet.lastSeenVersion";

    // Newest first.
    public static readonly List<ReleaseNote> notes =
    [
            new(version: "1.1.8",
                title: "Stretch break 🥱",
                items:
                [
                    new(emoji: "🥱", text: "New in Chill: every now and then your pet gets up, stretches from nose to tail and gives a big yawn.", clip: ClipKind.stretch),
                    new(emoji: "🎾", text: "Play: throw the ball and your dog runs after it and brings it right back. Cats chase the yarn.", clip: ClipKind.fetch),
                    new(emoji: "🛠", text: "Fixed in Play: a thrown ball or yarn now stays where it lands instead of popping back next to your pet.", clip: ClipKind.teaser),
                ],
                footer: "More breeds, tricks and toys are on the way. Enjoying Deskfloof? Share it with a friend:",
                footerLink: "https://pet-companion.example"),

            new(version: "1.0.0",
                title: "Play time! 🎾",
                items:
                [
                    new(emoji: "🎾", text: "Throw the ball: grab it with the mouse, swing and let go. Your dog runs after it and brings it right back.", clip: ClipKind.fetch),
                    new(emoji: "🧶", text: "Cats chase the yarn you drag around — up, down and across your windows.", clip: ClipKind.teaser),
                    new(emoji: "😌", text: "Stop playing and your pet keeps going on its own for a bit, then settles down.", clip: ClipKind.solo),
                ],
                footer: "This is just the beginning — more breeds, tricks and toys are on the way. Enjoying Deskfloof? Share it with a friend:",
                footerLink: "https://pet-companion.example"),

            new(version: "0.10.0",
                title: "Play fetch! 🎾",
                items:
                [
                    new(emoji: "🎾", text: "Throw the ball: grab it with the mouse, swing and let go. Your dog runs after it across your windows and brings it right back.", clip: ClipKind.fetch),
                    new(emoji: "🧶", text: "Cats chase the yarn you drag around — up, down and onto other windows. Swat!", clip: ClipKind.teaser),
                    new(emoji: "😌", text: "Stop playing and your pet keeps playing on its own for a bit, then goes back to Chill.", clip: ClipKind.solo),
                ]),

            new(version: "0.9.0",
                title: "Dogs are here! 🐶",
                items:
                [
                    new(emoji: "🐶", text: "Dogs! Pick Cat or Dog at the top of Pet Settings.", clip: ClipKind.species),
                    new(emoji: "🏆", text: "30 breeds: America's top 10 cats and top 10 dogs, plus a few favorites.", clip: ClipKind.breeds),
                    new(emoji: "😺", text: "Every breed has its own face: eyes, head shape, nose and muzzle.", clip: ClipKind.faces),
                    new(emoji: "🎭", text: "New little scenes in Chill: almost falls off, knocks things off, chases its tail, sees a ghost… and a very private moment.", clip: ClipKind.scenes),
                    new(emoji: "🎾", text: "New Play: throw the ball and your dog brings it back. Cats chase the yarn you drag around.", clip: ClipKind.toys),
                    new(emoji: "⚡", text: "The settings preview shows how fast your pet walks and runs.", clip: ClipKind.speed),
                ]),
    ];

    public static string? releaseNotesText(string version)
    {
        // Matching is by exact string, so "1.0" does not find "1.0.0"; an unknown version returns
        // null rather than a nearby note.
        var note = notes.FirstOrDefault(x => x.version == version);
        if (note is null) return null;
        // Lines are joined with "\n" only, one bullet per item; an empty item list leaves the
        // title followed by a lone newline.
        var text = note.title + "\n" + string.Join("\n", note.items.Select(i => "• " + i.emoji + " " + i.text));
        if (note.footer is not null) text += "\n" + note.footer + (note.footerLinkTitle is { } ft ? " " + ft : "");
        return text;
    }

    /// The notes for one version, or — when no note matches it exactly — the newest one
    /// that isn't newer than that version; null when there is none.
    public static ReleaseNote? note(string version)
    {
        // An exact match wins even if the list is out of order; the fallback below only runs when
        // no version string matches character for character.
        var exact = notes.FirstOrDefault(n => n.version == version);
        // No note for this version (e.g. running a build ahead of the list): fall back to
        // the newest one that isn't newer than what's running.
        return exact ?? notes
            .Where(n => !AppInfo.isNewer(n.version, version))
            .Aggregate((ReleaseNote?)null, (best, n) => best is null || AppInfo.isNewer(n.version, best.version) ? n : best);
    }

    /// Quiet on first launch and on dev builds; otherwise shows when no version was seen yet
    /// or the running version is newer than the last one seen, so a downgrade doesn't pop it.
    public static bool shouldShow(string? lastSeen, string current, bool firstLaunch) =>
        !firstLaunch && current != "dev" && (lastSeen is null || AppInfo.isNewer(current, lastSeen));
}
