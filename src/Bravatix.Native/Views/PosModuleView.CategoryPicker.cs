/*
 * Drives the point-of-sale view's category picker and its delivery options. Typing in the picker's
 * search box ranks the category list by how well each name matches, and arrow keys, Enter or a
 * click commit a choice, which reloads the catalog only when the category actually changed.
 * Opening and closing run short fade, slide and chevron animations, and a shared
 * `_categoryPopupAnimating` flag makes the toggle ignore clicks until the running animation
 * finishes. `_suppressFilterChanged` marks selection changes made by code, so the list's mouse
 * handler does not treat them as user picks. The fulfillment handlers switch between pickup and
 * delivery, restyle both buttons and keep the shipping fee used by `UpdateTotals` in step.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Media;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Bravatix.Native;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class PosModuleView : UserControl
{
    /// <summary>
    /// Looks for an item matching `previous` in three passes: group key (case-insensitive), then a
    /// positive Id, then name. Each pass runs only if the earlier one found nothing. Returns null
    /// when no pass matches.
    /// </summary>
    private static PosCategoryFilter? FindMatchingCategory(IReadOnlyList<PosCategoryFilter> items, PosCategoryFilter previous)
    {
        if (!string.IsNullOrWhiteSpace(previous.JasaGroupKey))
        {
            var byGroup = items.FirstOrDefault(c => string.Equals(c.JasaGroupKey, previous.JasaGroupKey, StringComparison.OrdinalIgnoreCase));
            if (byGroup != null)
                return byGroup;
        }

        if (previous.Id > 0)
        {
            var byId = items.FirstOrDefault(c => c.Id == previous.Id);
            if (byId != null)
                return byId;
        }

        return items.FirstOrDefault(c => string.Equals(c.Name, previous.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rebuilds the visible list from the current search text. The suppress flag stays set while
    /// `ItemsSource` and `SelectedIndex` change, and the finally block clears it even if a step
    /// throws.
    /// </summary>
    private void ApplyCategoryListFilter(bool selectCurrent)
    {
        var filtered = RankCategoryMatches(_categoryAllItems, CategorySearchBox.Text);
        CategoryEmptyHint.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _suppressFilterChanged = true;
        try
        {
            CategoryList.ItemsSource = filtered;
            if (!selectCurrent)
            {
                CategoryList.SelectedIndex = -1;
                return;
            }

            if (_selectedCategory == null)
            {
                // With no category chosen yet, the top entry is highlighted so Enter has something
                // to commit.
                CategoryList.SelectedIndex = filtered.Count > 0 ? 0 : -1;
                return;
            }

            // `FindIndex` works here because `RankCategoryMatches` always returns a `List`. If the
            // chosen category was filtered out, the highlight falls back to the first entry.
            var idx = filtered.FindIndex(c => CategorySame(c, _selectedCategory));
            CategoryList.SelectedIndex = idx >= 0 ? idx : (filtered.Count > 0 ? 0 : -1);
            if (CategoryList.SelectedItem != null)
                CategoryList.ScrollIntoView(CategoryList.SelectedItem);
        }
        finally
        {
            _suppressFilterChanged = false;
        }
    }

    /// <summary>
    /// Identity is decided by the strongest key either side has. If either item has a group key,
    /// only the keys are compared, so a keyed item never equals an unkeyed one even when their Ids
    /// match. Otherwise a positive Id on either side decides, and names are used only as a last
    /// resort.
    /// </summary>
    private static bool CategorySame(PosCategoryFilter a, PosCategoryFilter b)
    {
        if (!string.IsNullOrWhiteSpace(a.JasaGroupKey) || !string.IsNullOrWhiteSpace(b.JasaGroupKey))
            return string.Equals(a.JasaGroupKey, b.JasaGroupKey, StringComparison.OrdinalIgnoreCase);
        if (a.Id > 0 || b.Id > 0)
            return a.Id == b.Id;
        return string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Case-insensitive search with ranking (exact → prefix → contains → subsequence).</summary>
    private static List<PosCategoryFilter> RankCategoryMatches(IReadOnlyList<PosCategoryFilter> allItems, string? query)
    {
        // The query is trimmed at both ends, but spaces inside it are kept and matched literally.
        var q = (query ?? string.Empty).Trim();
        if (q.Length == 0)
            return allItems as List<PosCategoryFilter> ?? allItems.ToList();

        // Names that do not match score -1 and are dropped. Higher scores come first, and equal
        // scores are sorted by name, ignoring case.
        return allItems
            .Select(c => new { Item = c, Score = ScoreCategoryName(c.Name, q) })
            .Where(x => x.Score >= 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Item)
            .ToList();
    }

    /// <summary>
    /// Both strings are lower-cased with invariant rules and then compared ordinally, so matching
    /// ignores case. For query "cof": "Coffee" starts with it (850), "Hot Coffee" has a word
    /// starting with it (780), and "Decaf office" only contains it (650).
    /// </summary>
    private static int ScoreCategoryName(string? name, string query)
    {
        var n = (name ?? string.Empty).Trim();
        if (n.Length == 0)
            return -1;
        var nl = n.ToLowerInvariant();
        var ql = query.ToLowerInvariant();

        if (string.Equals(nl, ql, StringComparison.Ordinal))
            return 1000;
        if (nl.StartsWith(ql, StringComparison.Ordinal))
            return 850;

        // Only the name is split into words. A query containing a separator can still match
        // through the contains or subsequence checks.
        var words = nl.Split([' ', '-', '/', '_', '.', ','], StringSplitOptions.RemoveEmptyEntries);
        if (words.Any(w => w.StartsWith(ql, StringComparison.Ordinal)))
            return 780;

        if (nl.Contains(ql, StringComparison.Ordinal))
            return 650;

        // Subsequence matches lose one point per name character, capped at 120, so shorter names
        // rank higher. Scores stay between 280 and 399, always below a contains match. Example:
        // "black tea" with query "bkt" scores 400 - 9 = 391.
        if (IsSubsequenceMatch(nl, ql))
            return 400 - Math.Min(120, nl.Length);

        return -1;
    }

    /// <summary>
    /// Scans the haystack once, greedily. Each needle character must appear in order but not next
    /// to the previous one.
    /// </summary>
    private static bool IsSubsequenceMatch(string haystack, string needle)
    {
        if (needle.Length == 0)
            return true;
        var j = 0;
        foreach (var ch in haystack)
        {
            if (ch != needle[j])
                continue;
            j++;
            if (j >= needle.Length)
                return true;
        }

        return false;
    }

    private void SyncCategoryPickerLabel()
    {
        // A null selection means no category filter, and the fallback label then depends on
        // whether the catalog type is "jasa".
        CategoryPickerText.Text = _selectedCategory?.Name
            ?? (_catalogType == "jasa" ? "Semua jasa" : "Semua produk");
    }

    private void UpdateCategorySearchPlaceholder()
    {
        CategorySearchPlaceholder.Visibility = string.IsNullOrEmpty(CategorySearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnCategoryPickerToggle(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled before the animation check, so it stops here even when it is
        // ignored.
        e.Handled = true;
        if (_categoryPopupAnimating)
            return;
        if (CategoryPopup.IsOpen)
            CloseCategoryPopup();
        else
            OpenCategoryPopup();
    }

    private void OpenCategoryPopup()
    {
        // Clearing the search box while the popup is still closed only updates the placeholder,
        // because the text-changed handler returns early when the popup is closed.
        CategorySearchBox.Text = string.Empty;
        UpdateCategorySearchPlaceholder();
        // The list is filtered before `IsOpen` is set, so the popup appears with the current
        // category already highlighted. The opened handler then starts the entrance animation.
        ApplyCategoryListFilter(selectCurrent: true);
        CategoryPopup.IsOpen = true;
    }

    private void CloseCategoryPopup()
    {
        if (!CategoryPopup.IsOpen)
            return;

        // The popup stays open until the fade finishes. `onDone` sets `IsOpen` false before
        // clearing the text, so the resulting text-changed event does not refilter a closed list.
        AnimateCategoryPopup(open: false, onDone: () =>
        {
            CategoryPopup.IsOpen = false;
            CategorySearchBox.Text = string.Empty;
            UpdateCategorySearchPlaceholder();
            ApplyCategoryListFilter(selectCurrent: true);
        });
    }

    private void OnCategoryPopupOpened(object? sender, EventArgs e)
    {
        AnimateCategoryPopup(open: true);
        AnimateCategoryChevron(open: true);
        SetCategoryPickerActive(true);
        // Focus moves on a later dispatcher pass at Input priority, after the popup has opened,
        // and the caret is put at the end of any text.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            CategorySearchBox.Focus();
            Keyboard.Focus(CategorySearchBox);
            CategorySearchBox.CaretIndex = CategorySearchBox.Text.Length;
        }));
    }

    private void OnCategoryPopupClosed(object? sender, EventArgs e)
    {
        AnimateCategoryChevron(open: false);
        SetCategoryPickerActive(false);
        // These values match where the closing animation ends, the start point of the next opening
        // animation.
        CategoryPopupCard.Opacity = 0;
        CategoryPopupSlide.Y = -8;
        // Cleared here as well, so the toggle is not left blocked if the popup closes while an
        // animation is still running.
        _categoryPopupAnimating = false;
    }

    private void OnCategoryPickerMouseEnter(object sender, MouseEventArgs e)
    {
        // Hover effects are skipped while the popup is open, so the active colours set by
        // `SetCategoryPickerActive` are not overwritten.
        if (CategoryPopup.IsOpen)
            return;
        AnimateCategoryHover(true);
    }

    private void OnCategoryPickerMouseLeave(object sender, MouseEventArgs e)
    {
        if (CategoryPopup.IsOpen)
            return;
        AnimateCategoryHover(false);
    }

    private void SetCategoryPickerActive(bool active)
    {
        CategoryPickerBtn.BorderBrush = new SolidColorBrush(
            active ? Color.FromRgb(14, 165, 233) : Color.FromRgb(229, 231, 235));
        CategoryChevronHost.Background = new SolidColorBrush(
            active ? Color.FromRgb(224, 242, 254) : Color.FromRgb(243, 244, 246));
    }

    private void AnimateCategoryHover(bool hover)
    {
        // Enlarges the picker by 2% on hover and returns it to 1.0 on leave, over 140 ms.
        var scale = hover ? 1.02 : 1.0;
        var scaleX = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var scaleY = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        CategoryPickerScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
        CategoryPickerScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);

        if (!CategoryPopup.IsOpen)
        {
            CategoryPickerBtn.BorderBrush = new SolidColorBrush(hover
                ? Color.FromRgb(125, 211, 252)
                : Color.FromRgb(229, 231, 235));
            CategoryChevronHost.Background = new SolidColorBrush(hover
                ? Color.FromRgb(224, 242, 254)
                : Color.FromRgb(243, 244, 246));
        }
    }

    private void AnimateCategoryChevron(bool open)
    {
        // Turns the chevron half a turn when opening and back to 0 when closing.
        var anim = new DoubleAnimation(open ? 180 : 0, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
        };
        CategoryChevronRotate.BeginAnimation(RotateTransform.AngleProperty, anim);
    }

    /// <summary>
    /// Opacity and slide share one duration: 180 ms opening, 140 ms closing. Because of that, the
    /// opacity animation's `Completed` event marks the end of both, clears the busy flag and, on
    /// close only, runs `onDone`.
    /// </summary>
    private void AnimateCategoryPopup(bool open, Action? onDone = null)
    {
        _categoryPopupAnimating = true;
        var targetOpacity = open ? 1.0 : 0.0;
        var targetY = open ? 0.0 : -8.0;
        var duration = TimeSpan.FromMilliseconds(open ? 180 : 140);

        var fadeOut = new DoubleAnimation(targetOpacity, duration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var slideOut = new DoubleAnimation(targetY, duration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        if (!open)
        {
            fadeOut.Completed += (_, _) =>
            {
                _categoryPopupAnimating = false;
                onDone?.Invoke();
            };
        }
        else
        {
            fadeOut.Completed += (_, _) => _categoryPopupAnimating = false;
        }

        CategoryPopupCard.BeginAnimation(OpacityProperty, fadeOut);
        CategoryPopupSlide.BeginAnimation(TranslateTransform.YProperty, slideOut);
    }

    private void OnCategorySearchTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateCategorySearchPlaceholder();
        if (!CategoryPopup.IsOpen)
            return;
        // The list is rebuilt without restoring the old selection, and the first (top-ranked)
        // match is then highlighted. The highlight change is suppressed, so it is not read as a
        // click.
        ApplyCategoryListFilter(selectCurrent: false);
        if (CategoryList.Items.Count > 0)
        {
            _suppressFilterChanged = true;
            try
            {
                CategoryList.SelectedIndex = 0;
                CategoryList.ScrollIntoView(CategoryList.SelectedItem);
            }
            finally
            {
                _suppressFilterChanged = false;
            }
        }
    }

    private void OnCategorySearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseCategoryPopup();
            e.Handled = true;
            return;
        }

        // Arrow keys are handled in the preview phase, so the search box never sees them.
        // Selection wraps at both ends. With three items, Down from index 2 goes to 0, and Up from
        // index 0 or from no selection (-1) goes to 2.
        if (e.Key is Key.Down or Key.Up)
        {
            if (CategoryList.Items.Count == 0)
                return;
            var idx = CategoryList.SelectedIndex;
            if (e.Key == Key.Down)
                CategoryList.SelectedIndex = idx < 0 ? 0 : (idx < CategoryList.Items.Count - 1 ? idx + 1 : 0);
            else
                CategoryList.SelectedIndex = idx > 0 ? idx - 1 : CategoryList.Items.Count - 1;
            if (CategoryList.SelectedItem != null)
                CategoryList.ScrollIntoView(CategoryList.SelectedItem);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // If nothing is highlighted, Enter commits the first visible entry. With an empty list
            // it does nothing except mark the key handled.
            if (CategoryList.SelectedItem is PosCategoryFilter selected)
                CommitCategorySelection(selected);
            else if (CategoryList.Items.Count > 0 && CategoryList.Items[0] is PosCategoryFilter first)
                CommitCategorySelection(first);
            e.Handled = true;
        }
    }

    private void OnCategoryListPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ignored while the list is being refilled by code.
        if (!CategoryPopup.IsOpen || _suppressFilterChanged)
            return;
        if (e.OriginalSource is not DependencyObject source)
            return;
        // Walks up the visual tree from the clicked element to its `ListBoxItem`. The walk stops
        // at the `ListBox`, so clicks on empty space or the scrollbar commit nothing.
        while (source != null && source is not ListBoxItem && source is not ListBox)
            source = VisualTreeHelper.GetParent(source);
        if (source is not ListBoxItem item)
            return;
        if (item.DataContext is PosCategoryFilter chosen)
        {
            CommitCategorySelection(chosen);
            e.Handled = true;
        }
    }

    private void CommitCategorySelection(PosCategoryFilter chosen)
    {
        // The task is discarded, so an exception from the catalog reload is not observed here.
        _ = CommitCategorySelectionAsync(chosen);
    }

    private async Task CommitCategorySelectionAsync(PosCategoryFilter chosen)
    {
        // `changed` is worked out before `_selectedCategory` is overwritten. The label and popup
        // update at once, before any await.
        var changed = _selectedCategory == null || !CategorySame(_selectedCategory, chosen);
        _selectedCategory = chosen;
        SyncCategoryPickerLabel();
        CloseCategoryPopup();
        // The catalog reloads only for a real change, and only once the view is loaded and filters
        // exist.
        if (changed && IsLoaded && _filters != null)
            await LoadCatalogAsync(false);
    }

    /// <summary>
    /// Order-sensitive and case-sensitive, unlike `CategorySame`. Two lists are equal only when
    /// each position has the same Id, name and group key.
    /// </summary>
    private static bool CategoryListsEqual(IEnumerable<PosCategoryFilter> a, IReadOnlyList<PosCategoryFilter> b)
    {
        var la = a as IList<PosCategoryFilter> ?? a.ToList();
        if (la.Count != b.Count)
            return false;
        for (var i = 0; i < b.Count; i++)
        {
            if (la[i].Id != b[i].Id || !string.Equals(la[i].Name, b[i].Name, StringComparison.Ordinal) ||
                !string.Equals(la[i].JasaGroupKey, b[i].JasaGroupKey, StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    private async Task RefreshPosFiltersAsync(bool preserveSelection = true)
    {
        // While the popup is open and the selection is to be kept, the refresh is skipped so the
        // list does not change under the user.
        if (preserveSelection && CategoryPopup.IsOpen)
            return;
        try
        {
            var fresh = await App.Api.GetPosFiltersAsync();
            // `_filters` is replaced only after the request succeeds.
            _filters = fresh;
            RefreshCategoryOptions(preserveSelection);
        }
        catch
        {
            // Keep current category list if refresh fails.
        }
    }

    private void ApplyFulfillmentStyles()
    {
        // `FindResource` throws if one of these brand keys is missing.
        var activeBorder = (Brush)FindResource("Brand500");
        var activeBg = (Brush)FindResource("Brand50");
        var activeText = (Brush)FindResource("Brand700");
        var idleBorder = new SolidColorBrush(Color.FromRgb(229, 231, 235));
        var idleText = new SolidColorBrush(Color.FromRgb(75, 85, 99));
        var deliveryActiveBorder = new SolidColorBrush(Color.FromRgb(14, 165, 233));
        var deliveryActiveBg = new SolidColorBrush(Color.FromRgb(240, 249, 255));
        var deliveryActiveText = new SolidColorBrush(Color.FromRgb(7, 94, 133));

        // Any mode other than "pickup" is styled as delivery.
        var pickup = _fulfillmentMode == "pickup";
        FulfillPickup.BorderBrush = pickup ? activeBorder : idleBorder;
        FulfillPickup.Background = pickup ? activeBg : Brushes.White;
        FulfillPickup.Foreground = pickup ? activeText : idleText;
        FulfillPickup.BorderThickness = new Thickness(1);

        FulfillDelivery.BorderBrush = !pickup ? deliveryActiveBorder : idleBorder;
        FulfillDelivery.Background = !pickup ? deliveryActiveBg : Brushes.White;
        FulfillDelivery.Foreground = !pickup ? deliveryActiveText : idleText;
        FulfillDelivery.BorderThickness = new Thickness(1);

        DeliveryPanel.Visibility = pickup ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ClearShippingSelection(bool clearFields = false)
    {
        // Resets the fee to 0 and hides every rate control, leaving only the hint visible.
        _selectedShipRate = null;
        _shippingFee = 0;
        _shipCourierGroups = new List<(string ServiceKey, string Name, List<PosShippingRate> Rates)>();
        _activeShipCourierKey = null;
        ShipCourierTabs.Children.Clear();
        ShipRateCards.Children.Clear();
        ShipCourierTabs.Visibility = Visibility.Collapsed;
        ShipRateCards.Visibility = Visibility.Collapsed;
        ShipRatesScroller.Visibility = Visibility.Collapsed;
        ShipRatesLabel.Visibility = Visibility.Collapsed;
        ShipRatesHint.Visibility = Visibility.Visible;
        ShipErrorText.Visibility = Visibility.Collapsed;
        ShipErrorText.Text = "";
        // Uses the guarded setter, so clearing the manual fee box does not run
        // `OnShipFeeManualChanged` again.
        SetShipFeeManualText("");
        // Only with `clearFields` are the typed address, postal code, note and stored coordinates
        // also cleared.
        if (clearFields)
        {
            ShipAddressBox.Text = "";
            ShipPostalBox.Text = "";
            ShipNoteBox.Text = "";
            _shipLat = null;
            _shipLng = null;
        }
    }

    private void SetShipFeeManualText(string text)
    {
        // Returns without doing anything when the manual fee box is null.
        if (ShipFeeManualBox == null)
            return;
        _suppressShipFeeManual = true;
        ShipFeeManualBox.Text = text;
        _suppressShipFeeManual = false;
    }

    private void OnShipFeeManualChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressShipFeeManual || _fulfillmentMode != "delivery")
            return;
        var raw = (ShipFeeManualBox.Text ?? "").Trim();
        // Emptying the box keeps the current fee rather than setting it to 0.
        if (raw == "")
            return;
        // A manual fee replaces any chosen courier rate. It is rounded away from zero, so a parsed
        // 12500.5 becomes 12501, and negative values are clamped to 0.
        var fee = (int)Math.Round(ParseIdr(raw), MidpointRounding.AwayFromZero);
        _selectedShipRate = null;
        _shippingFee = Math.Max(0, fee);
        UpdateTotals();
    }

    private void OnFulfillPickupClick(object sender, RoutedEventArgs e)
    {
        _fulfillmentMode = "pickup";
        // Switching to pickup clears the shipping fee and the address fields before totals are
        // recomputed.
        ClearShippingSelection(clearFields: true);
        ApplyFulfillmentStyles();
        UpdateTotals();
    }

    private void OnFulfillDeliveryClick(object sender, RoutedEventArgs e)
    {
        // Switching to delivery leaves shipping state untouched. After a pickup switch the fee
        // therefore stays 0 until a rate is chosen or a manual fee is typed.
        _fulfillmentMode = "delivery";
        ApplyFulfillmentStyles();
        UpdateTotals();
    }
}
