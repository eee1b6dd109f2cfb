/*
 * Provides the status and consent window that UpdateService drives through one update attempt. It
 * exposes a cancellation token that fires when the user dismisses the window by button or close
 * box, and two prompt methods that await a button click through a shared TaskCompletionSource.
 * Until ShowResult or Finish sets _canClose, any close attempt becomes a hide plus dismissal, so
 * the object stays usable by the code still awaiting it.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenveVex.App;

public sealed class UpdateWindow : Window
{
    private readonly TextBlock _status = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar _progress = new() { Height = 4, IsIndeterminate = true, Margin = new Thickness(0, 18, 0, 0) };
    private readonly Button _install = new() { Content = "Install update and restart DeskStats", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 18, 0, 0) };
    private readonly Button _later = new() { Content = "Dismiss", Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Replaced by each prompt; TrySetResult makes clicks after the first answer harmless, and
    /// before any prompt exists clicks only signal dismissal.
    /// </summary>
    private TaskCompletionSource<bool>? _answer;
    /// <summary>
    /// Set only by ShowResult and Finish; until then the Closing handler cancels every close.
    /// </summary>
    private bool _canClose;
    /// <summary>
    /// Never reset, so one window serves one update attempt.
    /// </summary>
    private readonly CancellationTokenSource _dismissed = new();

    public CancellationToken DismissalToken => _dismissed.Token;

    public UpdateWindow()
    {
        Title = "DeskStats updates";
        Width = 390;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "WindowBackdropBrush");
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        _progress.SetResourceReference(ForegroundProperty, "AccentBrush");
        var layout = new StackPanel { Margin = new Thickness(24) };
        var heading = new TextBlock { Text = "DeskStats updates", FontSize = 20, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 14) };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        layout.Children.Add(heading); layout.Children.Add(_status); layout.Children.Add(_progress);
        layout.Children.Add(_install); layout.Children.Add(_later);
        Content = layout;
        // Install only answers the prompt and leaves the token alone, so the caller carries on.
        _install.Click += (_, _) => _answer?.TrySetResult(true);
        _later.Click += (_, _) =>
        {
            // Later counts both as a no to an open prompt and as a dismissal, which also aborts
            // any download using DismissalToken.
            _answer?.TrySetResult(false);
            _dismissed.Cancel();
            if (_canClose) Close(); else Hide();
        };
        // Red close must never destroy the running startup-status window.
        Closing += (_, e) =>
        {
            // Cancelling the close and hiding keeps the object alive for the awaiting update code
            // while answering no and signalling dismissal exactly as Later does.
            if (!_canClose) { e.Cancel = true; _answer?.TrySetResult(false); _dismissed.Cancel(); Hide(); }
        };
        SetStatus("Checking for updates…");
    }

    public void SetStatus(string text, double? percent = null)
    {
        _status.Text = text;
        // Null switches the bar to indeterminate and leaves Value untouched; a number is clamped,
        // so 104.2 from an understated length shows as 100.
        _progress.IsIndeterminate = percent is null;
        if (percent is { } value) _progress.Value = Math.Clamp(value, 0, 100);
    }

    public async Task<bool> AskToInstallAsync(string version)
    {
        // RunContinuationsAsynchronously keeps the caller's code after await from running inside
        // the click handler that sets the result.
        _answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        SetStatus($"Version {version} is ready. Install the update and restart the DeskStats app? Your widgets and positions will be kept. Windows may request administrator approval.", 100);
        _install.Visibility = Visibility.Visible;
        _later.Content = "Later";
        ShowInTaskbar = true;   // a modal prompt must be discoverable and never leave
        ShowActivated = true;   // the app looking as if it hung behind its own windows.
        Topmost = true;
        Show();
        Activate();
        return await _answer.Task;
    }

    public async Task<bool> AskBeforeStartupAsync(string version)
    {
        _answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        SetStatus($"DeskStats {version} is available. Update now, or choose Later to open your widgets. Your widgets and positions will be kept.");
        _progress.Visibility = Visibility.Collapsed;
        _install.Content = "Update now";
        _install.Visibility = Visibility.Visible;
        _later.Content = "Later";
        ShowInTaskbar = true;
        ShowActivated = true;
        Topmost = true;
        Show();
        Activate();
        // After consent the same window becomes the download progress view, and its renamed Cancel
        // update button aborts the download through the dismissal token.
        var update = await _answer.Task;
        _install.Visibility = Visibility.Collapsed;
        _progress.Visibility = Visibility.Visible;
        _later.Content = "Cancel update";
        return update;
    }

    public void ShowResult(string text)
    {
        // Allowing close here lets the Close button and close box really close the window, which
        // is why UpdateService skips Finish when it keeps a result.
        _canClose = true;
        _status.Text = text;
        _progress.Visibility = Visibility.Collapsed;
        _install.Visibility = Visibility.Collapsed;
        _later.Content = "Close";
        ShowInTaskbar = true;
        Topmost = true;
        Show();
        Activate();
    }

    public void Finish()
    {
        // Setting this before Close lets the Closing handler pass the close through instead of
        // hiding.
        _canClose = true;
        Close();
    }
}
