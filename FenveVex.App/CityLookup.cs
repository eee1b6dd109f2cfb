/*
 * Builds a place-name search box that sends typed text to the Open-Meteo geocoder after a short
 * debounce and shows the results in a popup list, which the user can step through with the arrow
 * keys or click. Text edits restart a 300 ms timer, and its tick runs SearchAsync. SearchAsync
 * cancels the previous request through the shared _cts and drops any reply that arrives after
 * cancellation or after the box has lost focus. Show rebuilds the list and opens the popup. Pick
 * fills the box while _suppress is set, stores Picked, shows the caption and raises CityPicked.
 * Lost focus, a host window move or deactivation, and unload all close the popup.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenveVex.App;

/// <summary>
/// Place-name lookup for the weather widget: a text box with a floating suggestion popup over a search
/// of the public Open-Meteo geocoder. <see cref="View"/> is that box plus the picked place's caption, stacked.
/// </summary>
internal sealed class CityLookup
{
    /// <summary>
    /// Shared by every instance. When the 8-second timeout expires, the request fails without this
    /// search's token being cancelled, so it reaches the general catch and shows the connection
    /// message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private readonly Popup _popup;
    private readonly ListBox _list;
    private readonly TextBlock _status;
    private readonly TextBlock _caption;
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Source for the newest search; replacing and cancelling it lets only the latest query fill
    /// the list.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True only while Pick writes the box text, so OnTextChanged ignores that change instead of
    /// clearing Picked and searching again.
    /// </summary>
    private bool _suppress;
    private Window? _host;

    public CityLookup(string text)
    {
        Box = new TextBox { Text = text, Margin = new Thickness(0, 6, 0, 0) };

        _list = new ListBox { Focusable = false, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
        // With horizontal scrolling off, long suggestion lines are clipped to the card width and
        // trimmed with an ellipsis instead of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _status = new TextBlock { FontSize = 12, Margin = new Thickness(10, 8, 10, 8), Visibility = Visibility.Collapsed };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");

        var panel = new StackPanel();
        panel.Children.Add(_status);
        panel.Children.Add(_list);
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 10, 12),
            MaxHeight = 320,
            Child = panel,
        };
        card.SetResourceReference(Border.BackgroundProperty, "PanelBackgroundBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "PanelBorderBrush");
        card.SetResourceReference(UIElement.EffectProperty, "CardShadow");

        // StaysOpen keeps the popup from closing by itself on outside clicks, so the handlers
        // below do all the closing; Focusable false leaves keyboard focus in the box so typing and
        // arrow keys keep reaching it.
        _popup = new Popup
        {
            Child = card,
            PlacementTarget = Box,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 4,
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            PopupAnimation = PopupAnimation.Fade,
        };

        _caption = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        _caption.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

        var stack = new StackPanel();
        stack.Children.Add(Box);
        // The popup itself takes no layout space in the stack, so the caption appears directly
        // under the box.
        stack.Children.Add(_popup);
        stack.Children.Add(_caption);
        View = stack;

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Stopping inside the tick makes the timer one-shot, so a search runs only after 300 ms
        // pass with no further edits.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = SearchAsync(Box.Text.Trim()); };

        Box.TextChanged += OnTextChanged;
        Box.PreviewKeyDown += OnKeyDown;
        Box.LostKeyboardFocus += (_, _) => Close();
        Box.Loaded += (_, _) =>
        {
            // The window is known only once the box is loaded into one; a WPF popup does not
            // follow its window, so moving or deactivating the window closes it.
            _host = Window.GetWindow(Box);
            if (_host is not null)
            {
                _host.LocationChanged += OnHostMoved;
                _host.Deactivated += OnHostMoved;
            }
        };
        // Unhooking here and clearing _host means a later Loaded subscribes again without doubling
        // handlers.
        Box.Unloaded += (_, _) =>
        {
            Close();
            if (_host is not null)
            {
                _host.LocationChanged -= OnHostMoved;
                _host.Deactivated -= OnHostMoved;
                _host = null;
            }
        };
    }

    /// <summary>The text box the lookup owns.</summary>
    public TextBox Box { get; }

    /// <summary>The text box plus the picked place's caption, stacked.</summary>
    public FrameworkElement View { get; }

    /// <summary>The geocoder match the box was last filled or committed with, or <c>null</c> once the user types something else.</summary>
    public CityMatch? Picked { get; private set; }

    /// <summary>Fires whenever the user picks a place from the suggestion list.</summary>
    public event Action<CityMatch>? CityPicked;

    private void OnHostMoved(object? sender, EventArgs e) => Close();

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppress) return;
        // Any text other than the picked name, compared trimmed and case-insensitively, drops the
        // pick: with "Paris" picked, "paris " keeps it and "Pari" clears it.
        if (Picked is not null && !string.Equals(Box.Text.Trim(), Picked.Name, StringComparison.OrdinalIgnoreCase))
        {
            Picked = null;
            _caption.Visibility = Visibility.Collapsed;
        }
        _debounce.Stop();
        // Below two characters, the pending search is cancelled so a late reply for an older query
        // cannot reopen the popup over the short text.
        if (Box.Text.Trim().Length < 2) { _cts?.Cancel(); Close(); return; }
        _debounce.Start();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (!_popup.IsOpen)
        {
            // With the popup closed, Down searches at once without the debounce, for example to
            // reopen suggestions after Escape.
            if (e.Key == Key.Down && Box.Text.Trim().Length >= 2) { _ = SearchAsync(Box.Text.Trim()); e.Handled = true; }
            return;
        }
        switch (e.Key)
        {
            case Key.Down: Move(1); e.Handled = true; break;
            case Key.Up: Move(-1); e.Handled = true; break;
            // Enter takes the highlighted item, or the first suggestion if none is highlighted;
            // when the list is empty this case does not match and Enter passes through unhandled.
            case Key.Enter when ((_list.SelectedItem ?? (_list.Items.Count > 0 ? _list.Items[0] : null)) as ListBoxItem) is { Tag: CityMatch m }: Pick(m); e.Handled = true; break;
            case Key.Escape: Close(); e.Handled = true; break;
        }
    }

    private void Move(int delta)
    {
        if (_list.Items.Count == 0) return;
        // The index clamps at the ends instead of wrapping; with nothing selected the index is -1,
        // so Down selects 0 and Up also clamps to 0.
        var i = Math.Clamp(_list.SelectedIndex + delta, 0, _list.Items.Count - 1);
        _list.SelectedIndex = i;
        _list.ScrollIntoView(_list.SelectedItem);
    }

    private void Pick(CityMatch match)
    {
        _suppress = true;
        // The finally clears the flag even if setting the text throws, so later typing is not
        // ignored.
        try { Box.Text = match.Name; Box.CaretIndex = Box.Text.Length; }
        finally { _suppress = false; }
        Picked = match;
        _caption.Text = "📍 " + match.Display;
        _caption.Visibility = Visibility.Visible;
        // The in-flight search is cancelled too, so its late reply cannot reopen the popup.
        _debounce.Stop();
        _cts?.Cancel();
        Close();
        CityPicked?.Invoke(match);
    }

    private void Close() => _popup.IsOpen = false;

    private async Task SearchAsync(string query)
    {
        if (query.Length < 2) return;
        _cts?.Cancel();
        // A local copy lets the checks below test this search's own token even after a newer
        // search has replaced _cts.
        var cts = new CancellationTokenSource();
        _cts = cts;
        List<CityMatch> matches;
        try
        {
            var url = "https://geocoding-api.open-meteo.com/v1/search?count=8&language=en&format=json&name=" + Uri.EscapeDataString(query);
            matches = Parse(await Http.GetStringAsync(url, cts.Token));
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return; }
        catch (Exception)
        {
            // An error is reported only while this search is still current and the box still has
            // focus.
            if (cts.IsCancellationRequested || !Box.IsKeyboardFocusWithin) return;
            Show(Array.Empty<CityMatch>(), "Couldn't search right now — check your internet connection.");
            return;
        }
        // A reply that lost to a newer search, or that arrived after focus left, is discarded
        // without touching the list.
        if (cts.IsCancellationRequested || !Box.IsKeyboardFocusWithin) return;

        Show(matches, matches.Count == 0 ? $"No places found for \"{query}\"." : null);
    }

    private void Show(IReadOnlyList<CityMatch> matches, string? status)
    {
        _list.Items.Clear();
        foreach (var match in matches)
        {
            var line = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            line.Inlines.Add(new Run(match.Name) { FontWeight = FontWeights.SemiBold });
            if (match.Detail.Length > 0)
            {
                var detail = new Run(", " + match.Detail);
                detail.SetResourceReference(TextElement.ForegroundProperty, "TextSecondaryBrush");
                line.Inlines.Add(detail);
            }
            var item = new ListBoxItem { Content = line, Tag = match, Focusable = false, ToolTip = match.Display };
            item.SetResourceReference(FrameworkElement.StyleProperty, "SuggestionItem");
            // Releasing the mouse button picks the match this item was built for; the item is not
            // focusable, so the click does not pull focus from the box.
            item.PreviewMouseLeftButtonUp += (_, args) => { Pick(match); args.Handled = true; };
            _list.Items.Add(item);
        }

        _status.Text = status ?? string.Empty;
        _status.Visibility = status is null ? Visibility.Collapsed : Visibility.Visible;
        _list.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The card is at least as wide as the box: a 150-wide box gives 200 to 360, and a 400-wide
        // box gives exactly 400.
        if (_popup.Child is FrameworkElement card)
        {
            card.MinWidth = Math.Max(Box.ActualWidth, 200);
            card.MaxWidth = Math.Max(Box.ActualWidth, 360);
        }
        _popup.IsOpen = true;
    }

    private static List<CityMatch> Parse(string json)
    {
        var matches = new List<CityMatch>();
        using var doc = JsonDocument.Parse(json);
        // If "results" is missing or not an array, the list comes back empty and Show reports that
        // no places were found.
        if (!doc.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array) return matches;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in results.EnumerateArray())
        {
            var name = Str(entry, "name");
            // Entries without a name or either coordinate are skipped.
            if (name.Length == 0 || !entry.TryGetProperty("latitude", out var latProp) || !entry.TryGetProperty("longitude", out var lonProp)) continue;
            var parts = new List<string>();
            var region = Str(entry, "admin1");
            // The region is left out when it equals the name, so the detail is only the country in
            // that case.
            if (region.Length > 0 && !region.Equals(name, StringComparison.OrdinalIgnoreCase)) parts.Add(region);
            var country = Str(entry, "country");
            if (country.Length > 0) parts.Add(country);
            var match = new CityMatch(name, string.Join(", ", parts), latProp.GetDouble(), lonProp.GetDouble());
            // Entries whose Display text has already been seen, compared case-insensitively, are
            // dropped and the first one is kept.
            if (seen.Add(match.Display)) matches.Add(match);
        }
        return matches;
    }

    /// <summary>
    /// A missing or non-string property gives an empty string; any other value is returned trimmed.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() ?? string.Empty : string.Empty;
}
