/*
 * A notification entry for data binding, with a title and message fixed at construction. Its
 * creation time and unread flag raise PropertyChanged, and also raise it for the derived WhenLabel
 * and DotBrush, so bindings to those refresh too.
 */
using System.ComponentModel;
using Bravatix.Native.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravatix.Native.Views;

internal sealed class PosNotifItem : INotifyPropertyChanged
{
    private DateTime _createdAt;
    private bool _isUnread = true;

    public PosNotifItem(string title, string message)
    {
        Title = title;
        Message = message;
        // Local time at construction; the setter below can replace it.
        _createdAt = DateTime.Now;
    }

    public string Title { get; }
    public string Message { get; }

    public DateTime CreatedAt
    {
        get => _createdAt;
        set
        {
            // An equal value returns early, so no change events fire.
            if (_createdAt == value)
                return;
            _createdAt = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CreatedAt)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WhenLabel)));
        }
    }

    /// <summary>
    /// Shows only 24-hour hours and minutes, e.g. 2:05 PM shows as 14:05; the date is not shown.
    /// </summary>
    public string WhenLabel => CreatedAt.ToString("HH:mm");

    public bool IsUnread
    {
        get => _isUnread;
        set
        {
            if (_isUnread == value)
                return;
            _isUnread = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUnread)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DotBrush)));
        }
    }

    /// <summary>
    /// Builds a new brush on each read, one color while unread and another once read.
    /// </summary>
    public Brush DotBrush =>
        IsUnread ? new SolidColorBrush(Color.FromRgb(239, 68, 68)) : new SolidColorBrush(Color.FromRgb(203, 213, 225));

    public event PropertyChangedEventHandler? PropertyChanged;
}
