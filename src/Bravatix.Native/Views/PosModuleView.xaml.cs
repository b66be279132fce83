/*
 * Handles the delivery and checkout details of a point-of-sale screen. A delivery pin is chosen on
 * a map and reverse-geocoded into the address and postal boxes, and courier rates are fetched and
 * shown as courier tabs with price cards. The file also manages placeholder text, search
 * debouncing and an order deadline button. The pin fields _shipLat and _shipLng feed the rates
 * request. RenderShippingRatesUi must fill _shipCourierGroups before tabs or cards are rebuilt,
 * and clicking a card sets _selectedShipRate and _shippingFee, which UpdateTotals then uses.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BarcodeBitmap = System.Drawing.Bitmap;
using BarcodeBitmapData = System.Drawing.Imaging.BitmapData;
using BarcodeImageFormat = System.Drawing.Imaging.ImageFormat;
using BarcodeImageLockMode = System.Drawing.Imaging.ImageLockMode;
using BarcodeRectangle = System.Drawing.Rectangle;
using Bravatix.Native.Models;
using WinIOPath = System.IO.Path;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using ZXing.QrCode;

namespace Bravatix.Native.Views;

public partial class PosModuleView : UserControl
{
    /// <summary>Buka peta Google untuk pin titik pengantaran.</summary>
    private async void OnShipMapClick(object sender, RoutedEventArgs e)
    {
        ShipErrorText.Visibility = Visibility.Collapsed;
        // The button stays disabled through the config fetch and the modal dialog; the finally
        // block re-enables it on every exit, including cancel.
        ShipMapBtn.IsEnabled = false;
        try
        {
            var cfg = await App.Api.GetPosShippingConfigAsync();
            // The start point falls back in order: the previous pin, then the configured origin,
            // then a fixed coordinate. Reopening the map therefore starts where the last pin was
            // placed.
            var lat = _shipLat ?? cfg.OriginLatitude ?? -2.2136;
            var lng = _shipLng ?? cfg.OriginLongitude ?? 113.9108;
            var dlg = new PosShipMapWindow(cfg.GoogleMapsApiKey, lat, lng, cfg.MapPickerUrl)
            {
                Owner = Window.GetWindow(this)
            };
            // A cancelled or closed dialog leaves the pin, address and any rate selection
            // unchanged.
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // The pin is stored before geocoding, so a geocode failure still keeps the chosen
            // point for the rates request.
            _shipLat = dlg.Latitude;
            _shipLng = dlg.Longitude;

            try
            {
                var geo = await App.Api.ReverseGeocodePosShippingAsync(dlg.Latitude, dlg.Longitude);
                // When geocoding succeeds, the coordinates come from the geocode response rather
                // than the dialog.
                _shipLat = geo.Lat;
                _shipLng = geo.Lng;
                // Blank address or postal values from the geocoder do not overwrite what is
                // already in the boxes.
                if (!string.IsNullOrWhiteSpace(geo.Address))
                {
                    ShipAddressBox.Text = geo.Address;
                }

                if (!string.IsNullOrWhiteSpace(geo.PostalCode))
                {
                    ShipPostalBox.Text = geo.PostalCode;
                }
            }
            catch
            {
                // The fallback text is written only into an empty box, so an address the user
                // typed is kept. Invariant culture always gives a dot decimal, e.g. -2.2136
                // formats as "-2.21360".
                if (string.IsNullOrWhiteSpace(ShipAddressBox.Text))
                {
                    ShipAddressBox.Text = $"Pin peta {dlg.Latitude.ToString("F5", CultureInfo.InvariantCulture)}, {dlg.Longitude.ToString("F5", CultureInfo.InvariantCulture)}";
                }

                ShipErrorText.Text = "Titik tersimpan. Alamat otomatis gagal — lengkapi manual jika perlu, lalu Cek ongkir.";
                ShipErrorText.Visibility = Visibility.Visible;
            }

            // This runs on both the geocoded and the fallback path, but not on cancel.
            ClearShippingSelection();
            UpdatePlaceholders();
        }
        catch (Exception ex)
        {
            // Failures in the config fetch or the dialog land here; geocode failures are handled
            // by the inner catch.
            ShipErrorText.Text = ex.Message;
            ShipErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            ShipMapBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Cek tarif kurir via backend.
    /// </summary>
    private async void OnShipRatesClick(object sender, RoutedEventArgs e)
    {
        // Old rates, selection and fee are cleared before validation, so a failed check or request
        // never leaves a stale fee in the totals.
        ShipErrorText.Visibility = Visibility.Collapsed;
        ShipErrorText.Text = "";
        _selectedShipRate = null;
        _shippingFee = 0;
        ShipCourierTabs.Visibility = Visibility.Collapsed;
        ShipRateCards.Visibility = Visibility.Collapsed;
        ShipRatesScroller.Visibility = Visibility.Collapsed;
        ShipRatesLabel.Visibility = Visibility.Collapsed;
        ShipRatesHint.Visibility = Visibility.Visible;
        ShipCourierTabs.Children.Clear();
        ShipRateCards.Children.Clear();
        // Totals are recomputed now, with the shipping fee at 0.
        UpdateTotals();

        // Only digits are kept, e.g. "12 34-5" becomes "12345".
        var digits = new string((ShipPostalBox.Text ?? "").Where(char.IsDigit).ToArray());
        var address = (ShipAddressBox.Text ?? "").Trim();

        // Checks run in order: postal code, then address, then cart, and only the first failing
        // message is shown. A four-digit code such as "1234" is rejected.
        if (digits.Length < 5)
        {
            ShipErrorText.Text = "Isi kode pos tujuan (min. 5 digit), atau pilih titik di peta.";
            ShipErrorText.Visibility = Visibility.Visible;
            return;
        }

        if (address.Length == 0)
        {
            ShipErrorText.Text = "Isi alamat tujuan atau pilih titik di peta.";
            ShipErrorText.Visibility = Visibility.Visible;
            return;
        }

        if (_cart.Count == 0)
        {
            ShipErrorText.Text = "Keranjang masih kosong.";
            ShipErrorText.Visibility = Visibility.Visible;
            return;
        }

        ShipRatesBtn.IsEnabled = false;
        try
        {
            // The items total is the sum of the line subtotals. Each item in the request carries
            // only its quantity.
            var itemsTotal = _cart.Sum(line => line.Subtotal);
            var result = await App.Api.GetPosShippingRatesAsync(new PosShippingRatesRequest
            {
                PostalCode = digits,
                Address = address,
                Latitude = _shipLat,
                Longitude = _shipLng,
                ItemsTotal = itemsTotal,
                Items = _cart.Select(l => new PosShippingRateItem
                {
                    Quantity = l.Quantity,
                }).ToList(),
            });

            // The hint is already visible from the reset above, so an empty result shows the error
            // with the hint and no tabs.
            if (result.Rates.Count == 0)
            {
                ShipErrorText.Text = "Tidak ada opsi kurir untuk tujuan ini.";
                ShipErrorText.Visibility = Visibility.Visible;
                ShipRatesHint.Visibility = Visibility.Visible;
                return;
            }

            RenderShippingRatesUi(result.Rates);
        }
        catch (Exception ex)
        {
            ShipErrorText.Text = ex.Message;
            ShipErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            ShipRatesBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Turns a rate into a short tab label. The checks run in a fixed order and the first match
    /// wins. Grab and Gojek also match on the display name; the other couriers match only on a
    /// substring of the lowercased courier code. Because "pos" is checked last, any code containing
    /// it that matched nothing earlier becomes "Pos". Otherwise the label is the first word of the
    /// name, e.g. "Lion Parcel" gives "Lion". A blank name gives "Kurir".
    /// </summary>
    private static string CourierTabLabel(PosShippingRate rate)
    {
        var name = (rate.CourierName ?? rate.Courier ?? "Kurir").Trim();
        var code = (rate.Courier ?? "").Trim().ToLowerInvariant();
        if (code.Contains("grab") || name.Contains("Grab", StringComparison.OrdinalIgnoreCase))
        {
            return "Grab";
        }

        if (code.Contains("gojek") || code.Contains("gosend") ||
            name.Contains("Gojek", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("GoSend", StringComparison.OrdinalIgnoreCase))
        {
            return "Gojek";
        }

        if (code.Contains("jne"))
        {
            return "JNE";
        }

        if (code.Contains("jnt") || code.Contains("j&t"))
        {
            return "J&T";
        }

        if (code.Contains("sicepat"))
        {
            return "SiCepat";
        }

        if (code.Contains("anteraja"))
        {
            return "Anteraja";
        }

        if (code.Contains("tiki"))
        {
            return "Tiki";
        }

        if (code.Contains("pos"))
        {
            return "Pos";
        }

        var firstWord = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return string.IsNullOrWhiteSpace(firstWord) ? "Kurir" : firstWord;
    }

    private void RenderShippingRatesUi(List<PosShippingRate> rates)
    {
        // Rates are grouped by their trimmed, lowercased courier code, or the name if there is no
        // code, or "other", so "JNE" and "jne" share one tab. Each group's label comes from its
        // first rate. Rates inside a group are sorted by ascending price, and groups by their
        // cheapest rate. For example, jne from 10000 and sicepat from 9000 puts sicepat first.
        _shipCourierGroups = rates
            .GroupBy(r => (r.Courier ?? r.CourierName ?? "other").Trim().ToLowerInvariant())
            .Select(g =>
            {
                var sample = g.First();
                return (Key: g.Key, Label: CourierTabLabel(sample), Rates: g.OrderBy(r => r.Price).ToList());
            })
            .OrderBy(g => g.Rates.Min(r => r.Price))
            .ToList();

        // With no groups, the panels stay collapsed as the reset in OnShipRatesClick left them.
        if (_shipCourierGroups.Count == 0)
        {
            return;
        }

        // The cheapest courier's tab starts as the active one.
        _activeShipCourierKey = _shipCourierGroups[0].Key;
        ShipRatesLabel.Visibility = Visibility.Visible;
        ShipRatesHint.Visibility = Visibility.Collapsed;
        ShipRatesScroller.Visibility = Visibility.Visible;
        ShipCourierTabs.Visibility = Visibility.Visible;
        ShipRateCards.Visibility = Visibility.Visible;
        RebuildShipCourierTabs();
        RebuildShipRateCards();
    }

    /// <summary>
    /// All tab buttons are recreated on every call. Active styling comes from an ordinal key match,
    /// and each tab shows its group's minimum price.
    /// </summary>
    private void RebuildShipCourierTabs()
    {
        ShipCourierTabs.Children.Clear();
        foreach (var group in _shipCourierGroups!)
        {
            var minFee = group.Rates.Min(r => r.Price);
            var isActive = string.Equals(group.Key, _activeShipCourierKey, StringComparison.Ordinal);
            var tab = new Button
            {
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 6, 10, 6),
                MinHeight = 40,
                Cursor = Cursors.Hand,
                Tag = group.Key,
                BorderThickness = new Thickness(1),
                BorderBrush = isActive
                    ? new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7))
                    : new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                Background = isActive
                    ? new SolidColorBrush(Color.FromRgb(0xE0, 0xF2, 0xFE))
                    : Brushes.White,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = group.Display,
                            FontWeight = FontWeights.SemiBold,
                            FontSize = 12,
                            Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
                        },
                        new TextBlock
                        {
                            Text = $"dari {FormatIdr(minFee)}",
                            FontSize = 10,
                            Foreground = new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)),
                            Margin = new Thickness(0, 2, 0, 0),
                        },
                    },
                },
            };
            // Clicking a tab only changes the active key and rebuilds both panels. The selected
            // rate and fee stay as they are, even when that rate belongs to another courier.
            tab.Click += (_, _) =>
            {
                _activeShipCourierKey = group.Key;
                RebuildShipCourierTabs();
                RebuildShipRateCards();
            };
            ShipCourierTabs.Children.Add(tab);
        }
    }

    /// <summary>
    /// Shows the rate cards of the active courier only. If no group matches the active key, the
    /// panel is left empty.
    /// </summary>
    private void RebuildShipRateCards()
    {
        ShipRateCards.Children.Clear();
        var active = _shipCourierGroups?.FirstOrDefault(g => string.Equals(g.Key, _activeShipCourierKey, StringComparison.Ordinal));
        if (active?.Rates is null || active.Value.Rates.Count == 0)
        {
            return;
        }

        foreach (var rate in active.Value.Rates)
        {
            // The selected card is found by an ordinal Id comparison, so it is highlighted again
            // after every rebuild.
            var isSelected = _selectedShipRate is not null
                && string.Equals(_selectedShipRate.Id, rate.Id, StringComparison.Ordinal);
            var row = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(isSelected ? 2 : 1),
                BorderBrush = isSelected
                    ? new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7))
                    : new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                Background = isSelected
                    ? new SolidColorBrush(Color.FromRgb(0xF0, 0xF9, 0xFF))
                    : Brushes.White,
                Cursor = Cursors.Hand,
                Child = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = GridLength.Auto },
                    },
                },
            };

            var left = new StackPanel();
            left.Children.Add(new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(rate.ServiceName) ? rate.ServiceName! : rate.Service ?? "Layanan",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
                TextWrapping = TextWrapping.Wrap,
            });
            left.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(rate.Duration) ? "Estimasi menyusul" : rate.Duration,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
                Margin = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(left, 0);
            ((Grid)row.Child).Children.Add(left);

            var price = new TextBlock
            {
                Text = FormatIdr(rate.Price),
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)),
            };
            Grid.SetColumn(price, 1);
            ((Grid)row.Child).Children.Add(price);

            // A card click sets both the chosen rate and the fee. It also writes the price into
            // the manual fee text using IdCulture's N0 format, which has no decimals. The cards
            // are rebuilt so the highlight moves, and totals are recomputed.
            row.MouseLeftButtonUp += (_, _) =>
            {
                _selectedShipRate = rate;
                _shippingFee = rate.Price;
                SetShipFeeManualText(rate.Price.ToString("N0", IdCulture));
                RebuildShipRateCards();
                UpdateTotals();
            };
            ShipRateCards.Children.Add(row);
        }
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Placeholders update even before the control loads. The debounce does not, so text set
        // during setup does not start a search.
        UpdatePlaceholders();
        if (!IsLoaded)
        {
            return;
        }

        // Stopping and then starting the timer restarts its interval on every keystroke, so only a
        // pause in typing lets it fire.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void OnNotesTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePlaceholders();
    }

    private void UpdatePlaceholders()
    {
        // The checks use IsNullOrEmpty, so text that is only spaces still hides the placeholder.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        CustomerSearchPlaceholder.Visibility = string.IsNullOrEmpty(CustomerSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        NotesPlaceholder.Visibility = string.IsNullOrEmpty(NotesBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnDeadlineClick(object sender, RoutedEventArgs e)
    {
        // A false return means the prompt was dismissed, so the existing deadline is kept.
        if (!TryPromptDeadline(_deadlineAt, out var hasDeadline, out var picked))
        {
            return;
        }

        // A confirmed prompt with no deadline clears it, while a confirmed pick replaces it.
        _deadlineAt = hasDeadline ? picked : null;
        RefreshDeadlineButton();
    }

    private void ClearDeadline()
    {
        _deadlineAt = null;
        RefreshDeadlineButton();
    }

    private void RefreshDeadlineButton()
    {
        // Named XAML elements are null until InitializeComponent has run, so an early call does
        // nothing.
        if (DeadlineButtonText is null)
        {
            return;
        }

        var set = _deadlineAt is not null;
        // Each brush has one colour for a set deadline and another for an unset one.
        var primaryText = new SolidColorBrush(set
            ? Color.FromRgb(0x03, 0x69, 0xA1)
            : Color.FromRgb(0x33, 0x41, 0x55));
        var captionText = new SolidColorBrush(set
            ? Color.FromRgb(0x02, 0x84, 0xC7)
            : Color.FromRgb(0x64, 0x74, 0x8B));
        var chipBg = new SolidColorBrush(set
            ? Color.FromRgb(0xDB, 0xEA, 0xFE)
            : Color.FromRgb(0xF1, 0xF5, 0xF9));
        var chipFg = new SolidColorBrush(set
            ? Color.FromRgb(0x02, 0x84, 0xC7)
            : Color.FromRgb(0x64, 0x74, 0x8B));

        if (_deadlineAt is { } dt)
        {
            // The date is formatted with the day name in IdCulture, with two spaces before the
            // 24-hour time.
            DeadlineButtonText.Text = dt.ToString("dddd, dd MMM yyyy  HH:mm", IdCulture);
            DeadlineButtonText.Foreground = primaryText;
            if (DeadlineButtonCaption is not null)
            {
                DeadlineButtonCaption.Text = "Akan tampil di nota";
                DeadlineButtonCaption.Foreground = captionText;
            }
        }
        else
        {
            DeadlineButtonText.Text = "Pilih tanggal & jam…";
            DeadlineButtonText.Foreground = primaryText;
            if (DeadlineButtonCaption is not null)
            {
                DeadlineButtonCaption.Text = "Belum dipilih";
                DeadlineButtonCaption.Foreground = captionText;
            }
        }

        // Local background and border values are cleared before SetCartActionActive is given the
        // set state.
        DeadlineButton.ClearValue(Control.BackgroundProperty);
        DeadlineButton.ClearValue(Control.BorderBrushProperty);
        SetCartActionActive(DeadlineButton, set);

        if (DeadlineIconChip is not null)
        {
            DeadlineIconChip.Background = chipBg;
        }

        if (DeadlineButtonIcon is not null)
        {
            DeadlineButtonIcon.Foreground = chipFg;
        }
    }
}
