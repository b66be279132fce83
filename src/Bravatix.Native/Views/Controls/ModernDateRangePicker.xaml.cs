/*
 * A date-range picker that keeps a committed range shown on its trigger and a pending range edited
 * in a popup calendar. The calendar runs in single-date mode. _awaitingEnd switches between "next
 * click is the start" and "next click is the end", and the dates are swapped when the end comes
 * before the start. Apply commits the pending range, closes the popup and raises Applied. Closing
 * the popup any other way leaves the committed range as it was, because OpenPopup reloads the
 * pending range from it.
 */
using System.Windows.Controls;

namespace Bravatix.Native.Views.Controls;

public partial class ModernDateRangePicker : UserControl
{
    /// <summary>
    /// The default range is today minus six days through today, which is seven days.
    /// </summary>
    private DateTime _fromDate = DateTime.Today.AddDays(-6);
    private DateTime _toDate = DateTime.Today;
    private DateTime? _pendingFrom;
    private DateTime? _pendingTo;
    private bool _awaitingEnd;
    /// <summary>
    /// While true, SelectedDatesChanged events raised by code resetting the calendar are ignored.
    /// </summary>
    private bool _suppressCalendar;

    public ModernDateRangePicker()
    {
        InitializeComponent();
        RefreshDisplay();
    }

    public DateTime FromDate => _fromDate;
    public DateTime ToDate => _toDate;
    public event EventHandler? Applied;

    /// <summary>Selalu pilihan rentang.</summary>
    public bool HasRange => true;

    public void SetRange(DateTime from, DateTime to)
    {
        // Reversed input is swapped, so SetRange with a later from still stores from ≤ to.
        if (to < from) (from, to) = (to, from);
        _fromDate = from.Date;
        _toDate = to.Date;
        _pendingFrom = _fromDate;
        _pendingTo = _toDate;
        _awaitingEnd = false;
        RefreshDisplay();
    }

    /// <summary>Buka kalender rentang.</summary>
    public void OpenPopup()
    {
        _pendingFrom = _fromDate;
        _pendingTo = _toDate;
        _awaitingEnd = false;
        _suppressCalendar = true;
        try
        {
            RangeCalendar.SelectionMode = CalendarSelectionMode.SingleDate;
            // The selection is cleared so the first click after opening is not compared against a
            // leftover date.
            RangeCalendar.SelectedDate = null;
            RangeCalendar.DisplayDate = _toDate;
        }
        finally
        {
            _suppressCalendar = false;
        }
        PreviewText.Text = FormatRange(_fromDate, _toDate) + ", klik tanggal mulai";
        RangePopup.IsOpen = true;
    }

    private void Trigger_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenPopup();
    }

    private void Calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressCalendar || RangeCalendar.SelectedDate is null)
            return;

        var clicked = RangeCalendar.SelectedDate.Value.Date;
        var id = new System.Globalization.CultureInfo("id-ID");

        if (!_awaitingEnd)
        {
            _pendingFrom = clicked;
            _pendingTo = clicked;
            _awaitingEnd = true;
            PreviewText.Text = "Mulai " + clicked.ToString("d MMM yyyy", id) + ", sekarang klik tanggal akhir";
            return;
        }

        // The first click normally sets _pendingFrom. The fallback to the clicked date guards the
        // null case.
        var from = _pendingFrom ?? clicked;
        var to = clicked;
        if (to < from)
            (from, to) = (to, from);

        _pendingFrom = from;
        _pendingTo = to;
        _awaitingEnd = false;
        PreviewText.Text = FormatRange(from, to);
    }

    private void Apply_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // If Apply is pressed after only a start click, the pending start and end are the same day
        // and a single-day range is committed.
        var from = (_pendingFrom ?? _fromDate).Date;
        var to = (_pendingTo ?? _toDate).Date;
        if (to < from)
            (from, to) = (to, from);

        _fromDate = from;
        _toDate = to;
        _awaitingEnd = false;
        RefreshDisplay();
        RangePopup.IsOpen = false;
        Applied?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshDisplay() => RangeText.Text = FormatRange(_fromDate, _toDate);

    private static string FormatRange(DateTime from, DateTime to)
    {
        var id = new System.Globalization.CultureInfo("id-ID");
        // A single-day range shows one date in "d MMM yyyy" form. Otherwise the two dates are
        // joined by a spaced en dash.
        if (from.Date == to.Date)
            return from.ToString("d MMM yyyy", id);
        return from.ToString("d MMM yyyy", id) + "  –  " + to.ToString("d MMM yyyy", id);
    }
}
