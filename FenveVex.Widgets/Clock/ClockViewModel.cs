using System.Windows.Threading;
using FenveVex.Core.Mvvm;
using FenveVex.Core.Models;
using FenveVex.Core.Threading;
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Clock;

/// <summary>
/// Shows the current time and, optionally, a month calendar.
/// </summary>
/// <remarks>
/// The ticking timer and the month grid are fully local state, so this
/// widget ignores the shared metrics snapshot and redraws on its own
/// <see cref="DispatcherTimer"/>.
/// </remarks>
public sealed class ClockViewModel : WidgetViewModel
{
    private readonly DispatcherTimer _timer;
    private string _timeText = "—";
    private string _secondsText = string.Empty;
    private string _dateText = string.Empty;

    /// <summary>
    /// Always the first day of a month. BuildCalendar depends on this when it counts leading cells
    /// from that day's weekday.
    /// </summary>
    private DateTime _shownMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// This is the date the grid was last built for. Tick compares it with today to move the
    /// highlight after midnight.
    /// </summary>
    private DateTime _lastBuiltFor = DateTime.MinValue;

    private string _monthTitle = string.Empty;
    private IReadOnlyList<CalendarDay> _days = Array.Empty<CalendarDay>();
    private IReadOnlyList<string> _weekdayNames = Array.Empty<string>();

    public ClockViewModel(IThreadMarshaller marshaller, ClockSettings settings)
        : base(marshaller, settings)
    {
        // Polling four times a second means each shown second changes at most about 250 ms late.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => Tick();

        PreviousMonthCommand = new RelayCommand(() => ShowMonth(_shownMonth.AddMonths(-1)));
        NextMonthCommand = new RelayCommand(() => ShowMonth(_shownMonth.AddMonths(1)));
        TodayCommand = new RelayCommand(
            () => ShowMonth(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)));

