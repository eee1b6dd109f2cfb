/*
 * Shows how many items the Windows Recycle Bin holds and their total size, and can empty it. It
 * does not use metrics snapshots; its own dispatcher timer polls the shell through
 * SHQueryRecycleBinW. The timer starts on activation and stops on dispose. Each query updates
 * CountText, SizeText and HasItems, and HasItems gates the empty command. Emptying asks the user
 * first, then calls SHEmptyRecycleBinW and queries again.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using FenveVex.Core.Models;
using FenveVex.Core.Mvvm;
using FenveVex.Core.Threading;
using FenveVex.Core.Units;
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.RecycleBin;

public sealed class RecycleBinViewModel : WidgetViewModel
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBinW(nint hwnd, string? pszRootPath, uint dwFlags);

    /// <summary>
    /// These flags are OR-ed together in Empty, so the shell shows no confirmation, progress or
    /// sound; the MessageBox in Empty is the only prompt.
    /// </summary>
    private const uint SherbNoConfirmation = 0x1;
    private const uint SherbNoProgressUi = 0x2;
    private const uint SherbNoSound = 0x4;

    /// <summary>
    /// The fields must stay in this order and type for the shell call; Query sets cbSize from
    /// Marshal.SizeOf before every call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    private readonly DispatcherTimer _timer;
    private readonly RelayCommand _emptyCommand;
    private long _itemCount;
    private bool _hasItems;

    private string _countText = "—";
    private string _sizeText = string.Empty;

    public RecycleBinViewModel(IThreadMarshaller marshaller, RecycleBinSettings settings)
        : base(marshaller, settings)
    {
        _timer = new DispatcherTimer { Interval = RefreshInterval() };
        _timer.Tick += (_, _) => Query();
        _emptyCommand = new RelayCommand(Empty, () => _hasItems);
    }

    public RecycleBinSettings Options => (RecycleBinSettings)Settings;
    public override string Title => "Recycle Bin";

    public string CountText
    {
        get => _countText;
        private set => SetProperty(ref _countText, value);
    }

    public string SizeText
    {
        get => _sizeText;
        private set => SetProperty(ref _sizeText, value);
    }

    public bool HasItems
    {
        get => _hasItems;
        private set
        {
            // SetProperty returns true only when the value actually changes, so the command
            // re-evaluates CanExecute only when the bin toggles between empty and non-empty.
            if (SetProperty(ref _hasItems, value))
            {
                _emptyCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public RelayCommand EmptyCommand => _emptyCommand;

    protected override void OnActivated()
    {
        // The interval is re-read here on each activation, so a changed RefreshSeconds takes
        // effect without rebuilding the timer.
        _timer.Interval = RefreshInterval();
        _timer.Start();
        Query();
    }

    protected override void OnDispose()
    {
        _timer.Stop();
    }

    protected override void Update(MetricsSnapshot snapshot)
    {
        // Driven by the internal refresh timer.
    }

    /// <summary>
    /// The setting is bounded to 2–300 seconds: 1 becomes 2 s, 600 becomes 300 s, and the default 5
    /// stays 5 s.
    /// </summary>
    private TimeSpan RefreshInterval()
        => TimeSpan.FromSeconds(Math.Clamp(Options.RefreshSeconds, 2, 300));

    private void Query()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // A nonzero result is treated as failure. It resets the display to the dash placeholder
        // and clears HasItems, which also disables the empty command.
        if (SHQueryRecycleBinW(null, ref info) != 0)
        {
            CountText = "—";
            SizeText = string.Empty;
            HasItems = false;
            return;
        }

        _itemCount = info.i64NumItems;
        // Only a count of exactly 1 drops the plural "s": 1 gives "1 item", 0 gives "0 items", and
        // N0 adds culture-specific digit grouping to large counts.
        CountText = $"{info.i64NumItems:N0} item{(info.i64NumItems == 1 ? string.Empty : "s")}";
        SizeText = Options.ShowSize ? UnitFormat.Bytes(info.i64Size, 1) : string.Empty;
        HasItems = info.i64NumItems > 0;
    }

    private void Empty()
    {
        var answer = System.Windows.MessageBox.Show(
            "Permanently delete all items in the Recycle Bin?", "DeskStats",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (answer != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // The display is refreshed only when the call returns 0. On failure the old figures stay
        // until the next timer tick.
        if (SHEmptyRecycleBinW(nint.Zero, null, SherbNoConfirmation | SherbNoProgressUi | SherbNoSound) == 0)
        {
            Query();
        }
    }
}
