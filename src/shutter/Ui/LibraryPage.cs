/*
 * Shows saved captures as a grid of cards that can be filtered and paged. Every filter control
 * changes a field or is read on demand, then calls Render. Render builds a LibraryQuery through
 * Query, asks App.Data.Find for one row more than the current limit so it can tell whether more
 * exist, and rebuilds every card from scratch. Library change events mark the page stale and
 * re-render it only while it is visible; Shown catches up later. Each card can open, favourite,
 * tag, copy, reveal or delete its capture through App.Lib.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Shutter.Core;

namespace Shutter.Ui;

/// <summary>
/// Every capture kept on this computer, newest first, so anything can be found again: by tag, by
/// the app or the window it came from, by the date.
/// </summary>
public sealed class LibraryPage : PageBase
{
    private readonly TextBox _search = Kit.Input(250, "");
    private readonly WrapPanel _cards = new();
    private readonly TextBlock _summary = Kit.T("", 12.5, Kit.Dim);
    private readonly TextBlock _empty = Kit.T("", 13, Kit.Faint, italic: true);
    private readonly Button _more = Kit.Ghost("Show more", null);

    private readonly Button _appButton = Kit.Ghost("Any app", null);
    private readonly Button _tagButton = Kit.Ghost("Any tag", null);
    private readonly Button _sortButton = Kit.Ghost("Newest first", null);
    private readonly CheckBox _favourites = Kit.Check("Favourites only");
    private readonly TextBox _from = Kit.Input(92, "");
    private readonly TextBox _to = Kit.Input(92, "");

    /// <summary>
    /// An empty string means no app or tag filter; the menus pass "" for their "Any" entry.
    /// </summary>
    private string _app = "";
    private string _tag = "";
    /// <summary>
    /// Number of calendar days back, today included, chosen by the date pills; 0 means no limit.
    /// </summary>
    private int _days;
    private string _sort = "newest";
    /// <summary>
    /// How many cards are shown. A new search text resets it to 60 and "Show more" adds 120; the
    /// other filters leave it unchanged.
    /// </summary>
    private int _limit = 60;
    /// <summary>
    /// Starts true so the first Shown builds the list.
    /// </summary>
    private bool _stale = true;

    /// <summary>
    /// Id is what the query receives; Name is the label on the sort button and in its menu.
    /// </summary>
    private static readonly (string Id, string Name)[] Sorts =
    [
        ("newest", "Newest first"),
        ("oldest", "Oldest first"),
        ("largest", "Largest first"),
        ("app", "By app"),
        ("title", "By window title"),
    ];

    public override string Title => "Library";

    public override bool Fills => true;

    public LibraryPage()
    {
        _search.ToolTip = "Search by window title, app, tag or date (2026-10-10). Several words narrow the search.";

        // A different search starts again from the first page, so a long list left open by "Show
        // more" is not kept.
        _search.TextChanged += (_, _) => { _limit = 60; Render(); };
        _favourites.Click += (_, _) => Render();
        // Re-runs the whole query with the larger limit rather than appending to the existing
        // cards.
        _more.Click += (_, _) => { _limit += 120; Render(); };
        _more.HorizontalAlignment = HorizontalAlignment.Center;
        _more.Margin = new Thickness(0, 6, 0, 16);

        _from.ToolTip = _to.ToolTip = "A date, as 2026-10-10. Leave empty for no limit.";
        _from.TextChanged += (_, _) => Render();
        _to.TextChanged += (_, _) => Render();

        // Each pill carries its day count, and 0 is preselected, so picking a pill stores that
        // count in _days.
        var dates = Kit.Pills(
        [
            ("Any date", 0),
            ("Today", 1),
            ("7 days", 7),
            ("30 days", 30),
        ], 0, d => { _days = d; Render(); });

        // The menu is built on each click, so it lists the apps known to App.Data at that moment.
        _appButton.Click += (_, _) =>
            Menu(_appButton,
                [("Any app", ""), .. App.Data.Apps().Select(a => (a, a))],
                v => { _app = v; _appButton.Content = v.Length == 0 ? "Any app" : v; Render(); });

        _tagButton.Click += (_, _) =>
            Menu(_tagButton,
                [("Any tag", ""), .. App.Data.Tags().Select(t => ("#" + t, t))],
                v => { _tag = v; _tagButton.Content = v.Length == 0 ? "Any tag" : "#" + v; Render(); });

        // v always comes from Sorts, so First always finds a match.
        _sortButton.Click += (_, _) =>
            Menu(_sortButton,
                [.. Sorts.Select(s => (s.Name, s.Id))],
                v => { _sort = v; _sortButton.Content = Sorts.First(s => s.Id == v).Name; Render(); });

        var filters1 = Kit.Inline(10, "Search", _search, _appButton, _tagButton, _favourites);
        var filters2 = Kit.Inline(10, dates, "From", _from, "to", _to, _sortButton);

        var folder = Kit.Ghost("Open screenshots folder", () => Kit.OpenFolder(App.Cfg.Folder));
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(folder, Dock.Right);
        folder.VerticalAlignment = VerticalAlignment.Top;
        top.Children.Add(folder);
        top.Children.Add(Kit.Stack(8, filters1, filters2));

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Kit.Stack(0, _empty, _cards, _more),
        };
        _summary.Margin = new Thickness(0, 0, 0, 10);

        var page = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_summary, Dock.Top);
        page.Children.Add(top);
        page.Children.Add(_summary);
        page.Children.Add(scroll);

        Content = page;
        // BeginInvoke moves the work onto the UI thread. While the page is hidden it is only
        // marked stale, and Shown redraws it when it comes back.
        App.Lib.Changed += () => Dispatcher.BeginInvoke(() => { _stale = true; if (IsVisible) Render(); });
    }

    /// <summary>
    /// Opens a dropdown under the anchor button with one item per option; clicking an item passes
    /// that item's Value, not its label, to pick.
    /// </summary>
    private static void Menu(Button anchor, (string Name, string Value)[] options, Action<string> pick)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (name, value) in options)
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) => pick(value);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    public override void Shown()
    {
        // The page is never reloaded by another page refreshing: it refreshes when something
        // changes it, and when it comes back into view if it changed while it was away.
        if (_stale) Render();
    }

    /// <summary>The date box as an inclusive range end, 0 when it is empty or not a date.</summary>
    private static long Day(string text, bool end)
    {
        // Parsed with the invariant culture and read as local time; anything unparsable gives 0.
        if (!DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
            return 0;
        // For the "to" box a day is added, so typing a day D gives local midnight at the start of
        // D+1 and all of D lies before it.
        return new DateTimeOffset(d.Date.AddDays(end ? 1 : 0)).ToUnixTimeMilliseconds();
    }

    /// <summary>What is typed in the filters right now, as the query a search runs.</summary>
    public LibraryQuery Query()
    {
        long from = Day(_from.Text, false);
        long to = Day(_to.Text, true);
        // For example, with 7, Today.AddDays(-6) is midnight six days ago, which covers today plus
        // six earlier days. Max keeps the later of the pill and the From box, so both limits hold.
        if (_days > 0) from = Math.Max(from, new DateTimeOffset(DateTime.Today.AddDays(1 - _days)).ToUnixTimeMilliseconds());
        // One extra row is requested only as a marker that more rows exist beyond the limit.
        return new LibraryQuery(_search.Text.Trim(), _app, _tag, _favourites.IsChecked == true, from, to, _sort, _limit + 1);
    }

    public void Render()
    {
        // Returning before _stale is cleared leaves the page stale, so a later Shown tries again.
        if (!App.Allowed) return;
        _stale = false;

        var rows = App.Data.Find(Query());
        // With a limit of 60, Find returns at most 61 rows; 61 means more exist, and the extra row
        // is dropped so 60 cards show.
        var more = rows.Count > _limit;
        if (more) rows.RemoveAt(rows.Count - 1);
        var total = App.Data.Count();

        _cards.Children.Clear();
        foreach (var row in rows) _cards.Children.Add(Card(row));
        _more.Visibility = more ? Visibility.Visible : Visibility.Collapsed;
        // Empty for an empty library, a plain count when every capture is listed, and otherwise
        // for example "60+ of 500 captures shown".
        _summary.Text = total == 0 ? "" : rows.Count == total
            ? Fmt.Count(total, "capture", "captures")
            : $"{rows.Count:N0}{(more ? "+" : "")} of {Fmt.Count(total, "capture", "captures")} shown";

        // One message for an empty library, another when filters exclude everything; an empty text
        // hides the block.
        _empty.Text = total == 0
            ? "Nothing here yet. Every capture you take is listed here with its thumbnail, the app and window it came from, and your own tags."
            : rows.Count == 0 ? "No capture matches that search." : "";
        _empty.Visibility = _empty.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>One capture's thumbnail, fitted and centred in a frame of the given size.</summary>
    public static Border Thumb(CaptureRow row, double width, double height)
    {
        var frame = new Border
        {
            Width = width,
            Height = height,
            Background = Kit.Canvas,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
        };
        // A missing thumbnail file and a failed load both leave the frame empty; a failure is only
        // logged.
        try
        {
            if (File.Exists(row.Thumb))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the stream need not stay open.
                // Freeze makes the bitmap immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.DelayCreation;
                image.UriSource = new Uri(row.Thumb);
                image.EndInit();
                image.Freeze();
                var picture = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(3) };
                RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
                frame.Child = picture;
            }
        }
        catch (Exception e) { Log.Write($"Thumbnail {row.Id}: {e.Message}"); }
        return frame;
    }

    private Border Card(CaptureRow row)
    {
        // The card is 282 wide with 12 padding on each side, leaving 258; the frame's 1-pixel
        // border on each side brings the thumbnail to 256.
        var frame = Thumb(row, 256, 160);
        frame.Cursor = Cursors.Hand;
        frame.MouseLeftButtonUp += (_, _) => EditorWindow.OpenCapture(row);

        // A favourite is never removed by the clean-up, so its star says so and is what decides it.
        var star = new TextBlock
        {
            Text = row.Favourite ? "★" : "☆",
            FontSize = 18,
            Foreground = row.Favourite ? Kit.Watch : Kit.Faint,
            Cursor = Cursors.Hand,
            ToolTip = row.Favourite ? "A favourite: never cleared by the keep-for setting" : "Make a favourite",
            Margin = new Thickness(6, -4, 0, 0),
        };
        // Sets the opposite of the row's current flag; the card itself is not redrawn here.
        star.MouseLeftButtonUp += (_, _) => App.Lib.SetFavourite(row, !row.Favourite);

        // A capture without a window title is labelled by its mode name instead.
        var title = Kit.T(row.Title.Length > 0 ? row.Title : Modes.Name(row.Mode), 13, bold: true);
        title.ToolTip = row.Title;
        var name = new DockPanel();
        DockPanel.SetDock(star, Dock.Right);
        name.Children.Add(star);
        name.Children.Add(title);

        // Shows the size of the exported file if it exists, otherwise the original if it is on
        // disk, otherwise 0.
        var file = row.ExportExists ? new FileInfo(row.Export).Length
                 : File.Exists(row.Original) ? new FileInfo(row.Original).Length : 0;
        var where = (row.App.Length == 0 ? "" : row.App + "  ·  ") + Fmt.When(row.Created);
        var tags = Kit.T(row.Tags.Length == 0 ? "Add tags…" : string.Join("  ", row.TagList.Select(t => "#" + t)),
            11.5, row.Tags.Length == 0 ? Kit.Faint : Kit.Accent);
        tags.Cursor = Cursors.Hand;
        tags.ToolTip = "Click to change this capture's tags";
        tags.MouseLeftButtonUp += (_, _) => AskTags(row);

        // Builds the small text buttons in the card's action row.
        Button Mini(string text, string tip, Action act)
        {
            var b = Kit.Ghost(text, act);
            b.ToolTip = tip;
            b.FontSize = 11.5;
            b.Margin = new Thickness(0, 0, 5, 0);
            return b;
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        actions.Children.Add(Mini("Edit", "Open in the editor; annotations are still editable",
            () => EditorWindow.OpenCapture(row)));
        actions.Children.Add(Mini("Copy", "Copy the picture", () =>
        {
            // The toast appears only when an image is found and the clipboard copy reports
            // success.
            var image = App.Lib.Current(row);
            if (image is not null && Board.Copy(image)) Toast.Say("Copied", "");
        }));
        // Reveals the export only when it exists; otherwise a toast explains how to save it from
        // the editor.
        actions.Children.Add(Mini("Folder", row.ExportExists ? "Show the file in its folder" : "Not saved to your folder yet: open it and press Ctrl+S",
            () => { if (row.ExportExists) Kit.Reveal(row.Export); else Toast.Say("This capture was not saved to your folder", "Open it in the editor and press Ctrl+S to save it.", null, null, true); }));
        actions.Children.Add(Mini("Delete", "Send to the Recycle Bin",
            () =>
            {
                // Delete reports failure by returning false, and the user is told nothing was
                // removed.
                if (!App.Lib.Delete([row]))
                    Toast.Say("Could not be sent to the Recycle Bin", "The file may be open in another program. Nothing was deleted.", null, null, true);
            }));

        var card = new Border
        {
            Width = 282,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            Child = Kit.Stack(5,
                frame,
                name,
                Kit.T(where, 11.5, Kit.Dim),
                Kit.T($"{row.Width} × {row.Height}  ·  {Fmt.Size(file)}  ·  {Modes.Name(row.Mode)}{(row.Edited ? "  ·  annotated" : "")}{(row.ExportExists ? "" : "  ·  not saved to the folder")}",
                    11.5, Kit.Faint),
                tags,
                actions),
        };
        return card;
    }

    /// <summary>
    /// Opens a modal box filled with the current tags joined by commas; the text is passed to
    /// SetTags as typed, and only when Save was pressed.
    /// </summary>
    private void AskTags(CaptureRow row)
    {
        var box = Kit.Input(320, string.Join(", ", row.TagList));
        var dialog = new Window
        {
            Title = "Tags",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        Kit.Dress(dialog);
        // Setting DialogResult closes the modal window and makes ShowDialog return that value.
        var save = Kit.Btn("Save", () => dialog.DialogResult = true);
        // Pressing Enter in the box saves.
        save.IsDefault = true;
        dialog.Content = new Border
        {
            Padding = new Thickness(22),
            Child = Kit.Stack(12,
                Kit.T("Tags for this capture, separated by commas.", 12.5, Kit.Dim),
                box,
                Kit.Inline(8, save, Kit.Ghost("Cancel", () => dialog.DialogResult = false))),
        };
        // Focus and the caret are set only once the window has loaded, with the caret placed after
        // the existing tags so new ones can be typed straight away.
        dialog.Loaded += (_, _) => { box.Focus(); box.CaretIndex = box.Text.Length; };
        // Cancel or closing the window gives false or null, and the tags stay as they were.
        if (dialog.ShowDialog() == true) App.Lib.SetTags(row, box.Text);
    }
}