        // The grid is built here so it is filled before activation or the first tick.
        BuildCalendar();
    }

    public RelayCommand PreviousMonthCommand { get; }
    public RelayCommand NextMonthCommand { get; }
    public RelayCommand TodayCommand { get; }

    public bool ShowCalendar => Options.ShowCalendar;
    public string MonthTitle { get => _monthTitle; private set => SetProperty(ref _monthTitle, value); }
    public IReadOnlyList<CalendarDay> Days { get => _days; private set => SetProperty(ref _days, value); }
    public IReadOnlyList<string> WeekdayNames { get => _weekdayNames; private set => SetProperty(ref _weekdayNames, value); }

    /// <summary>Rebuilds the six-row grid for the requested month.</summary>
    private void ShowMonth(DateTime firstOfMonth)
    {
        _shownMonth = firstOfMonth;
        BuildCalendar();
    }

    /// <summary>
    /// Computes a stable 6×7 grid (42 cells) so the calendar's height never
    /// changes between months — cells from neighbouring months are included
    /// and flagged as such.
    /// </summary>
    private void BuildCalendar()
    {
        DateTime today = DateTime.Today;
        _lastBuiltFor = today;

        DayOfWeek first = Options.WeekStartsMonday ? DayOfWeek.Monday : DayOfWeek.Sunday;
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        var weekdays = new List<string>(7);
        for (var i = 0; i < 7; i++)
        {
            // This wraps past Saturday. With Monday first, i = 6 gives (1 + 6) % 7 = 0, which is
            // Sunday.
            DayOfWeek d = (DayOfWeek)(((int)first + i) % 7);
            weekdays.Add(culture.DateTimeFormat.GetAbbreviatedDayName(d).ToUpperInvariant());
        }
        WeekdayNames = weekdays;

        MonthTitle = _shownMonth.ToString("MMMM yyyy", culture).ToUpperInvariant();

        // This is the number of leading cells taken from the previous month. For a month starting
        // on Sunday (0) with Monday first: (0 - 1 + 7) % 7 = 6.
        var offset = ((int)_shownMonth.DayOfWeek - (int)first + 7) % 7;
        DateTime gridStart = _shownMonth.AddDays(-offset);

        var cells = new List<CalendarDay>(42);
        // At most 6 leading days plus 31 days is 37 cells, so six rows always fit any month.
        for (var i = 0; i < 42; i++)
        {
            DateTime cell = gridStart.AddDays(i);
            var isCurrent = cell.Month == _shownMonth.Month && cell.Year == _shownMonth.Year;
            // Both values are midnight dates, so plain equality marks the correct cell.
            var isToday = cell == today;
            DayOfWeek dow = cell.DayOfWeek;
            // Weekends are always Saturday and Sunday, whatever the culture or week-start setting.
            var isWeekend = dow == DayOfWeek.Sunday || dow == DayOfWeek.Saturday;
            cells.Add(new CalendarDay(cell.Day, isCurrent, isToday, isWeekend));
        }

        Days = cells;
    }

    public ClockSettings Options => (ClockSettings)Settings;

    public override string Title => "Clock";

    public string TimeText { get => _timeText; private set => SetProperty(ref _timeText, value); }
    public string SecondsText { get => _secondsText; private set => SetProperty(ref _secondsText, value); }
    public string DateText { get => _dateText; private set => SetProperty(ref _dateText, value); }

    public bool ShowSeconds => Options.ShowSeconds;
    public bool ShowDate => Options.ShowDate;

    protected override void OnActivated()
    {
        // This shows the time at once instead of waiting for the first interval.
        Tick();
        _timer.Start();
    }

    /// <summary>
    /// A running DispatcherTimer stays referenced by its dispatcher, so without Stop the view model
    /// would keep ticking after disposal.
    /// </summary>
    protected override void OnDispose() => _timer.Stop();

    // The clock has nothing to do with host metrics; ignore the shared one.
    protected override void Update(MetricsSnapshot snapshot)
    {
    }

    private void Tick()
    {
        DateTime now = DateTime.Now;

        if (!string.IsNullOrWhiteSpace(Options.FormatOverride))
        {
            try
            {
                TimeText = now.ToString(Options.FormatOverride);
            }
            catch (FormatException)
            {
                // Falling back avoids throwing on every tick when the pattern is invalid.
                TimeText = now.ToString("t");
            }

            SecondsText = string.Empty;
        }
        else
        {
            // The colons are escaped so they stay literal ':' instead of the culture's time
            // separator, which Split(':') below relies on. The 12-hour format with seconds omits
            // tt because the designator is added back after the split.
            string format = Options.Use24Hour
                ? (Options.ShowSeconds ? "HH\\:mm\\:ss" : "HH\\:mm")
                : (Options.ShowSeconds ? "h\\:mm\\:ss" : "h\\:mm tt");

            TimeText = now.ToString(format);

            // Split off the seconds so they can be rendered separately.
            if (Options.ShowSeconds)
            {
                var parts = TimeText.Split(':');
                // Example: "3:07:45" becomes "3:07 PM", with "45" as the seconds.
                if (parts.Length == 3 && !Options.Use24Hour)
                {
                    SecondsText = parts[2];
                    TimeText = parts[0] + ":" + parts[1] + " " + now.ToString("tt");
                }
                else if (parts.Length == 3)
                {
                    SecondsText = parts[2];
                    TimeText = parts[0] + ":" + parts[1];
                }
                else
                {
                    SecondsText = string.Empty;
                }
            }
            else
            {
                SecondsText = string.Empty;
            }
        }

        DateText = Options.ShowDate ? now.ToString("dddd, d MMMM yyyy") : string.Empty;

        // Settings can change between ticks, so the visibility flags are raised again on every
        // tick.
        OnPropertiesChanged(
            nameof(ShowSeconds),
            nameof(ShowDate),
            nameof(ShowCalendar));

        // Roll the calendar's "today" highlight over at midnight.
        if (now.Date != _lastBuiltFor)
        {
            // This keeps the month being shown and only moves the today flag.
            BuildCalendar();
        }
    }
}

/// <summary>One cell of the month calendar.</summary>
/// <param name="Day">Day of month (1–31).</param>
/// <param name="IsCurrentMonth">False for the leading/trailing cells drawn from neighbouring months.</param>
/// <param name="IsToday">True on the actual current date.</param>
/// <param name="IsWeekend">True on Saturday/Sunday.</param>
public sealed record CalendarDay(int Day, bool IsCurrentMonth, bool IsToday, bool IsWeekend);
