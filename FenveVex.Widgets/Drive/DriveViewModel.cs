/*
 * Turns each metrics snapshot into storage readings. It narrows the reported drives to the
 * preferred one when that is set, and refreshes one row per drive. It also sums the read and write
 * rates into two history buffers, whose contents and peaks feed the graph and labels. The fullest
 * drive's used percent goes to the base class history through PushHistory. A settings change
 * resizes the base history and both activity buffers, and empties the row list so that the next
 * Update builds fresh rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenveVex.Core.History;
using FenveVex.Core.Models;
using FenveVex.Core.Threading;
using FenveVex.Core.Units;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Drive;

/// <summary>Storage readings: capacity per drive plus combined read/write activity.</summary>
public sealed class DriveViewModel : HardwareWidgetViewModel
{
    /// <summary>
    /// Rolling per-tick totals of read and write bytes per second across the selected drives.
    /// OnSettingsChanged reassigns these with resized buffers.
    /// </summary>
    private HistoryBuffer _read;
    private HistoryBuffer _write;
    private IReadOnlyList<DriveItem> _drives = Array.Empty<DriveItem>();
    private double[] _readHistory = Array.Empty<double>();
    private double[] _writeHistory = Array.Empty<double>();
    /// <summary>
    /// Dash placeholders are shown until the first snapshot that reports drives.
    /// </summary>
    private string _readText = "—";
    private string _writeText = "—";
    private string _peakReadText = "—";
    private string _peakWriteText = "—";
    private bool _hasData;

    public DriveViewModel(IThreadMarshaller marshaller, DriveSettings settings)
        : base(marshaller, settings, settings.HistoryCapacity)
    {
        // Keeps each buffer between 30 and 900 entries. For example, a stored span of 10 gives 30,
        // and the default of 90 stays 90.
        var capacity = Math.Clamp(settings.HistoryCapacity, 30, 900);
        _read = new HistoryBuffer(capacity);
        _write = new HistoryBuffer(capacity);
    }

    public DriveSettings Options => (DriveSettings)Settings;

    public override string Title => "Disks";

    public IReadOnlyList<DriveItem> Drives
    {
        get => _drives;
        private set => SetProperty(ref _drives, value);
    }

    public double[] ReadHistory
    {
        get => _readHistory;
        private set => SetProperty(ref _readHistory, value);
    }

    public double[] WriteHistory
    {
        get => _writeHistory;
        private set => SetProperty(ref _writeHistory, value);
    }

    public string ReadText
    {
        get => _readText;
        private set => SetProperty(ref _readText, value);
    }

    public string WriteText
    {
        get => _writeText;
        private set => SetProperty(ref _writeText, value);
    }

    public string PeakReadText
    {
        get => _peakReadText;
        private set => SetProperty(ref _peakReadText, value);
    }

    public string PeakWriteText
    {
        get => _peakWriteText;
        private set => SetProperty(ref _peakWriteText, value);
    }

    public bool HasData
    {
        get => _hasData;
        private set => SetProperty(ref _hasData, value);
    }

    public bool ShowDrives => Options.ShowDrives;

    public bool ShowActivity => Options.ShowActivity;

    protected override void OnSettingsChanged()
    {
        ResizeHistory(Options.HistoryCapacity);
        _read = Resize(_read, Options.HistoryCapacity);
        _write = Resize(_write, Options.HistoryCapacity);
        // Republishes the arrays so bound graphs redraw at the new length without waiting for the
        // next tick.
        ReadHistory = _read.ToArray();
        WriteHistory = _write.ToArray();
        // Emptying the rows makes the next Update build new items. A non-empty selection can never
        // match an empty list, so the set always counts as changed.
        Drives = Array.Empty<DriveItem>();
    }

    protected override void Update(MetricsSnapshot snapshot)
    {
        var all = snapshot.Drives;
        // With no drives, the content is hidden and the activity buffers are skipped, so the graph
        // does not advance on this tick.
        if (all is null || all.Count == 0)
        {
            Drives = Array.Empty<DriveItem>();
            HasData = false;
            return;
        }

        IEnumerable<DriveReading> selection = all;

        // One specific drive, or everything.
        if (!string.IsNullOrWhiteSpace(Options.PreferredDrive))
        {
            // Accepts names with or without a trailing backslash, compared case-insensitively, so
            // a setting of "c:" matches a reading named "C:\". If nothing matches, every drive
            // stays selected.
            var match = all.FirstOrDefault(d =>
                d.Name.Equals(Options.PreferredDrive, StringComparison.OrdinalIgnoreCase) ||
                d.Name.TrimEnd('\\').Equals(
                    Options.PreferredDrive.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                selection = new[] { match };
            }
        }

        // Rows store trimmed names, so the comparison below trims the incoming names too. Order
        // counts, so a reordered list is treated as a new set.
        var drives = selection.ToList();

        // Rebuild rows only when the drive set changes; otherwise update in place.
        var sameSet = _drives.Count == drives.Count &&
                      _drives.Select(d => d.Name).SequenceEqual(
                          drives.Select(d => d.Name.TrimEnd('\\')));

        // Reused items are updated in place, so each row's bindings refresh without the list being
        // replaced.
        var wanted = sameSet ? _drives.ToList() : drives.Select(_ => new DriveItem()).ToList();

        for (var i = 0; i < drives.Count; i++)
        {
            var source = drives[i];
            var item = wanted[i];
            item.Name = source.Name.TrimEnd('\\');
            // The ring value is clamped to 0–100, while the text shows the raw percent rounded to
            // a whole number.
            item.UsedPercent = Math.Clamp(source.UsedPercent, 0, 100);
            item.UsedText = $"{source.UsedPercent:0}%";
            item.FreeText = $"{UnitFormat.Bytes(source.FreeBytes, 1)} available";
            item.TotalText = UnitFormat.Bytes(source.TotalBytes, 1);
            item.IsLow = source.TotalBytes > 0 &&
                         (source.FreeBytes / source.TotalBytes) * 100 < Options.LowSpacePercent;
        }

        // New rows are published only after every one is filled.
        if (!sameSet)
        {
            Drives = wanted;
        }

        // Activity covers only the selected drives, so with a preferred drive the rates and graph
        // reflect that drive alone.
        var read = drives.Sum(d => d.ReadBytesPerSec);
        var write = drives.Sum(d => d.WriteBytesPerSec);

        ReadText = UnitFormat.BytesPerSecond(read, 1);
        WriteText = UnitFormat.BytesPerSecond(write, 1);

        _read.Add(read);
        _write.Add(write);
        ReadHistory = _read.ToArray();
        WriteHistory = _write.ToArray();
        // Peaks are the largest values still held in each buffer, so they drop once a burst ages
        // out of the graph span.
        PeakReadText = UnitFormat.BytesPerSecond(_read.Max(), 1);
        PeakWriteText = UnitFormat.BytesPerSecond(_write.Max(), 1);

        // Header meter: the fullest drive, so the tile flags a disk that is
        // running low even when it is not the first one listed.
        PushHistory(drives.Max(d => d.UsedPercent));
        HasData = true;
    }
}
