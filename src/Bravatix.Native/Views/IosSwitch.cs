/*
 * A toggle button drawn as a rounded track with a sliding round knob. Its default chrome is
 * replaced by a template holding only a content presenter, so the track Border is all that shows.
 * Every check or uncheck repaints the track colour and the knob position, then raises the bubbling
 * Toggled event. This happens whether the change came from a click or from setting IsOn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Bravatix.Native.Views;

/// <summary>Saklar gaya iOS: trek membulat dengan kenop yang bergeser. <see cref="Toggled"/> terpicu tiap kali nilai berubah.</summary>
public sealed class IosSwitch : ToggleButton
{
    /// <summary>
    /// These static brushes are shared by every instance for the on and off track colours.
    /// </summary>
    private static readonly Brush OnBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
    private static readonly Brush OffBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));

    /// <summary>
    /// Toggled is registered as a bubbling routed event, so parents can handle it for any switch
    /// inside them.
    /// </summary>
    public static readonly RoutedEvent ToggledEvent = EventManager.RegisterRoutedEvent(
        nameof(Toggled), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(IosSwitch));

    private readonly Border _track;
    private readonly Ellipse _knob;

    public IosSwitch()
    {
        // The knob's left margin is 2 when off and 20 when on. The track is 42 wide and the knob
        // 20, so the on position also leaves a 2-pixel gap on the right.
        _knob = new Ellipse
        {
            Width = 20,
            Height = 20,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0),
            IsHitTestVisible = false,
        };
        _track = new Border
        {
            Width = 42,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Background = OffBrush,
            Child = new Grid { Children = { _knob } },
        };
        Content = _track;
        Cursor = Cursors.Hand;
        Focusable = true;
        VerticalAlignment = VerticalAlignment.Center;
        // The template holds only a ContentPresenter, so the Border set as Content is drawn with
        // no button chrome around it.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        Template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = presenter };
        IsChecked = false;
        // ApplyVisual is called directly so the off look is set even if no Unchecked callback runs
        // for the initial value.
        ApplyVisual();
        // Disabled switches are dimmed to half opacity.
        IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.5;
    }

    public event RoutedEventHandler Toggled
    {
        add => AddHandler(ToggledEvent, value);
        remove => RemoveHandler(ToggledEvent, value);
    }

    public bool IsOn
    {
        // A null (indeterminate) value reads as off.
        get => IsChecked == true;
        set => IsChecked = value;
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        ApplyVisual();
        // Toggled fires after the visual update, so handlers see the new colours and the new IsOn
        // value.
        RaiseEvent(new RoutedEventArgs(ToggledEvent, this));
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        ApplyVisual();
        RaiseEvent(new RoutedEventArgs(ToggledEvent, this));
    }

    private void ApplyVisual()
    {
        var on = IsOn;
        _track.Background = on ? OnBrush : OffBrush;
        _knob.Margin = new Thickness(on ? 20 : 2, 0, 0, 0);
    }
}
