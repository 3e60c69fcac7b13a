using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DeskPet.Win;

/// <summary>One release note: its title, each line with its emoji and its clip playing in a loop,
/// the footer with its link, and a button that closes the window.</summary>
public sealed class WhatsNewWindow : Window
{
    public WhatsNewWindow(ReleaseNote note, PetProfile profile)
    {
        Title = $"What's New in {AppInfo.name}";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var items = Ui.vstack(14);
        foreach (var item in note.items)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            row.Children.Add(Ui.text(item.emoji, 22));
            var line = Ui.vstack(8, Ui.text(item.text, 13.5, FontWeight.Normal, null, true));
            if (item.clip is { } kind)
            {
                var start = Clock.now();
                var clip = new SkiaView { Height = 180, animated = true };
                clip.painter = (canvas, size) =>
                    Clips.draw(kind, new CGContext(canvas), new CGSize(size.Width, size.Height), (Clock.now() - start) % Clips.duration(kind), profile);
                line.Children.Add(new Border { CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = clip });
            }
            line.Margin = new Thickness(12, 2, 0, 0);
            Grid.SetColumn(line, 1);
            row.Children.Add(line);
            items.Children.Add(row);
        }

        var content = Ui.vstack(16, Ui.bigHeader(note.title), items);
        if (note.footer is { } footer)
        {
            var foot = Ui.vstack(4, Ui.caption(footer));
            if (note.footerLink is { } url) foot.Children.Add(Ui.link(note.footerLinkTitle!, url));
            content.Children.Add(foot);
        }
        var close = Ui.accentButton("Got it", Close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Width = 120;
        content.Children.Add(close);
        content.Margin = new Thickness(24, 20);
        Content = new ScrollViewer { Content = content, MaxHeight = 760 };
    }
}
