using System;
using System.ComponentModel;
using System.Windows.Media;

namespace Bravatix.Native.Views;

/// <summary>
/// Satu entri di popup notifikasi (lonceng).
/// </summary>
internal sealed class MpNotifItem : INotifyPropertyChanged
{
    private bool _isUnread = true;

    public MpNotifItem(string title, string message)
    {
        Title = title;
        Message = message;
        CreatedAt = DateTime.Now;
    }

    public string Title { get; }
    public string Message { get; }
    public DateTime CreatedAt { get; }
    public string WhenLabel => CreatedAt.ToString("HH:mm");

    public bool IsUnread
    {
        get => _isUnread;
        set
        {
            if (_isUnread == value) return;
            _isUnread = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUnread)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DotBrush)));
        }
    }

    public Brush DotBrush => IsUnread
        ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
        : new SolidColorBrush(Color.FromRgb(203, 213, 225));

    public event PropertyChangedEventHandler? PropertyChanged;
}
