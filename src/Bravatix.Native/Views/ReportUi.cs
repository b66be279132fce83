/*
 * Static helpers for report screens built in code: Table makes a read-only DataGrid with one
 * equal-width text column per (header, binding path, format) tuple, Section puts a heading and
 * content into a themed card with top spacing, and Title supplies that heading style.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Bravatix.Native.Views;

/// <summary>Tables, section cards and titles shared by the admin report views built in code.</summary>
internal static class ReportUi
{
    /// <summary>
    /// Used as the binding converter culture so numbers and dates follow Indonesian formatting
    /// conventions.
    /// </summary>
    private static readonly CultureInfo IdCulture = CultureInfo.GetCultureInfo("id-ID");

    internal static DataGrid Table(params (string Header, string Path, string? Format)[] columns)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = UiTheme.BorderSubtle,
            Background = UiTheme.Surface,
            BorderThickness = new Thickness(0),
        };
        foreach (var (header, path, format) in columns)
        {
            // Every column gets a one-star width, so columns share the table width equally; a null
            // format binds the plain value without a StringFormat.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { StringFormat = format, ConverterCulture = IdCulture },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        }

        return grid;
    }

    internal static Border Section(string title, UIElement content)
    {
        var panel = new StackPanel();
        panel.Children.Add(Title(title));
        panel.Children.Add(content);
        var card = UiTheme.Card(panel);
        // The top margin spaces consecutive sections when they are stacked.
        card.Margin = new Thickness(0, 12, 0, 0);
        return card;
    }

    internal static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 16,
        FontWeight = FontWeights.Bold,
        Foreground = UiTheme.TextTitle,
        Margin = new Thickness(0, 0, 0, 8),
    };
}
