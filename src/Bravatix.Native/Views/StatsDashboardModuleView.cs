/*
 * A read-only WPF dashboard view that builds its whole visual tree in code: a gradient header
 * holding the title and a status line, above a grid of stat cards inside a scroll viewer. Each
 * time the control raises Loaded, it awaits the injected loader. It then replaces the title if the
 * response has one, picks a column count from the number of stats, binds the stats as items, and
 * writes a summary or the exception message into the status line. Each card binds to the Label and
 * ValueLabel of its item.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Dashboard read-only: ringkasan angka dalam kartu.
/// </summary>
public class StatsDashboardModuleView : UserControl
{
    /// <summary>
    /// Always invoked with CancellationToken.None, so a load that has started is never cancelled
    /// from this view.
    /// </summary>
    private readonly Func<CancellationToken, Task<OpsDashboardResponse>> _loader;
    private readonly TextBlock _status;
    private readonly TextBlock _titleBlock;
    private readonly ItemsControl _cards;

    /// <summary>
    /// The given title shows at once and stays unless the response supplies a non-blank title.
    /// </summary>
    public StatsDashboardModuleView(string title, Func<CancellationToken, Task<OpsDashboardResponse>> loader)
    {
        _loader = loader;
        Background = new SolidColorBrush(Color.FromRgb(241, 245, 249));
        FontFamily = UiTheme.Font;

        _status = new TextBlock
        {
            Text = "Memuat ringkasan…",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(224, 242, 254)),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        _titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };

        _cards = new ItemsControl { Margin = new Thickness(0, 0, 0, 6) };
        // Three columns are only a placeholder until data arrives, because LoadAsync swaps in a
        // new panel.
        SetCardColumns(3);
        _cards.ItemTemplate = CreateCardTemplate();

        var heroBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 14),
            Padding = new Thickness(22, 20, 22, 20),
            Background = new LinearGradientBrush(
                Color.FromRgb(14, 165, 233),
                Color.FromRgb(3, 105, 161),
                new Point(0, 0),
                new Point(1, 1)),
            Child = new StackPanel
            {
                Children =
                {
                    _titleBlock,
                    _status
                }
            }
        };

        var inner = new StackPanel
        {
            MaxWidth = 980,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                heroBorder,
                _cards
            }
        };

        Content = new ScrollViewer
        {
            Padding = new Thickness(16),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = inner
        };

        // Exceptions are caught inside LoadAsync, so this async handler does not surface them. The
        // handler runs again whenever the control is reloaded into the tree.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Replacing the whole ItemsPanel template is how the column count changes after cards already
    /// exist. Zero or negative counts are clamped to one column.
    /// </summary>
    private void SetCardColumns(int columns)
    {
        var factory = new FrameworkElementFactory(typeof(UniformGrid));
        factory.SetValue(UniformGrid.ColumnsProperty, Math.Max(1, columns));
        _cards.ItemsPanel = new ItemsPanelTemplate { VisualTree = factory };
    }

    /// <summary>
    /// The right and bottom margin on each card makes the gaps between UniformGrid cells. The small
    /// grey label sits above the large value.
    /// </summary>
    private static DataTemplate CreateCardTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.White);
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(229, 231, 235)));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.PaddingProperty, new Thickness(16));
        border.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 10));

        var stack = new FrameworkElementFactory(typeof(StackPanel));
        var label = new FrameworkElementFactory(typeof(TextBlock));
        // Paths resolve against each item in Stats with no converter, so text appears exactly as
        // the item provides it.
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Label"));
        label.SetValue(TextBlock.FontSizeProperty, 10.0);
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        label.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(148, 163, 184)));
        label.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);

        var value = new FrameworkElementFactory(typeof(TextBlock));
        value.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("ValueLabel"));
        value.SetValue(TextBlock.FontSizeProperty, 28.0);
        value.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        value.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 8, 0, 0));
        value.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(15, 23, 42)));

        stack.AppendChild(label);
        stack.AppendChild(value);
        border.AppendChild(stack);

        return new DataTemplate { VisualTree = border };
    }

    private async Task LoadAsync()
    {
        try
        {
            var data = await _loader(CancellationToken.None);
            if (!string.IsNullOrWhiteSpace(data.Title))
            {
                _titleBlock.Text = data.Title;
            }

            // For example, 0 stats give Max(1, 0) = 1 column, 2 stats give 2 columns, and 4 give
            // one row of 4. With 5 stats there are 3 columns, so the rows hold 3 and 2; with 7
            // stats the rows hold 3, 3 and 1.
            var cardColumns = data.Stats.Count switch
            {
                > 4 => 3,
                4 => 4,
                _ => Math.Max(1, data.Stats.Count)
            };
            SetCardColumns(cardColumns);

            _cards.ItemsSource = data.Stats;
            // An empty list still binds, leaving no cards, and the status says so instead of
            // showing a count.
            _status.Text = data.Stats.Count == 0
                ? "Tidak ada data ringkasan."
                : $"{data.Stats.Count} indikator, hanya tampilan data";
        }
        catch (Exception ex)
        {
            // On any failure, the cards and title are left as they were; only the header status
            // line reports the error.
            _status.Text = ex.Message;
        }
    }
}
