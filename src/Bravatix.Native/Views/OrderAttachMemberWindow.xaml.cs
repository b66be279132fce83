/*
 * Lets the user pick an existing customer by typing a search, or register a new one, and returns
 * the choice through SelectedCustomer with a true dialog result. Each change to the text restarts
 * a 280 ms debounce timer, and its tick runs the search. Pressing Enter stops the timer and
 * searches at once. Each search takes a new number from _searchGen, so a request that finishes
 * after a newer one has started is ignored. Results become clickable cards built in code, and
 * clicking one closes the dialog with that customer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class OrderAttachMemberWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _debounce;
    /// <summary>
    /// Incremented by every search. A search touches the UI after its await only if its number is
    /// still the latest.
    /// </summary>
    private int _searchGen;

    /// <summary>
    /// Stays null until a result card is clicked or a registration returns a customer, so read it
    /// only when the dialog result is true.
    /// </summary>
    public PosCustomer? SelectedCustomer { get; private set; }

    public OrderAttachMemberWindow(Window? owner = null)
    {
        InitializeComponent();
        Owner = owner;
        _debounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(280)
        };
        _debounce.Tick += async (_, _) =>
        {
            // Stopping first makes the tick fire once per pause in typing, instead of repeating
            // every 280 ms while a search is awaited.
            _debounce.Stop();
            await RunSearchAsync();
        };
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
        };
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnRegisterClick(object sender, RoutedEventArgs e)
    {
        var register = new PosMemberRegisterWindow(this);
        // A registration counts only when its dialog returned true and the created customer has a
        // positive Id. Otherwise this window stays open for another search.
        if (register.ShowDialog() == true && register.CreatedCustomer is { Id: > 0 } created)
        {
            SelectedCustomer = created;
            DialogResult = true;
            Close();
        }
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Restarting on every change makes the search wait for 280 ms without typing, so three
        // letters typed quickly produce a single search.
        _debounce.Stop();
        _debounce.Start();
    }

    private async void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        // Stopped so that a pending tick does not repeat the search that Enter just started.
        _debounce.Stop();
        await RunSearchAsync();
    }

    private async Task RunSearchAsync()
    {
        var query = SearchBox.Text.Trim();
        // Example: searching "an" and then "and" gives numbers 1 and 2. When the first response
        // arrives, _searchGen is already 2, so that response is dropped.
        var gen = ++_searchGen;

        ResultsPanel.Children.Clear();
        // A query shorter than two characters after trimming clears the list, shows the hint and
        // skips the API call.
        if (query.Length < 2)
        {
            HintText.Text = "Ketik minimal 2 huruf nama atau no. HP…";
            return;
        }

        HintText.Text = "Mencari…";
        try
        {
            var results = await App.Api.SearchPosCustomersAsync(query);
            if (gen != _searchGen)
                return;

            ResultsPanel.Children.Clear();
            if (results.Count == 0)
            {
                HintText.Text = "Tidak ketemu. Pakai «Daftar member baru».";
                return;
            }

            HintText.Text = $"{results.Count} hasil — ketuk untuk pilih";
            // The hint shows the full result count, but at most 12 cards are built.
            foreach (var customer in results.Take(12))
                ResultsPanel.Children.Add(BuildResultRow(customer));
        }
        catch (Exception ex)
        {
            // Errors from a superseded search are dropped as well, so a late failure cannot
            // overwrite a newer search's hint.
            if (gen != _searchGen)
                return;
            HintText.Text = ex.Message;
        }
    }

    private UIElement BuildResultRow(PosCustomer customer)
    {
        // The second line falls back from the trimmed phone to the customer code, and to a fixed
        // placeholder when both are blank.
        var phone = string.IsNullOrWhiteSpace(customer.Phone)
            ? string.IsNullOrWhiteSpace(customer.Code) ? "Tanpa no. HP" : customer.Code
            : customer.Phone.Trim();

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex(229, 231, 235),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand,
            MinHeight = 58
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = customer.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = Hex(15, 23, 42),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(new TextBlock
        {
            Text = phone,
            FontSize = 12,
            Foreground = Hex(100, 116, 139),
            Margin = new Thickness(0, 3, 0, 0)
        });

        card.Child = stack;

        // Hover only swaps the card's colours, and leaving restores the exact brushes set at
        // creation.
        card.MouseEnter += (_, _) =>
        {
            card.Background = Hex(239, 246, 255);
            card.BorderBrush = Hex(125, 211, 252);
        };
        card.MouseLeave += (_, _) =>
        {
            card.Background = Brushes.White;
            card.BorderBrush = Hex(229, 231, 235);
        };
        card.MouseLeftButtonUp += (_, _) =>
        {
            // The card's closure captures its own customer, which becomes the dialog's result.
            SelectedCustomer = customer;
            DialogResult = true;
            Close();
        };

        return card;
    }

    private static SolidColorBrush Hex(byte r, byte g, byte b) =>
        new(System.Windows.Media.Color.FromRgb(r, g, b));
}
