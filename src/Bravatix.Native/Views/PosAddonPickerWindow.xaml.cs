/*
 * Lets a point-of-sale user configure one product before it goes into the cart. The user sets a
 * quantity or per-size quantities, print dimensions, add-ons, notes and, for meter-priced prints,
 * how the size is billed. The constructor builds the form from a PosProductConfigResponse, then
 * applies the preferred variant, the open-price defaults and the initial dimensions, in that
 * order. Edits in the form feed RefreshDimensionPreview, which estimates the price locally.
 * OnConfirmClick turns the form into payload dictionaries, sends each one to
 * App.Api.BuildPosCartLinesAsync and exposes the returned lines through BuiltLines with
 * DialogResult true. A side gallery shows product view images, an overlay shows description and
 * size chart, and a nested dialog reorders add-on groups and saves that order through the API.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class PosAddonPickerWindow : Window
{
    // Aksen pilihan mandiri — tidak memanggil FindResource timing-sensitive.
    private static readonly SolidColorBrush ChoiceIdleBg = new(Color.FromRgb(255, 255, 255));
    private static readonly SolidColorBrush ChoiceIdleBorder = new(Color.FromRgb(226, 232, 240));
    /// <summary>
    /// The selected-state brushes, like the idle ones above, are shared static instances.
    /// ApplyChoiceCardSelected only swaps them onto the billing-mode and rounding cards and never
    /// changes them, so every card in one state shares the same brush objects.
    /// </summary>
    private static readonly SolidColorBrush ChoiceSelectedBg = new(Color.FromRgb(239, 246, 255));
    private static readonly SolidColorBrush ChoiceSelectedBorder = new(Color.FromRgb(14, 165, 233));
    private static readonly SolidColorBrush ChoiceDotIdle = new(Color.FromRgb(203, 213, 225));
    private static readonly SolidColorBrush ChoiceDotSelected = new(Color.FromRgb(14, 165, 233));
    private static readonly SolidColorBrush ChoiceTitleBrush = new(Color.FromRgb(15, 23, 42));
    private static readonly SolidColorBrush ChoiceSubBrush = new(Color.FromRgb(100, 116, 139));

    /// <summary>
    /// Stored in a choice card's Tag so ApplyChoiceCardSelected can reach the dot and the title
    /// directly instead of searching the card's visual tree. A card whose Tag holds something else
    /// only gets its background and border updated.
    /// </summary>
    private sealed class ChoiceCardChrome
    {
        public ChoiceCardChrome(Ellipse dot, TextBlock title)
        {
            Dot = dot;
            Title = title;
        }

        public Ellipse Dot { get; }
        public TextBlock Title { get; }
    }
    /// <summary>
    /// Indonesian culture used for price display ("N0" gives dot-grouped thousands such as 30.000),
    /// for Fmt's decimal comma, and as the second parse attempt in ParseDecimal.
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");
    /// <summary>
    /// Material widths in meters that one side is raised to under "full" billing. NextBahanStepUp
    /// scans this array front to back and takes the first fit, so the entries must stay in
    /// ascending order.
    /// </summary>
    private static readonly double[] OutdoorBahanStepsM = [1.0, 1.5, 2.0, 2.5, 3.0];
    /// <summary>
    /// Upper bound for a rounded side. NextBahanStepUp divides it by 100 and rejects any step above
    /// that many meters; every step listed above falls under it.
    /// </summary>
    private const double OutdoorMaxSideCm = 310;
    /// <summary>
    /// One way to round a print under "full" billing. Side is "width" or "length", the two Bill
    /// values are the billed size in meters after raising that side, and Dist is how many meters
    /// the raised side grew. Options are sorted by Dist so the smallest increase comes first.
    /// </summary>
    private sealed record FullRoundOption(string Side, double BillWidthM, double BillLengthM, double Dist);

    private readonly PosProductConfigResponse _config;
    private readonly PosCatalogItem? _catalogItem;
    private readonly int? _preferredVariantId;
    /// <summary>
    /// True when either the caller or the product config grants layout editing. Both this flag and
    /// at least one add-on group are needed before the reorder buttons appear or the editor opens.
    /// </summary>
    private readonly bool _canEditLayout;
    /// <summary>
    /// Parallel lists that share an index. Each catalog view has a slot in _mockupImages, which
    /// stays null until LoadMockupImagesAsync fills it. A null slot makes ApplyMockupImage show the
    /// empty hint.
    /// </summary>
    private readonly List<PosCatalogViewImage> _mockupViews = [];
    private readonly List<ImageSource?> _mockupImages = [];
    /// <summary>
    /// Lookup tables from variant id or add-on id to the control that holds the user's choice.
    /// BuildForm clears and refills them on every rebuild. Each add-on card registers its id in
    /// either the quantity-box table or the toggle table, depending on how the card was built.
    /// </summary>
    private readonly Dictionary<int, TextBox> _variantQtyBoxes = new();
    private readonly Dictionary<int, TextBox> _addonQtyBoxes = new();
    private readonly Dictionary<int, CheckBox> _addonToggleBoxes = new();
    /// <summary>
    /// Holds "biasa" or "timbul" only for bordir-group cards that use a quantity box. AddonPayload
    /// reads it to decide whether to add bordir_style to the payload.
    /// </summary>
    private readonly Dictionary<int, string> _addonBordirStyle = new();
    private readonly Dictionary<int, TextBlock> _addonPriceLabels = new();
    /// <summary>
    /// Index of the view currently shown in the gallery. ShowMockup keeps it inside 0..count-1. The
    /// background image loader compares against it so it only repaints the visible view.
    /// </summary>
    private int _mockupIndex;

    /// <summary>
    /// Controls created by BuildForm, or left null when the current product mode does not need
    /// them. Every method that reads them checks for null first, so one code path serves
    /// add-ons-only, multi-size and single-quantity products.
    /// </summary>
    private TextBox? _qtyBox;
    private TextBox? _notesBox;
    private TextBox? _widthBox;
    private TextBox? _lengthBox;
    private TextBlock? _variantHintText;
    private TextBlock? _dimensionPreviewText;
    private Border? _dimensionPreviewCard;
    private StackPanel? _shareBillingPanel;
    private StackPanel? _fullRoundOptionsPanel;
    private Border? _bayarFullCard;
    private Border? _bayarPassCard;
    /// <summary>
    /// Either "pass" (bill the printed size) or "full" (raise one side to a material width).
    /// BuildForm resets it to "pass" and SetShareBillingMode normalizes any other input, so no
    /// other value is stored here.
    /// </summary>
    private string _shareBillingMode = "pass";
    /// <summary>
    /// "width", "length" or null. This is the side the user chose to round under "full" billing.
    /// RebuildFullRoundOptions replaces it with the preferred option when it is empty or not among
    /// the current options.
    /// </summary>
    private string? _shareRoundSide;
    /// <summary>
    /// Re-entrancy guard. While RebuildFullRoundOptions is clearing and recreating the option
    /// cards, a nested rebuild or a card click handler does nothing.
    /// </summary>
    private bool _rebuildingFullRoundOptions;
    /// <summary>
    /// Multi-size mode shows one quantity box per variant instead of a single quantity box.
    /// Confirming in this mode builds one cart line per variant that has a positive quantity.
    /// </summary>
    private readonly bool _multiSizeMode;
    /// <summary>
    /// Values passed in for an open-price or edited line. BuildPayload copies the custom name and
    /// unit price into every payload unless a per-size override replaces them. The quantity and
    /// notes only prefill the form.
    /// </summary>
    private readonly string? _openCustomName;
    private readonly decimal? _openUnitPrice;
    private readonly decimal? _openQty;
    private readonly string? _openNotes;
    private readonly IReadOnlyList<PosOpenPriceSizeLine> _openSizeLines;
    private readonly decimal? _initialWidthCm;
    private readonly decimal? _initialLengthCm;
    private readonly string? _initialShareBilling;
    /// <summary>
    /// When true, the window edits an existing cart line. The title, the header hint and the
    /// confirm button text switch to "change size" wording.
    /// </summary>
    private readonly bool _editExistingLine;

    /// <summary>
    /// Filled only when the API returns at least one line. It is set just before DialogResult
    /// becomes true, so callers read it after ShowDialog returns true.
    /// </summary>
    public List<PosBuiltCartLine> BuiltLines { get; private set; } = new();

    /// <summary>
    /// Construction order matters. InitializeComponent must run before any named element is
    /// touched. InitMockupGallery runs before BuildForm because BuildForm checks the gallery's
    /// visibility to decide whether to place its own detail button. The three Apply steps after
    /// BuildForm write into text boxes that BuildForm has just created.
    /// </summary>
    public PosAddonPickerWindow(
        PosProductConfigResponse config,
        Window? owner = null,
        PosCatalogItem? catalogItem = null,
        int? preferredVariantId = null,
        string? openCustomName = null,
        decimal? openUnitPrice = null,
        decimal? openQty = null,
        string? openNotes = null,
        bool canEditLayout = false,
        IReadOnlyList<PosOpenPriceSizeLine>? openSizeLines = null,
        decimal? initialWidthCm = null,
        decimal? initialLengthCm = null,
        string? initialShareBilling = null,
        bool editExistingLine = false)
    {
        _config = config;
        _catalogItem = catalogItem;
        _preferredVariantId = preferredVariantId;
        _openCustomName = openCustomName;
        _openUnitPrice = openUnitPrice;
        _openQty = openQty;
        _openNotes = openNotes;
        _canEditLayout = canEditLayout || config.CanEditLayout;
        _openSizeLines = openSizeLines ?? Array.Empty<PosOpenPriceSizeLine>();
        _initialWidthCm = initialWidthCm;
        _initialLengthCm = initialLengthCm;
        _initialShareBilling = initialShareBilling;
        _editExistingLine = editExistingLine;
        // Multi-size needs both RequiresVariant and at least one variant. A product that requires
        // a variant but has none therefore gets the ordinary single-quantity form.
        _multiSizeMode = config.RequiresVariant && config.Variants.Count > 0;
        InitializeComponent();
        Owner = owner;
        // The header shows the open custom name when the caller supplies one, otherwise the
        // product name. In edit mode the window title reuses this text.
        ProductNameText.Text = string.IsNullOrWhiteSpace(openCustomName) ? config.Name : openCustomName;
        if (_editExistingLine)
        {
            Title = "Ubah ukuran — " + ProductNameText.Text;
        }
        ApplyProductHeaderMeta();
        InitMockupGallery();
        BuildForm();
        ApplyPreferredVariantQty();
        ApplyOpenPriceDefaults();
        ApplyInitialDimensions();
        RefreshEditLayoutButtons();
        if (_editExistingLine && ConfirmButton != null)
        {
            ConfirmButton.Content = "Simpan ukuran";
        }
    }

    /// <summary>
    /// Copies the caller's starting dimensions into the boxes. Only positive values are copied,
    /// formatted invariantly with "0.##" so ParseDecimal's first, invariant attempt reads them
    /// back; for example 120.5 becomes "120.5". Writing the text fires TextChanged, and the preview
    /// refresh at the end covers the case where nothing was written.
    /// </summary>
    private void ApplyInitialDimensions()
    {
        if (_widthBox != null && _initialWidthCm is > 0)
        {
            _widthBox.Text = _initialWidthCm.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        if (_lengthBox != null && _initialLengthCm is > 0)
        {
            _lengthBox.Text = _initialLengthCm.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // SetShareBillingMode treats anything other than "pass" as "full" and refreshes the
        // preview itself, which rebuilds the rounding options for the dimensions just loaded.
        if (!string.IsNullOrWhiteSpace(_initialShareBilling))
        {
            SetShareBillingMode(_initialShareBilling);
        }

        RefreshDimensionPreview();
    }

    /// <summary>
    /// Depends on the XAML layout: ProductNameText must sit in a StackPanel whose second child is
    /// the hint TextBlock. If that layout is absent the method returns without changing anything.
    /// Edit mode takes priority over the product-detail hint.
    /// </summary>
    private void ApplyProductHeaderMeta()
    {
        if (ProductNameText.Parent is not StackPanel header || header.Children.Count < 2)
        {
            return;
        }

        if (header.Children[1] is not TextBlock meta)
        {
            return;
        }

        if (_editExistingLine)
        {
            meta.Text = "Ubah ukuran di sini — harga keranjang ikut dihitung ulang";
            meta.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            return;
        }

        if (HasProductDetailInfo())
        {
            meta.Text = "Geser ukuran & jasa, buka Detail produk untuk deskripsi & size chart";
            meta.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        }
    }

    /// <summary>
    /// Prefills the quantity (format "0.###", so 2.5 stays "2.5") and the notes. _qtyBox is null in
    /// add-ons-only and multi-size modes, so an open quantity is ignored there.
    /// </summary>
    private void ApplyOpenPriceDefaults()
    {
        if (_openQty is > 0 && _qtyBox != null)
        {
            _qtyBox.Text = _openQty.Value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        if (!string.IsNullOrWhiteSpace(_openNotes) && _notesBox != null)
        {
            _notesBox.Text = _openNotes;
        }
    }

    /// <summary>
    /// Rebuilds the gallery from the catalog item's effective views. When there is no image, or no
    /// views, the panel, its 280-pixel column and the gallery's detail button are collapsed, and
    /// the edit-layout buttons are refreshed because their placement depends on this panel's
    /// visibility.
    /// </summary>
    private void InitMockupGallery()
    {
        _mockupViews.Clear();
        _mockupImages.Clear();
        MockupTabs.Children.Clear();
        if (_catalogItem is not { HasImage: true })
        {
            MockupPanel.Visibility = Visibility.Collapsed;
            MockupCol.Width = new GridLength(0);
            DetailProdukButton.Visibility = Visibility.Collapsed;
            RefreshEditLayoutButtons();
            return;
        }

        // Every view gets a null image slot so the two lists keep the same length and index. That
        // holds even for views without a URL, which simply keep showing the empty hint.
        foreach (var view in _catalogItem.EffectiveViews)
        {
            _mockupViews.Add(view);
            _mockupImages.Add(null);
        }

        if (_mockupViews.Count == 0)
        {
            MockupPanel.Visibility = Visibility.Collapsed;
            MockupCol.Width = new GridLength(0);
            DetailProdukButton.Visibility = Visibility.Collapsed;
            RefreshEditLayoutButtons();
            return;
        }

        MockupPanel.Visibility = Visibility.Visible;
        MockupCol.Width = new GridLength(280);

        for (var i = 0; i < _mockupViews.Count; i++)
        {
            // The loop variable is copied so each tab's click handler and Tag refer to its own
            // index. RefreshMockupTabs reads that Tag to highlight the active tab.
            var index = i;
            var shortLabel = CompactViewLabel(_mockupViews[i]);
            var tabBtn = new Button
            {
                Content = shortLabel,
                Style = (Style)FindResource("ViewTabBtn"),
                Tag = index,
                ToolTip = FullViewLabel(_mockupViews[i])
            };
            tabBtn.Click += (_, _) => ShowMockup(index);
            MockupTabs.Children.Add(tabBtn);
        }

        DetailProdukButton.Visibility = HasProductDetailInfo()
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The first view and its label are shown right away, with the empty hint until its image
        // arrives. The loader is started and not awaited, so the constructor continues while
        // images fill in.
        ShowMockup(0);
        LoadMockupImagesAsync();
        RefreshEditLayoutButtons();
    }

    /// <summary>
    /// Loads view images one after another. A memory-cache hit is used directly. A miss is loaded
    /// at 640 on a thread-pool thread, then stored through the Dispatcher so the list is written on
    /// the UI thread. A view is repainted only if it is still the one on screen. Views whose load
    /// returns null keep the empty hint.
    /// </summary>
    private async Task LoadMockupImagesAsync()
    {
        for (var i = 0; i < _mockupViews.Count; i++)
        {
            var url = _mockupViews[i].ImageUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                continue;
            }

            var index = i;
            var cached = NativeImageLoader.TryGetMemoryCached(url, 640, false);
            if (cached != null)
            {
                _mockupImages[index] = cached;
                if (index == _mockupIndex)
                {
                    ApplyMockupImage();
                }

                continue;
            }

            var image = await Task.Run(() => NativeImageLoader.LoadBitmap(url, 640, true));
            if (image == null)
            {
                continue;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                _mockupImages[index] = image;
                if (index == _mockupIndex)
                {
                    ApplyMockupImage();
                }
            });
        }
    }

    private void ShowMockup(int index)
    {
        if (_mockupViews.Count == 0)
        {
            return;
        }

        // Wraps the index in both directions. With three views, -1 becomes ((-1 % 3) + 3) % 3 = 2
        // and 3 becomes 0, which is how the previous and next buttons cycle.
        _mockupIndex = ((index % _mockupViews.Count) + _mockupViews.Count) % _mockupViews.Count;
        var view = _mockupViews[_mockupIndex];
        MockupViewLabel.Text = FullViewLabel(view);
        ApplyMockupImage();
        RefreshMockupTabs();
    }

    /// <summary>
    /// The bounds check also covers an empty gallery, where the index is 0 but there are no slots,
    /// so the image is cleared and the hint is shown.
    /// </summary>
    private void ApplyMockupImage()
    {
        var image = _mockupIndex >= 0 && _mockupIndex < _mockupImages.Count
            ? _mockupImages[_mockupIndex]
            : null;

        MockupImage.Source = image;
        MockupEmptyHint.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Restyles every tab button from its integer Tag. Children without a Button type or an int Tag
    /// are skipped.
    /// </summary>
    private void RefreshMockupTabs()
    {
        foreach (var child in MockupTabs.Children)
        {
            if (child is not Button btn)
            {
                continue;
            }

            if (btn.Tag is not int tabIndex)
            {
                continue;
            }

            var active = tabIndex == _mockupIndex;
            btn.Background = new SolidColorBrush(
                active ? Color.FromRgb(229, 231, 235) : Color.FromRgb(249, 250, 251));
            btn.Foreground = new SolidColorBrush(
                active ? Color.FromRgb(17, 24, 39) : Color.FromRgb(107, 114, 128));
        }
    }

    private void OnMockupPrevClick(object sender, RoutedEventArgs e)
    {
        ShowMockup(_mockupIndex - 1);
    }

    private void OnMockupNextClick(object sender, RoutedEventArgs e)
    {
        ShowMockup(_mockupIndex + 1);
    }

    /// <summary>
    /// Matches Indonesian and English zone names after trimming and lowercasing. Null or blank
    /// input becomes "Gambar". Any other value is returned as passed in, not trimmed.
    /// </summary>
    private static string ZoneLabel(string zone)
    {
        return (zone ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "depan" or "front" => "Depan",
            "belakang" or "back" => "Belakang",
            "kiri" or "left" or "samping_kiri" => "Samping kiri",
            "kanan" or "right" or "samping_kanan" => "Samping kanan",
            _ => string.IsNullOrWhiteSpace(zone) ? "Gambar" : zone
        };
    }

    /// <summary>
    /// Same mapping as ZoneLabel, with shorter side names for the narrow tab buttons.
    /// </summary>
    private static string CompactZoneLabel(string zone)
    {
        return (zone ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "depan" or "front" => "Depan",
            "belakang" or "back" => "Belakang",
            "kiri" or "left" or "samping_kiri" => "Kiri",
            "kanan" or "right" or "samping_kanan" => "Kanan",
            _ => string.IsNullOrWhiteSpace(zone) ? "Gambar" : zone
        };
    }

    /// <summary>
    /// An explicit view label wins; otherwise the zone is translated. This text is used for the
    /// caption under the image and for the tab tooltip.
    /// </summary>
    private static string FullViewLabel(PosCatalogViewImage view)
    {
        if (!string.IsNullOrWhiteSpace(view.Label))
        {
            return view.Label;
        }

        return ZoneLabel(view.Zone);
    }

    /// <summary>
    /// Picks the short tab text. Labels that mention a left or right side collapse to "Kiri" or
    /// "Kanan", and labels of up to 12 characters are kept. Longer labels fall back to the compact
    /// zone name; for example "Tampak samping kiri" becomes "Kiri" and "Depan" stays "Depan".
    /// </summary>
    private static string CompactViewLabel(PosCatalogViewImage view)
    {
        if (!string.IsNullOrWhiteSpace(view.Label))
        {
            var label = view.Label.Trim();
            if (label.Contains("samping kiri", StringComparison.OrdinalIgnoreCase)
                || label.Equals("kiri", StringComparison.OrdinalIgnoreCase))
            {
                return "Kiri";
            }

            if (label.Contains("samping kanan", StringComparison.OrdinalIgnoreCase)
                || label.Equals("kanan", StringComparison.OrdinalIgnoreCase))
            {
                return "Kanan";
            }

            if (label.Length <= 12)
            {
                return label;
            }

            return CompactZoneLabel(view.Zone);
        }

        return CompactZoneLabel(view.Zone);
    }

    /// <summary>
    /// Puts 1 in the preferred variant's box. Nothing happens when no id was given, when the
    /// variant has no card, or when its box is disabled because it is out of stock and zero-stock
    /// sales are off.
    /// </summary>
    private void ApplyPreferredVariantQty()
    {
        if (_preferredVariantId is not { } id
            || !_variantQtyBoxes.TryGetValue(id, out var box)
            || !box.IsEnabled)
        {
            return;
        }

        box.Text = "1";
        RefreshVariantHint();
    }

    /// <summary>
    /// Builds the whole form from _config and can run more than once; the layout editor calls it
    /// again after saving. It first drops every control reference and resets the billing state,
    /// then adds, in order: the top row, the dimension card, the variant strip, the included note
    /// and the add-on groups.
    /// </summary>
    private void BuildForm()
    {
        FormPanel.Children.Clear();
        _variantQtyBoxes.Clear();
        _addonQtyBoxes.Clear();
        _addonToggleBoxes.Clear();
        _addonBordirStyle.Clear();
        _addonPriceLabels.Clear();
        _qtyBox = null;
        _notesBox = null;
        _widthBox = null;
        _lengthBox = null;
        _variantHintText = null;
        _dimensionPreviewText = null;
        _dimensionPreviewCard = null;
        _shareBillingPanel = null;
        _fullRoundOptionsPanel = null;
        _bayarFullCard = null;
        _bayarPassCard = null;
        // After a rebuild, billing returns to Bayar Pas with no side chosen. Values typed before
        // the rebuild are not carried over.
        _shareBillingMode = "pass";
        _shareRoundSide = null;

        // The form gets its own detail button only when the gallery is hidden, because otherwise
        // the gallery's DetailProdukButton offers the same overlay. This relies on
        // InitMockupGallery having already set the gallery's visibility.
        if (HasProductDetailInfo() && MockupPanel.Visibility != Visibility.Visible)
        {
            var detailBtn = new Button
            {
                Content = "Detail produk",
                Style = (Style)FindResource("DetailProdukBtn"),
                Margin = new Thickness(0, 0, 0, 12),
                ToolTip = "Lihat deskripsi, bahan, supplier, dan size chart"
            };
            detailBtn.Click += OnDetailProdukClick;
            FormPanel.Children.Add(detailBtn);
        }

        var topGrid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 4)
        };

        // Add-ons-only products get notes but no quantity. OnConfirmClick then sends quantity 1
        // and only the chosen options.
        if (_config.AddonsOnly)
        {
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var notesPanel = new StackPanel();
            notesPanel.Children.Add(MakeLabel("Catatan (opsional)"));
            _notesBox = new TextBox
            {
                Style = (Style)FindResource("NiceInput"),
                FontSize = 13
            };
            notesPanel.Children.Add(_notesBox);
            notesPanel.Children.Add(new TextBlock
            {
                Text = "Hanya opsi di bawah yang masuk keranjang (tanpa baris jasa induk).",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMuted"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            Grid.SetColumn(notesPanel, 0);
            topGrid.Children.Add(notesPanel);
            _qtyBox = null;
        }
        else if (_multiSizeMode)
        {
            // In multi-size mode quantities live in the per-variant cards, so the top row holds
            // only the notes box.
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var notesPanel = new StackPanel();
            notesPanel.Children.Add(MakeLabel("Catatan (opsional)"));
            _notesBox = new TextBox
            {
                Style = (Style)FindResource("NiceInput"),
                FontSize = 13
            };
            notesPanel.Children.Add(_notesBox);
            Grid.SetColumn(notesPanel, 0);
            topGrid.Children.Add(notesPanel);
        }
        else
        {
            // Single-quantity layout: a 140-pixel quantity column, a 12-pixel gap, and the notes
            // box filling the rest. The quantity stepper starts at 1 and does not go below 1.
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var qtyPanel = new StackPanel();
            qtyPanel.Children.Add(MakeLabel("Jumlah"));
            _qtyBox = new TextBox
            {
                Text = "1",
                Style = (Style)FindResource("NiceInput"),
                Width = 56,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            qtyPanel.Children.Add(MakeStepper(_qtyBox, 1, 1));
            Grid.SetColumn(qtyPanel, 0);
            topGrid.Children.Add(qtyPanel);

            var notesPanel = new StackPanel();
            notesPanel.Children.Add(MakeLabel("Catatan (opsional)"));
            _notesBox = new TextBox
            {
                Style = (Style)FindResource("NiceInput"),
                FontSize = 13
            };
            notesPanel.Children.Add(_notesBox);
            Grid.SetColumn(notesPanel, 2);
            topGrid.Children.Add(notesPanel);
        }

        FormPanel.Children.Add(topGrid);

        // Dimension section. Width and length edits, and later quantity edits, all trigger
        // RefreshDimensionPreview, which shows or hides the billing panel and the preview card.
        if (_config.RequiresDimensions)
        {
            FormPanel.Children.Add(MakeSectionTitle("Ukuran cetak"));

            var dimCard = MakeSoftCard();
            var dimStack = new StackPanel();

            var dimGrid = new Grid();
            dimGrid.ColumnDefinitions.Add(new ColumnDefinition());
            dimGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            dimGrid.ColumnDefinitions.Add(new ColumnDefinition());

            var widthPanel = new StackPanel();
            widthPanel.Children.Add(MakeLabel(_config.WidthLabel));
            _widthBox = new TextBox
            {
                Text = "",
                Style = (Style)FindResource("NiceInput")
            };
            _widthBox.TextChanged += (_, _) => RefreshDimensionPreview();
            widthPanel.Children.Add(_widthBox);
            Grid.SetColumn(widthPanel, 0);
            dimGrid.Children.Add(widthPanel);

            var lengthPanel = new StackPanel();
            // Adds a " *" marker unless the label already contains one. A null label gives just "
            // *".
            lengthPanel.Children.Add(MakeLabel(_config.LengthLabel + ((_config.LengthLabel?.Contains('*') ?? false) ? "" : " *")));
            _lengthBox = new TextBox
            {
                Text = "",
                Style = (Style)FindResource("NiceInput")
            };
            _lengthBox.TextChanged += (_, _) => RefreshDimensionPreview();
            lengthPanel.Children.Add(_lengthBox);
            Grid.SetColumn(lengthPanel, 2);
            dimGrid.Children.Add(lengthPanel);

            dimStack.Children.Add(dimGrid);

            // "flexi_meter" and "printing_m2" are priced by area. Every other mode, including
            // none, is treated as DTF, which is priced by length scaled by width.
            var dimMode = _config.DimensionMode ?? "";
            var isMeterPrintMode = string.Equals(dimMode, "flexi_meter", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dimMode, "printing_m2", StringComparison.OrdinalIgnoreCase);

            if (isMeterPrintMode)
            {
                dimStack.Children.Add(new TextBlock
                {
                    Text = "Harga = lebar × panjang (meter) × tarif per m².",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextMuted"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                });
            }
            else
            {
                // A missing or non-positive usable DTF width falls back to 58 cm. The same
                // fallback is repeated in RefreshDimensionPreview and OnConfirmClick.
                var dtfMax = _config.DtfUsableWidthCm is > 0 ? _config.DtfUsableWidthCm.Value : 58.0;
                dimStack.Children.Add(new TextBlock
                {
                    Text = $"DTF: lebar maks {Fmt(dtfMax)} cm. Harga = panjang × tarif/cm × (lebar ÷ {Fmt(dtfMax)}).",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextMuted"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                });
            }

            if (isMeterPrintMode)
            {
                // The billing-mode panel starts hidden. RefreshDimensionPreview shows it once both
                // dimensions are positive and hides it again when either is cleared.
                _shareBillingPanel = new StackPanel
                {
                    Margin = new Thickness(0, 12, 0, 0),
                    Visibility = Visibility.Collapsed
                };
                _shareBillingPanel.Children.Add(new TextBlock
                {
                    Text = "Cara hitung ukuran",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("TextMuted"),
                    Margin = new Thickness(0, 0, 0, 8)
                });

                var shareGrid = new Grid();
                shareGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                shareGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                shareGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // The Pass card starts selected, matching the "pass" default that BuildForm just
                // set. Each card's click goes through SetShareBillingMode.
                _bayarPassCard = MakeBillingModeCard(
                    "Bayar Pas",
                    "Sesuai ukuran cetak, tanpa pembulatan.",
                    selected: true,
                    () => SetShareBillingMode("pass"));
                _bayarFullCard = MakeBillingModeCard(
                    "Bayar Full",
                    "Naikkan 1 sisi ke ukuran bahan (1–3 m).",
                    selected: false,
                    () => SetShareBillingMode("full"));

                Grid.SetColumn(_bayarPassCard, 0);
                Grid.SetColumn(_bayarFullCard, 2);
                shareGrid.Children.Add(_bayarPassCard);
                shareGrid.Children.Add(_bayarFullCard);

                _shareBillingPanel.Children.Add(shareGrid);

                _fullRoundOptionsPanel = new StackPanel
                {
                    Margin = new Thickness(0, 10, 0, 0)
                };
                _shareBillingPanel.Children.Add(_fullRoundOptionsPanel);
                dimStack.Children.Add(_shareBillingPanel);
            }

            _dimensionPreviewCard = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(240, 249, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(186, 230, 253)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 12, 0, 0),
                Visibility = Visibility.Collapsed
            };
            _dimensionPreviewText = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("BrandBrush"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            };
            _dimensionPreviewCard.Child = _dimensionPreviewText;
            dimStack.Children.Add(_dimensionPreviewCard);

            dimCard.Child = dimStack;
            FormPanel.Children.Add(dimCard);

            // The preview total multiplies by quantity, so quantity edits must refresh it as well.
            // In modes without a quantity box the preview uses 1.
            if (_qtyBox != null)
            {
                _qtyBox.TextChanged += (_, _) => RefreshDimensionPreview();
            }
        }

        // Variant strip. Each card registers its box in _variantQtyBoxes, and any change refreshes
        // the summary hint built next.
        if (_multiSizeMode)
        {
            FormPanel.Children.Add(MakeSectionTitle("Ukuran produk *"));
            FormPanel.Children.Add(
                new TextBlock
                {
                    Text = "Geser ke kanan untuk ukuran lain, isi qty per ukuran (boleh beberapa sekaligus).",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextMuted"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                });

            var variantStrip = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var variant in _config.Variants)
            {
                variantStrip.Children.Add(BuildVariantQtyCard(variant));
            }

            FormPanel.Children.Add(MakeHorizontalScroller(variantStrip));

            _variantHintText = new TextBlock
            {
                FontSize = 12,
                Foreground = (Brush)FindResource("TextMuted"),
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            FormPanel.Children.Add(_variantHintText);
            RefreshVariantHint();
        }

        // The "Tambahan" heading appears if there is an included note, any automatic add-on or any
        // add-on group, even though automatic add-ons have no visible card.
        if (!string.IsNullOrWhiteSpace(_config.IncludedNote)
            || _config.AutoAddonIds.Count > 0
            || _config.AddonGroups.Count > 0)
        {
            FormPanel.Children.Add(MakeSectionTitle("Tambahan"));
        }

        if (!string.IsNullOrWhiteSpace(_config.IncludedNote))
        {
            var included = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(236, 253, 245)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(134, 239, 172)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = _config.IncludedNote,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52)),
                    TextWrapping = TextWrapping.Wrap
                }
            };
            FormPanel.Children.Add(included);
        }

        if (_config.AddonGroups.Count > 0)
        {
            FormPanel.Children.Add(new TextBlock
            {
                Text = "Centang Selongsong / LP / Mata Ayam yang dipakai. Selongsong & LP: Rp 5.000 / m (mengikuti meter tagihan).",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMuted"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });

            foreach (var group in _config.AddonGroups)
            {
                FormPanel.Children.Add(BuildAddonGroupCard(group));
            }
        }
    }

    /// <summary>
    /// Wraps a horizontal strip in a bordered, horizontally scrolling shell. Vertical scrolling is
    /// disabled so a card row never grows a vertical bar.
    /// </summary>
    private static Border MakeHorizontalScroller(StackPanel strip)
    {
        var shell = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 12, 10, 12),
            Margin = new Thickness(0, 0, 0, 4),
            ClipToBounds = false
        };

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 0, 4),
            ClipToBounds = false,
            Content = strip
        };

        shell.Child = scroll;
        return shell;
    }

    /// <summary>
    /// A variant can be ordered when it has stock or when zero-stock sales are allowed globally.
    /// Unavailable cards are dimmed, their box is disabled and their stepper maximum is 0.
    /// </summary>
    private Border BuildVariantQtyCard(PosProductVariant variant)
    {
        var available = variant.Stock > 0 || PosCatalogItem.AllowZeroStock;
        var card = new Border
        {
            Width = 156,
            Margin = new Thickness(0, 0, 10, 0),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 10, 10, 10),
            ClipToBounds = false,
            Opacity = available ? 1 : 0.5
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = variant.Label,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("TextPrimary"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Rp " + variant.Price.ToString("N0", IdCulture),
            FontSize = 11,
            Foreground = (Brush)FindResource("TextMuted"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        });
        // Stock text: a positive stock shows its whole-number part, zero or less shows a pre-order
        // note when zero-stock sales are allowed, and "habis" otherwise.
        stack.Children.Add(new TextBlock
        {
            Text = variant.Stock > 0
                ? $"stok {(int)variant.Stock}"
                : available ? "stok 0, PO" : "habis",
            FontSize = 10,
            Foreground = available ? (Brush)FindResource("TextMuted") : (Brush)FindResource("Danger"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 8)
        });

        var box = new TextBox
        {
            Text = "0",
            Style = (Style)FindResource("NiceInput"),
            Width = 44,
            IsEnabled = available,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _variantQtyBoxes[variant.Id] = box;
        box.TextChanged += (_, _) => RefreshVariantHint();

        // The plus button stops at the stock level, or at 9999 when zero-stock sales are allowed.
        // Typed values are not capped here; CollectVariantQuantities checks them against stock on
        // confirm.
        var stepper = MakeStepper(box, 0, 1, available
            ? (PosCatalogItem.AllowZeroStock ? 9999 : variant.Stock)
            : 0);
        stepper.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(stepper);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// One card per add-on group. The heading is left out for the "lainnya" key and for blank or
    /// "Lainnya" labels. Only the group whose key is "bordir" offers the biasa/timbul choice on its
    /// quantity cards.
    /// </summary>
    private Border BuildAddonGroupCard(PosAddonGroup group)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
        if (!string.Equals(group.Key, "lainnya", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(group.Label)
            && !string.Equals(group.Label, "Lainnya", StringComparison.OrdinalIgnoreCase))
        {
            panel.Children.Add(new TextBlock
            {
                Text = group.Label,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Foreground = (Brush)FindResource("TextPrimary"),
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        var allowBordirStyle = IsBordirGroup(group.Key);
        var strip = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        foreach (var item in group.Items)
        {
            strip.Children.Add(BuildAddonQtyCard(item, allowBordirStyle));
        }

        panel.Children.Add(MakeHorizontalScroller(strip));

        return new Border
        {
            Background = Brushes.Transparent,
            Child = panel
        };
    }

    /// <summary>
    /// Builds one option card. The title is the variant text or else the name. A card becomes an
    /// on/off toggle when the item asks for one, is priced per meter or has a finishing name;
    /// otherwise it gets a quantity stepper. The bordir style choice only appears on stepper cards,
    /// which are made wider to fit it.
    /// </summary>
    private Border BuildAddonQtyCard(PosAddonItem item, bool allowBordirStyle = false)
    {
        var title = string.IsNullOrWhiteSpace(item.Variant) ? item.Name : item.Variant;
        var priceLabel = FormatAddonPriceLabel(item.PriceLabel);
        var useToggle = item.UiToggle || item.PricedPerMeter || IsFinishingToggleName(title);
        var showBordirStyle = allowBordirStyle && !useToggle;
        var helpText = NormText(item.Description);
        var cardWidth = showBordirStyle ? 178 : 160;

        var card = new Border
        {
            Width = cardWidth,
            Margin = new Thickness(0, 0, 10, 0),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 10, 10, 10),
            ClipToBounds = false,
            Cursor = useToggle ? Cursors.Hand : Cursors.Arrow
        };

        var cardContent = new Grid();

        var stack = new StackPanel();

        // When a help button exists, the title keeps 14 pixels free on the right so the "?" in the
        // top corner does not cover it.
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("TextPrimary"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MinHeight = 36,
            Margin = helpText != null ? new Thickness(0, 0, 14, 0) : new Thickness(0)
        });

        TextBlock? priceBlock = null;
        if (priceLabel != null)
        {
            priceBlock = new TextBlock
            {
                Text = priceLabel,
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMuted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, showBordirStyle ? 6 : 8)
            };
            stack.Children.Add(priceBlock);
            _addonPriceLabels[item.Id] = priceBlock;
        }
        else
        {
            // A spacer takes the place of the missing price line so cards without a price keep
            // similar spacing.
            stack.Children.Add(new Border { Height = 8 });
        }

        if (showBordirStyle)
        {
            // The style is recorded as "biasa" now because the Biasa radio starts checked before
            // its Checked handler is attached, so ApplyStyle does not run for the default.
            _addonBordirStyle[item.Id] = "biasa";
            stack.Children.Add(BuildBordirStyleToggle(item, priceBlock, card));
        }

        // A toggle card sends quantity 1 when checked. Its check state also drives the card
        // highlight and the preview's finishing estimate.
        if (useToggle)
        {
            var toggle = new CheckBox
            {
                Content = "Aktifkan",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = false,
                Cursor = Cursors.Hand
            };
            _addonToggleBoxes[item.Id] = toggle;
            toggle.Checked += (_, _) =>
            {
                UpdateToggleCardStyle(card, true);
                RefreshDimensionPreview();
            };
            toggle.Unchecked += (_, _) =>
            {
                UpdateToggleCardStyle(card, false);
                RefreshDimensionPreview();
            };
            stack.Children.Add(toggle);

            // Clicking anywhere on a toggle card flips the checkbox. Clicks whose original source
            // is a CheckBox, RadioButton or Button are left to that control. Marking the event
            // handled keeps it from bubbling to outer handlers.
            card.MouseLeftButtonUp += (_, e) =>
            {
                if (e.OriginalSource is CheckBox or RadioButton or Button)
                {
                    return;
                }

                toggle.IsChecked = toggle.IsChecked != true;
                e.Handled = true;
            };
        }
        else
        {
            var box = new TextBox
            {
                Text = "0",
                Style = (Style)FindResource("NiceInput"),
                Width = 44,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _addonQtyBoxes[item.Id] = box;
            box.TextChanged += (_, _) => RefreshDimensionPreview();
            // Add-on steppers start at 0 and have no upper limit; a quantity of 0 or less leaves
            // the option out of the payload.
            var stepper = MakeStepper(box, 0, 1);
            stepper.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(stepper);
        }

        cardContent.Children.Add(stack);

        if (helpText != null)
        {
            var help = BuildAddonHelpButton(title, helpText);
            cardContent.Children.Add(help);
        }

        card.Child = cardContent;
        return card;
    }

    /// <summary>
    /// The "?" button is pulled into the card's top-right corner by the negative margin and is not
    /// focusable. Its click is marked handled so it does not bubble up to the card's own click
    /// handling.
    /// </summary>
    private Button BuildAddonHelpButton(string title, string explanation)
    {
        var button = new Button
        {
            Content = "?",
            Width = 18,
            Height = 18,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(0),
            Margin = new Thickness(0, -6, -6, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand,
            ToolTip = "Penjelasan opsi",
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Focusable = false,
            Template = BuildAddonHelpButtonTemplate()
        };
        button.Click += (_, e) =>
        {
            ShowAddonExplanation(title, explanation);
            e.Handled = true;
        };
        return button;
    }

    /// <summary>
    /// A bare template of a rounded border around a centered ContentPresenter, bound to the
    /// button's own background, border brush and thickness, so the colors set on the button are
    /// drawn exactly. The explanation dialog's close button reuses it.
    /// </summary>
    private static ControlTemplate BuildAddonHelpButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// Opens a modal explanation window owned by this one. The close button is docked at the bottom
    /// and the text fills the rest. The height follows the content, and a blank title becomes
    /// "Penjelasan".
    /// </summary>
    private void ShowAddonExplanation(string title, string explanation)
    {
        var body = new TextBlock
        {
            Text = explanation,
            FontSize = 13,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            Margin = new Thickness(0, 0, 0, 14)
        };

        var close = new Button
        {
            Content = "Tutup",
            Width = 88,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Template = BuildAddonHelpButtonTemplate()
        };

        var shell = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(close, Dock.Bottom);
        shell.Children.Add(close);
        shell.Children.Add(body);

        var dialog = new Window
        {
            Owner = this,
            Title = string.IsNullOrWhiteSpace(title) ? "Penjelasan" : title.Trim(),
            Width = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White,
            FontFamily = FontFamily,
            Content = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                Child = shell
            }
        };

        close.Click += (_, _) => dialog.Close();
        dialog.ShowDialog();
    }

    /// <summary>
    /// Each item gets its own radio GroupName built from its id, so the Biasa and Timbul choices on
    /// different cards do not uncheck each other.
    /// </summary>
    private UIElement BuildBordirStyleToggle(PosAddonItem item, TextBlock? priceBlock, Border card)
    {
        var groupName = $"bordir-style-{item.Id}";
        var biasaRadio = new RadioButton
        {
            Content = "Biasa",
            GroupName = groupName,
            IsChecked = true,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var timbulRadio = new RadioButton
        {
            Content = "Timbul",
            GroupName = groupName,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        // Picking a style updates the stored value for the payload, the price text and the card
        // accent together.
        void ApplyStyle(string style)
        {
            _addonBordirStyle[item.Id] = style;
            UpdateBordirPriceLabel(item, priceBlock, style);
            UpdateBordirCardAccent(card, style == "timbul");
        }

        biasaRadio.Checked += (_, _) => ApplyStyle("biasa");
        timbulRadio.Checked += (_, _) => ApplyStyle("timbul");

        var row = new UniformGrid
        {
            Columns = 2,
            Margin = new Thickness(0, 0, 0, 8)
        };
        row.Children.Add(biasaRadio);
        row.Children.Add(timbulRadio);
        return row;
    }

    /// <summary>
    /// Updates the price line for a bordir style. With a positive price, Timbul shows double: 15000
    /// is displayed as "Rp 30.000, timbul". With no numeric price the label text is shown with "×2"
    /// appended. Both paths return to muted normal text for Biasa.
    /// </summary>
    private static void UpdateBordirPriceLabel(PosAddonItem item, TextBlock? priceBlock, string style)
    {
        if (priceBlock == null)
        {
            return;
        }

        var muted = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        var timbulBrush = new SolidColorBrush(Color.FromRgb(180, 83, 9));
        var priceValue = item.Price;
        if (priceValue <= 0)
        {
            // If FormatAddonPriceLabel finds nothing to show, the raw label is used, and "—" when
            // that is null too.
            var baseLabel = FormatAddonPriceLabel(item.PriceLabel) ?? item.PriceLabel ?? "—";
            priceBlock.Text = style == "timbul" ? $"{baseLabel} ×2" : baseLabel;
            priceBlock.Foreground = style == "timbul" ? timbulBrush : muted;
            priceBlock.FontWeight = style == "timbul" ? FontWeights.SemiBold : FontWeights.Normal;
            return;
        }

        var displayPrice = style == "timbul" ? priceValue * 2m : priceValue;
        priceBlock.Text = "Rp " + displayPrice.ToString("N0", IdCulture) + (style == "timbul" ? ", timbul" : "");
        priceBlock.Foreground = style == "timbul" ? timbulBrush : muted;
        priceBlock.FontWeight = style == "timbul" ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Timbul gets a thicker, highlighted border and tinted background. Biasa restores the same
    /// plain look the card was built with.
    /// </summary>
    private static void UpdateBordirCardAccent(Border card, bool timbul)
    {
        if (timbul)
        {
            card.BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            card.BorderThickness = new Thickness(1.5);
            card.Background = new SolidColorBrush(Color.FromRgb(255, 251, 235));
            return;
        }

        card.BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235));
        card.BorderThickness = new Thickness(1);
        card.Background = Brushes.White;
    }

    private static bool IsBordirGroup(string groupKey)
        => string.Equals(groupKey, "bordir", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finishing names are matched after trimming and lowercasing: "lp", "mata ayam" and "mata
    /// itik" must match exactly, "lp " must start the name, and "selongsong" and "las tepi" may
    /// appear anywhere. A match makes the card a toggle and makes EstimateActiveFinishingCharge
    /// price it per meter.
    /// </summary>
    private static bool IsFinishingToggleName(string label)
    {
        var n = label.Trim().ToLowerInvariant();
        return n.Contains("selongsong")
            || n == "lp"
            || n == "mata ayam"
            || n == "mata itik"
            || n.StartsWith("lp ")
            || n.Contains("las tepi");
    }

    /// <summary>
    /// On and off looks for a toggle card; off restores the appearance the card was built with.
    /// </summary>
    private static void UpdateToggleCardStyle(Border card, bool on)
    {
        if (on)
        {
            card.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
            card.BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            card.BorderThickness = new Thickness(2);
        }
        else
        {
            card.Background = Brushes.White;
            card.BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235));
            card.BorderThickness = new Thickness(1);
        }
    }

    /// <summary>
    /// Blank labels give null. Labels that are zero once dots, commas and spaces are removed ("Rp
    /// 0", "0") become "Gratis". Any other label is returned unchanged.
    /// </summary>
    private static string? FormatAddonPriceLabel(string? priceLabel)
    {
        if (string.IsNullOrWhiteSpace(priceLabel))
        {
            return null;
        }

        var normalized = priceLabel.Replace(".", "").Replace(",", "").Replace(" ", "");
        if (normalized is "Rp0" or "Rp00" or "0")
        {
            return "Gratis";
        }

        return priceLabel;
    }

    private void RefreshVariantHint()
    {
        if (_variantHintText == null)
        {
            return;
        }

        // Summarizes the current picks without stock checks, so the hint also lists quantities
        // that confirm will reject. For S 2 and M 3 it reads "Akan ditambah: S × 2, M × 3 (total 5
        // pcs)"; quantities are shown as whole numbers.
        var picks = CollectVariantQuantities(validateStock: false);
        if (picks.Count == 0)
        {
            _variantHintText.Text = "Belum ada ukuran yang diisi.";
            return;
        }

        var labels = picks.Select(p => $"{p.Variant.Label} × {(int)p.Quantity}");
        var total = picks.Sum(p => p.Quantity);
        _variantHintText.Text = $"Akan ditambah: {string.Join(", ", labels)} (total {(int)total} pcs)";
    }

    /// <summary>
    /// Reads the variant boxes in the config's variant order and skips empty, unparsable or
    /// non-positive entries, because ParseDecimal returns 0 for them. With validateStock set and
    /// zero-stock sales off, the first sold-out or over-stock variant throws
    /// InvalidOperationException, whose message OnConfirmClick shows.
    /// </summary>
    private List<(PosProductVariant Variant, decimal Quantity)> CollectVariantQuantities(bool validateStock)
    {
        var result = new List<(PosProductVariant Variant, decimal Quantity)>();
        foreach (var variant in _config.Variants)
        {
            if (!_variantQtyBoxes.TryGetValue(variant.Id, out var box))
            {
                continue;
            }

            var qty = ParseDecimal(box.Text);
            if (qty <= 0)
            {
                continue;
            }

            if (validateStock && !PosCatalogItem.AllowZeroStock)
            {
                if (variant.Stock <= 0)
                {
                    throw new InvalidOperationException($"Ukuran {variant.Label} stok habis.");
                }

                if (qty > variant.Stock)
                {
                    throw new InvalidOperationException(
                        $"Stok ukuran {variant.Label} tidak mencukupi (tersisa {(int)variant.Stock}).");
                }
            }

            result.Add((variant, qty));
        }

        return result;
    }

    /// <summary>
    /// Builds the add-on list in three passes: quantity boxes with positive values, then checked
    /// toggles as quantity 1, then automatic add-ons. An id already chosen by hand is not added
    /// again automatically.
    /// </summary>
    private List<object> CollectAddonPayloads()
    {
        var list = new List<object>();
        var manual = new HashSet<int>();

        foreach (var (id, box) in _addonQtyBoxes)
        {
            var qty = ParseDecimal(box.Text);
            if (qty <= 0)
            {
                continue;
            }

            list.Add(AddonPayload(id, qty));
            manual.Add(id);
        }

        foreach (var (id, chk) in _addonToggleBoxes)
        {
            if (chk.IsChecked != true)
            {
                continue;
            }

            list.Add(AddonPayload(id, 1m));
            manual.Add(id);
        }

        if (_config.AutoAddonIds.Count > 0)
        {
            var productQty = ResolveProductQtyForAutoAddons();
            // Automatic add-ons are de-duplicated, ids of 0 or less are skipped, and each one
            // takes the product quantity so it scales with the order.
            foreach (var addonId in _config.AutoAddonIds.Distinct())
            {
                if (manual.Contains(addonId) || addonId <= 0)
                {
                    continue;
                }

                list.Add(new { addon_id = addonId, quantity = productQty });
            }
        }

        return list;
    }

    /// <summary>
    /// Adds bordir_style only when the stored style is "timbul"; Biasa and non-bordir items send
    /// just id and quantity.
    /// </summary>
    private object AddonPayload(int id, decimal qty)
    {
        if (_addonBordirStyle.TryGetValue(id, out var style)
            && string.Equals(style, "timbul", StringComparison.OrdinalIgnoreCase))
        {
            return new { addon_id = id, quantity = qty, bordir_style = "timbul" };
        }

        return new { addon_id = id, quantity = qty };
    }

    /// <summary>
    /// Quantity used for automatic add-ons. In multi-size mode it is the sum over variants (S 2 + M
    /// 3 gives 5). Otherwise it is the quantity box, or 1 when there is no box. A zero or
    /// unparsable result falls back to 1.
    /// </summary>
    private decimal ResolveProductQtyForAutoAddons()
    {
        if (_multiSizeMode)
        {
            var total = CollectVariantQuantities(false).Sum(x => x.Quantity);
            return total > 0 ? total : 1;
        }

        var qty = ParseDecimal(_qtyBox?.Text ?? "1");
        return qty > 0 ? qty : 1;
    }

    private StackPanel MakeStepper(
        TextBox valueBox,
        decimal min,
        decimal step,
        decimal? max = null)
    {
        // Overrides the width and style set by the caller so every stepper box looks the same,
        // whatever width the box was created with.
        valueBox.HorizontalContentAlignment = HorizontalAlignment.Center;
        valueBox.VerticalContentAlignment = VerticalAlignment.Center;
        valueBox.Width = 48;
        valueBox.Height = 34;
        valueBox.Padding = new Thickness(4, 0, 4, 0);
        valueBox.Margin = new Thickness(4, 0, 4, 0);
        valueBox.FontSize = 14;
        valueBox.FontWeight = FontWeights.SemiBold;

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false
        };

        var minus = new Button
        {
            Content = "−",
            Style = (Style)FindResource("StepBtn")
        };
        var plus = new Button
        {
            Content = "+",
            Style = (Style)FindResource("StepBtn")
        };

        // Both buttons do nothing while the box is disabled. Minus clamps at min. Plus clamps at
        // max first, then at min: with max 3 and value 3, plus yields min(3, 4) = 3. Writing the
        // text fires the box's TextChanged handlers.
        minus.Click += (_, _) =>
        {
            if (!valueBox.IsEnabled)
            {
                return;
            }

            var value = ParseDecimal(valueBox.Text) - step;
            valueBox.Text = Math.Max(min, value).ToString("0.###", CultureInfo.InvariantCulture);
        };

        plus.Click += (_, _) =>
        {
            if (!valueBox.IsEnabled)
            {
                return;
            }

            var value = ParseDecimal(valueBox.Text) + step;
            if (max != null)
            {
                value = Math.Min(max.Value, value);
            }

            valueBox.Text = Math.Max(min, value).ToString("0.###", CultureInfo.InvariantCulture);
        };

        panel.Children.Add(minus);
        panel.Children.Add(valueBox);
        panel.Children.Add(plus);
        return panel;
    }

    /// <summary>
    /// Detail is offered when the catalog or config gives a description, material, supplier or size
    /// chart. Without any of those, a product whose name looks like apparel still gets the button.
    /// </summary>
    private bool HasProductDetailInfo()
    {
        var name = _catalogItem?.Name ?? _config.Name;
        if (NormText(ResolveDetailDescription()) == null
            && NormText(_catalogItem?.Material) == null
            && NormText(ResolveDetailSupplier()) == null
            && ResolveDetailSizeChart() == null)
        {
            return LooksLikeApparelName(name);
        }

        return true;
    }

    /// <summary>
    /// Builds fresh content on every open and fades the overlay in over 180 ms. If
    /// BuildProductInfoContent returns null the overlay stays hidden.
    /// </summary>
    private void OnDetailProdukClick(object sender, RoutedEventArgs e)
    {
        var content = BuildProductInfoContent();
        if (content == null)
        {
            return;
        }

        ProductDetailHost.Children.Clear();
        ProductDetailHost.Children.Add(content);

        ProductDetailOverlay.Visibility = Visibility.Visible;
        ProductDetailOverlay.Opacity = 0;
        ProductDetailOverlay.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
    }

    private void OnCloseProductDetailClick(object sender, RoutedEventArgs e)
    {
        CloseProductDetail();
    }

    /// <summary>
    /// Only clicks on the dimmed backdrop itself close the overlay; clicks that start inside the
    /// card have a different original source.
    /// </summary>
    private void OnProductDetailOverlayBackgroundClick(object sender, MouseButtonEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, ProductDetailOverlay))
        {
            CloseProductDetail();
        }
    }

    /// <summary>
    /// Marks clicks inside the detail card as handled so they do not reach the overlay's own
    /// handler.
    /// </summary>
    private void OnProductDetailCardClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Closes at once, with no fade, and drops the content so the next open rebuilds it.
    /// </summary>
    private void CloseProductDetail()
    {
        ProductDetailOverlay.Visibility = Visibility.Collapsed;
        ProductDetailHost.Children.Clear();
    }

    /// <summary>
    /// The catalog item's text is preferred over the config's; blank values count as missing in
    /// both.
    /// </summary>
    private string? ResolveDetailDescription()
        => NormText(_catalogItem?.Description) ?? NormText(_config.Description);

    private string? ResolveDetailSupplier()
        => NormText(_catalogItem?.Supplier) ?? NormText(_config.Supplier);

    /// <summary>
    /// The chart DTO comes from the catalog item, or else from the config. It is then passed with
    /// the supplier and product name to ProductSizeCharts.Resolve, whose result is what the overlay
    /// shows.
    /// </summary>
    private ProductSizeCharts.Chart? ResolveDetailSizeChart()
    {
        var fromDto = ProductSizeCharts.FromDto(_catalogItem?.SizeChart) ?? ProductSizeCharts.FromDto(_config.SizeChart);
        return ProductSizeCharts.Resolve(ResolveDetailSupplier(), _catalogItem?.Name ?? _config.Name, fromDto);
    }

    /// <summary>
    /// Assembles the overlay in this order: supplier and material chips, description, then the size
    /// chart or a "not available" note for apparel. With no supplier but a chart, the chart's
    /// display name is used as supplier.
    /// </summary>
    private UIElement? BuildProductInfoContent()
    {
        var name = _catalogItem?.Name ?? _config.Name;
        var desc = ResolveDetailDescription();
        var material = NormText(_catalogItem?.Material);
        var supplier = ResolveDetailSupplier();
        var chart = ResolveDetailSizeChart();

        if (supplier == null && chart != null)
        {
            supplier = chart.DisplayName;
        }

        // The same test as HasProductDetailInfo, except that the supplier may have been filled
        // from the chart; null tells the caller there is nothing to show.
        if (desc == null && material == null && supplier == null && chart == null && !LooksLikeApparelName(name))
        {
            return null;
        }

        var panel = new StackPanel();

        if (supplier != null || material != null)
        {
            var chips = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 12)
            };

            if (supplier != null)
            {
                chips.Children.Add(MakeNeutralMetaChip("Supplier: " + supplier));
            }

            if (material != null)
            {
                chips.Children.Add(MakeNeutralMetaChip("Bahan: " + material));
            }

            panel.Children.Add(chips);
        }

        if (desc != null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Deskripsi",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(0, 0, 0, 6)
            });
            panel.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 13,
                LineHeight = 20,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });
        }

        if (chart != null)
        {
            panel.Children.Add(BuildSizeChartBlock(chart));
        }
        else if (LooksLikeApparelName(name))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Size chart belum tersedia untuk produk ini.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        return panel;
    }

    private static Border MakeNeutralMetaChip(string text)
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 8, 6),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81))
            }
        };
    }

    /// <summary>
    /// Plain substring test on the lowercased name; "Kaos Polos" matches through "kaos". Null or
    /// blank names never match.
    /// </summary>
    private static bool LooksLikeApparelName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var lower = name.ToLowerInvariant();
        return lower.Contains("kaos", StringComparison.Ordinal)
            || lower.Contains("polo", StringComparison.Ordinal)
            || lower.Contains("kemeja", StringComparison.Ordinal)
            || lower.Contains("crewneck", StringComparison.Ordinal)
            || lower.Contains("hoodie", StringComparison.Ordinal);
    }

    /// <summary>
    /// Trims text and turns null, empty or whitespace-only values into null, so callers can test
    /// for missing content with a single null check.
    /// </summary>
    private static string? NormText(string? value)
    {
        var v = (value ?? string.Empty).Trim();
        return v.Length == 0 ? null : v;
    }

    /// <summary>
    /// Renders the chart as a three-column grid with a header row plus one row per entry. Every
    /// second data row is shaded.
    /// </summary>
    private static UIElement BuildSizeChartBlock(ProductSizeCharts.Chart chart)
    {
        var block = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };

        block.Children.Add(new TextBlock
        {
            Text = "Size chart: " + chart.DisplayName,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            Margin = new Thickness(0, 0, 0, 4)
        });
        block.Children.Add(new TextBlock
        {
            Text = "Ukuran dalam centimeter (cm)",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
            Margin = new Thickness(0, 0, 0, 10)
        });

        var shell = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true
        };

        var grid = new Grid();

        // Right borders go on columns 0 and 1 only, and bottom borders on the header and every
        // data row but the last, since the outer shell draws the frame. With three data rows, rows
        // 1 and 2 get a bottom line and row 3 does not.
        void AddCell(int row, int col, string text, bool header, bool alt)
        {
            var cell = new Border
            {
                Background = header
                    ? new SolidColorBrush(Color.FromRgb(243, 244, 246))
                    : alt
                        ? new SolidColorBrush(Color.FromRgb(250, 250, 250))
                        : Brushes.White,
                Padding = new Thickness(10, 8, 10, 8),
                BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                BorderThickness = new Thickness(0, 0, col < 2 ? 1 : 0, header || row < chart.Rows.Count ? 1 : 0)
            };

            cell.Child = new TextBlock
            {
                Text = text,
                FontSize = header ? 11 : 12.5,
                FontWeight = header || col == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(
                    header
                        ? Color.FromRgb(75, 85, 99)
                        : Color.FromRgb(17, 24, 39)),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < chart.Rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        AddCell(0, 0, "SIZE", true, false);
        AddCell(0, 1, "LINGKAR DADA", true, false);
        AddCell(0, 2, "PANJANG", true, false);

        for (var i = 0; i < chart.Rows.Count; i++)
        {
            var row = chart.Rows[i];
            var alt = i % 2 == 1;
            AddCell(i + 1, 0, row.Size, false, alt);
            AddCell(i + 1, 1, row.ChestCm.ToString(CultureInfo.InvariantCulture), false, alt);
            AddCell(i + 1, 2, row.LengthCm.ToString(CultureInfo.InvariantCulture), false, alt);
        }

        shell.Child = grid;
        block.Children.Add(shell);
        return block;
    }

    /// <summary>
    /// Tinted rounded panel that holds the dimension inputs, the billing choice and the preview.
    /// </summary>
    private static Border MakeSoftCard() => new()
    {
        Background = new SolidColorBrush(Color.FromRgb(239, 249, 255)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(223, 243, 255)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12),
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// A radio-like card with a dot and a title over a wrapped subtitle. A left-button release
    /// anywhere on the card runs the callback. The ChoiceCardChrome in Tag lets
    /// ApplyChoiceCardSelected recolor the dot and title later.
    /// </summary>
    private Border MakeBillingModeCard(string title, string subtitle, bool selected, Action onClick)
    {
        var dot = new Ellipse
        {
            Width = 14,
            Height = 14,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = ChoiceTitleBrush
        };

        var subText = new TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            Foreground = ChoiceSubBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
            LineHeight = 15
        };

        var textStack = new StackPanel();
        textStack.Children.Add(titleText);
        textStack.Children.Add(subText);

        var content = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(dot, Dock.Left);
        content.Children.Add(dot);
        textStack.Margin = new Thickness(10, 0, 0, 0);
        content.Children.Add(textStack);

        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(10, 10, 10, 10),
            Cursor = Cursors.Hand,
            Tag = new ChoiceCardChrome(dot, titleText)
        };

        card.MouseLeftButtonUp += (_, _) => onClick();
        ApplyChoiceCardSelected(card, selected);
        return card;
    }

    /// <summary>
    /// One rounding choice: dot, size text and price in a three-column row. The middle column
    /// stretches, which pushes the price to the right edge.
    /// </summary>
    private Border MakeRoundOptionCard(string title, string priceText, bool selected, Action onClick)
    {
        var dot = new Ellipse
        {
            Width = 14,
            Height = 14,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ChoiceTitleBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        var priceBlock = new TextBlock
        {
            Text = priceText,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("BrandBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(dot, 0);
        Grid.SetColumn(titleText, 1);
        Grid.SetColumn(priceBlock, 2);
        titleText.Margin = new Thickness(10, 0, 8, 0);

        row.Children.Add(dot);
        row.Children.Add(titleText);
        row.Children.Add(priceBlock);

        var card = new Border
        {
            Child = row,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(10, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand,
            Tag = new ChoiceCardChrome(dot, titleText)
        };

        card.MouseLeftButtonUp += (_, _) => onClick();
        ApplyChoiceCardSelected(card, selected);
        return card;
    }

    /// <summary>
    /// Sets background and border for the state and, when the Tag carries ChoiceCardChrome, the dot
    /// and title as well. Selected dots are filled; idle dots are hollow rings.
    /// </summary>
    private static void ApplyChoiceCardSelected(Border card, bool selected)
    {
        card.Background = selected ? ChoiceSelectedBg : ChoiceIdleBg;
        card.BorderBrush = selected ? ChoiceSelectedBorder : ChoiceIdleBorder;

        if (card.Tag is not ChoiceCardChrome chrome)
        {
            return;
        }

        chrome.Dot.Stroke = selected ? ChoiceDotSelected : ChoiceDotIdle;
        chrome.Dot.Fill = selected ? ChoiceDotSelected : Brushes.Transparent;
        chrome.Title.Foreground = selected ? ChoiceSelectedBorder : ChoiceTitleBrush;
    }

    /// <summary>
    /// Any value other than "pass", ignoring case, selects "full"; "FULL" and "x" both give "full".
    /// Both cards are updated and the preview refreshes, which also rebuilds or hides the rounding
    /// options.
    /// </summary>
    private void SetShareBillingMode(string mode)
    {
        _shareBillingMode = string.Equals(mode, "pass", StringComparison.OrdinalIgnoreCase) ? "pass" : "full";
        if (_bayarFullCard != null)
        {
            ApplyChoiceCardSelected(_bayarFullCard, _shareBillingMode == "full");
        }

        if (_bayarPassCard != null)
        {
            ApplyChoiceCardSelected(_bayarPassCard, _shareBillingMode == "pass");
        }

        RefreshDimensionPreview();
    }

    /// <summary>
    /// Returns the billed size in meters. "pass", or any non-positive side, returns the printed
    /// size. Under "full" the chosen side is used; "w"/"lebar" and "l"/"panjang" count as aliases.
    /// </summary>
    private static (double BillWidthM, double BillLengthM) ShareBillingMeters(
        double widthCm,
        double lengthCm,
        string shareBilling,
        string? roundSide = null)
    {
        var wm = Math.Max(0, widthCm) / 100.0;
        var lm = Math.Max(0, lengthCm) / 100.0;
        if (!string.Equals(shareBilling, "full", StringComparison.OrdinalIgnoreCase)
            || wm <= 0
            || lm <= 0)
        {
            return (wm, lm);
        }

        var options = FullRoundOptions(widthCm, lengthCm);
        // With no option, for example both sides already at 3 m or more, the printed size is
        // billed even under "full".
        if (options.Count == 0)
        {
            return (wm, lm);
        }

        var side = (roundSide ?? "").Trim().ToLowerInvariant();
        side = side switch
        {
            "w" or "lebar" => "width",
            "l" or "panjang" => "length",
            _ => side
        };

        // Fallback order, as in RebuildFullRoundOptions: smallest increase first, then the shorter
        // original side. For 150×250 cm both increases are 0.5 m (1.5→2.0 and 2.5→3.0), so width
        // wins and 2.0×2.5 m is billed.
        var pick = options.FirstOrDefault(o => o.Side == side)
            ?? options.OrderBy(o => o.Dist).ThenBy(o => o.Side == "width" ? wm : lm).First();

        return (pick.BillWidthM, pick.BillLengthM);
    }

    private string CurrentShareBilling()
        => _shareBillingMode == "pass" ? "pass" : "full";

    /// <summary>
    /// Up to two options, one for each side that still has a larger material step. For 320×100 cm
    /// the width has no step above 3.2 m, so only the length option, 3.2×1.5 m, is offered.
    /// </summary>
    private static List<FullRoundOption> FullRoundOptions(double widthCm, double lengthCm)
    {
        var w = Math.Max(0, widthCm) / 100.0;
        var l = Math.Max(0, lengthCm) / 100.0;
        var options = new List<FullRoundOption>();
        if (w <= 0 || l <= 0)
        {
            return options;
        }

        var bw = NextBahanStepUp(w);
        if (bw.HasValue)
        {
            options.Add(new FullRoundOption("width", bw.Value, l, bw.Value - w));
        }

        var bl = NextBahanStepUp(l);
        if (bl.HasValue)
        {
            options.Add(new FullRoundOption("length", w, bl.Value, bl.Value - l));
        }

        return options;
    }

    /// <summary>
    /// Redraws the list of rounding choices. It hides the list under "pass", or when no side can be
    /// raised, clearing the chosen side in that second case. Each card's price is billed width ×
    /// billed length × rate, rounded to 2 places, and leaves out quantity and finishing.
    /// </summary>
    private void RebuildFullRoundOptions(double widthCm, double lengthCm, double rate)
    {
        if (_fullRoundOptionsPanel == null || _rebuildingFullRoundOptions)
        {
            return;
        }

        _rebuildingFullRoundOptions = true;
        try
        {
            _fullRoundOptionsPanel.Children.Clear();
            if (CurrentShareBilling() != "full")
            {
                _fullRoundOptionsPanel.Visibility = Visibility.Collapsed;
                return;
            }

            var options = FullRoundOptions(widthCm, lengthCm);
            if (options.Count == 0)
            {
                _fullRoundOptionsPanel.Visibility = Visibility.Collapsed;
                _shareRoundSide = null;
                return;
            }

            _fullRoundOptionsPanel.Visibility = Visibility.Visible;
            _fullRoundOptionsPanel.Children.Add(new TextBlock
            {
                Text = "Ukuran yang ditagih",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextMuted"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            // The preferred option uses the same ordering as the fallback in ShareBillingMeters.
            // It replaces a missing or stale choice so the highlighted card matches what is
            // billed.
            var preferred = options
                .OrderBy(o => o.Dist)
                .ThenBy(o => o.Side == "width" ? widthCm : lengthCm)
                .First();
            if (string.IsNullOrWhiteSpace(_shareRoundSide)
                || options.All(o => o.Side != _shareRoundSide))
            {
                _shareRoundSide = preferred.Side;
            }

            foreach (var option in options.OrderBy(o => o.Dist).ThenBy(o => o.Side == "width" ? widthCm : lengthCm))
            {
                var priceLine = Math.Round(option.BillWidthM * option.BillLengthM * rate, 2);
                var w100 = option.BillWidthM * 100.0;
                var l100 = option.BillLengthM * 100.0;
                var selected = option.Side == _shareRoundSide;
                var side = option.Side;
                var card = MakeRoundOptionCard(
                    $"{Fmt(w100)} × {Fmt(l100)} cm",
                    $"Rp {priceLine:N0}",
                    selected,
                    () =>
                    {
                        // A click during a rebuild is ignored. Otherwise the side is stored and
                        // the preview refreshes, which rebuilds this panel with the new card
                        // highlighted.
                        if (_rebuildingFullRoundOptions)
                        {
                            return;
                        }

                        _shareRoundSide = side;
                        RefreshDimensionPreview();
                    });
                _fullRoundOptionsPanel.Children.Add(card);
            }
        }
        finally
        {
            _rebuildingFullRoundOptions = false;
        }
    }

    /// <summary>
    /// Toggles the whole preview card when it exists, and falls back to the bare text block
    /// otherwise.
    /// </summary>
    private void SetDimensionPreviewVisible(bool visible)
    {
        var vis = visible ? Visibility.Visible : Visibility.Collapsed;
        if (_dimensionPreviewCard != null)
        {
            _dimensionPreviewCard.Visibility = vis;
            return;
        }

        if (_dimensionPreviewText != null)
        {
            _dimensionPreviewText.Visibility = vis;
        }
    }

    private TextBlock MakeLabel(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("FieldLabel")
    };

    /// <summary>
    /// Section titles are upper-cased before the SectionTitle style is applied.
    /// </summary>
    private TextBlock MakeSectionTitle(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        Style = (Style)FindResource("SectionTitle")
    };

    /// <summary>
    /// Validates the form, builds one payload per cart line and sends each one in turn. The button
    /// is disabled for the duration and re-enabled in finally, even when validation returns early
    /// or a call throws.
    /// </summary>
    private async void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        ConfirmButton.IsEnabled = false;

        try
        {
            var addons = CollectAddonPayloads();
            var satuanOnly = _config.AddonsOnly;

            // Add-ons-only products need at least one add-on. Automatic add-ons count, so a
            // product with any positive automatic add-on id passes this check.
            if (satuanOnly && addons.Count == 0)
            {
                ShowError("Isi jumlah minimal satu opsi (mis. Kecil 2, Sedang 2).");
                return;
            }

            decimal? widthCm = null;
            decimal? lengthCm = null;
            if (_config.RequiresDimensions)
            {
                var w = ParseDecimal(_widthBox?.Text ?? "0");
                var l = ParseDecimal(_lengthBox?.Text ?? "0");
                var dimMode = _config.DimensionMode ?? "";
                var isMeterPrintMode = string.Equals(dimMode, "flexi_meter", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(dimMode, "printing_m2", StringComparison.OrdinalIgnoreCase);

                // Area-priced modes only need both sides positive. DTF also rejects a width above
                // the usable width, mirroring the warning the preview shows.
                if (isMeterPrintMode)
                {
                    if (w <= 0 || l <= 0)
                    {
                        ShowError("Isi lebar dan panjang (cm).");
                        return;
                    }
                }
                else
                {
                    var dtfMax = _config.DtfUsableWidthCm is > 0 ? (decimal)_config.DtfUsableWidthCm.Value : 58m;
                    if (w <= 0 || l <= 0)
                    {
                        ShowError("Isi lebar dan panjang (cm) untuk DTF.");
                        return;
                    }

                    if (w > dtfMax)
                    {
                        ShowError($"Lebar DTF maksimal {Fmt((double)dtfMax)} cm (roll 60 cm − 1 cm kiri/kanan).");
                        return;
                    }
                }

                widthCm = w;
                lengthCm = l;
            }

            // Blank notes are sent as null; otherwise they are trimmed.
            var notes = string.IsNullOrWhiteSpace(_notesBox?.Text) ? null : _notesBox!.Text.Trim();
            var built = new List<PosBuiltCartLine>();

            // One cart line per open size line with a positive quantity. Add-ons ride only on the
            // first such line. Each line uses its own unit price when positive, and the open price
            // otherwise. The size is appended to the name and sent as garment_size.
            if (_openSizeLines.Count > 0)
            {
                // The size is removed from the notes because each line already carries it in its
                // name and garment_size.
                var extraNotes = NotesWithoutUkuran(notes);
                var addonsAttached = false;
                for (var i = 0; i < _openSizeLines.Count; i++)
                {
                    var sizeLine = _openSizeLines[i];
                    if (sizeLine.Quantity <= 0)
                    {
                        continue;
                    }

                    var payload = BuildPayload(
                        sizeLine.Quantity,
                        null,
                        extraNotes,
                        !addonsAttached ? addons : new List<object>(),
                        satuanOnly,
                        widthCm,
                        lengthCm,
                        sizeLine.UnitPrice > 0 ? sizeLine.UnitPrice : _openUnitPrice,
                        customNameOverride: SizeDisplayName(_openCustomName, sizeLine.Size),
                        garmentSize: sizeLine.Size);
                    addonsAttached = true;
                    // Calls run one after another. If any call throws, the lines collected so far
                    // are discarded, the catch shows the message and the window stays open.
                    built.AddRange(await App.Api.BuildPosCartLinesAsync(payload));
                }
            }
            else if (_multiSizeMode)
            {
                // Stock is checked here, before any call. The first variant line carries the
                // add-ons and the rest get empty lists.
                List<(PosProductVariant Variant, decimal Quantity)> picks;
                try
                {
                    picks = CollectVariantQuantities(validateStock: true);
                }
                catch (InvalidOperationException ex)
                {
                    ShowError(ex.Message);
                    return;
                }

                if (picks.Count == 0)
                {
                    ShowError("Isi jumlah minimal satu ukuran (mis. S 2, M 2).");
                    return;
                }

                for (var i = 0; i < picks.Count; i++)
                {
                    var (variant, qty) = picks[i];
                    var payload = BuildPayload(
                        qty,
                        variant.Id,
                        notes,
                        i == 0 ? addons : new List<object>(),
                        satuanOnly,
                        widthCm,
                        lengthCm);
                    built.AddRange(await App.Api.BuildPosCartLinesAsync(payload));
                }
            }
            else
            {
                // Add-ons-only sends quantity 1. Otherwise the quantity box must parse to a
                // positive number.
                var qty = _config.AddonsOnly ? 1m : ParseDecimal(_qtyBox?.Text ?? "1");
                if (qty <= 0)
                {
                    ShowError("Jumlah produk harus lebih dari 0.");
                    return;
                }

                var payload = BuildPayload(qty, null, notes, addons, satuanOnly, widthCm, lengthCm);
                built.AddRange(await App.Api.BuildPosCartLinesAsync(payload));
            }

            if (built.Count == 0)
            {
                ShowError("Tidak ada baris untuk ditambahkan.");
                return;
            }

            // BuiltLines is set before DialogResult, which ends the modal loop, so the caller can
            // read the lines once ShowDialog returns true.
            BuiltLines = built;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure, including API errors, is shown in the error panel instead of closing
            // the window.
            ShowError(ex.Message);
        }
        finally
        {
            ConfirmButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Every payload carries product_id, quantity, variant_id (possibly null), notes, addons and
    /// addons_only. Custom name, unit price, garment size and dimensions are added only when
    /// present.
    /// </summary>
    private Dictionary<string, object?> BuildPayload(
        decimal quantity,
        int? variantId,
        string? notes,
        List<object> addons,
        bool addonsOnly,
        decimal? widthCm,
        decimal? lengthCm,
        decimal? unitPriceOverride = null,
        string? customNameOverride = null,
        string? garmentSize = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["product_id"] = _config.ProductId,
            ["quantity"] = quantity,
            ["variant_id"] = variantId,
            ["notes"] = notes,
            ["addons"] = addons,
            ["addons_only"] = addonsOnly
        };

        // A per-line name override wins over the open custom name; if both are blank no
        // custom_name key is sent.
        var custom = string.IsNullOrWhiteSpace(customNameOverride) ? _openCustomName : customNameOverride;
        if (!string.IsNullOrWhiteSpace(custom))
        {
            payload["custom_name"] = custom;
        }

        var unitPrice = unitPriceOverride ?? _openUnitPrice;
        if (unitPrice.HasValue)
        {
            payload["unit_price"] = unitPrice.Value;
        }

        if (!string.IsNullOrWhiteSpace(garmentSize))
        {
            payload["garment_size"] = garmentSize.Trim();
        }

        if (widthCm.HasValue)
        {
            payload["width_cm"] = widthCm;
        }

        if (lengthCm.HasValue)
        {
            payload["length_cm"] = lengthCm;
        }

        // Billing mode is sent only for area-priced modes with both dimensions positive. The round
        // side goes with it only under "full" and only when one is set.
        if (widthCm is > 0 && lengthCm is > 0
            && (string.Equals(_config.DimensionMode, "printing_m2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_config.DimensionMode, "flexi_meter", StringComparison.OrdinalIgnoreCase)))
        {
            payload["share_billing"] = CurrentShareBilling();
            if (CurrentShareBilling() == "full" && !string.IsNullOrWhiteSpace(_shareRoundSide))
            {
                payload["share_round_side"] = _shareRoundSide;
            }
        }

        return payload;
    }

    /// <summary>
    /// Returns the smallest step strictly above the given length, within the cap. A side already on
    /// a step moves to the next one: 1.2 m and 1.5 m both become 2.0 m, while 3.0 m or more gives
    /// null.
    /// </summary>
    private static double? NextBahanStepUp(double meters)
    {
        var cap = OutdoorMaxSideCm / 100.0;
        foreach (var step in OutdoorBahanStepsM)
        {
            if (step > meters + 0.000_001 && step <= cap + 1e-9)
            {
                return step;
            }
        }

        return null;
    }

    /// <summary>
    /// Appends the size in parentheses unless the name already shows it. "Kaos" with "L" gives
    /// "Kaos (L)". "Kaos (L)" and "Kaos l" stay unchanged, since the check ignores case. An empty
    /// size returns the name, and an empty name returns the size.
    /// </summary>
    private static string SizeDisplayName(string? baseName, string size)
    {
        var core = (baseName ?? string.Empty).Trim();
        var tag = size.Trim();
        if (tag.Length == 0)
        {
            return core;
        }

        if (core.Length == 0)
        {
            return tag;
        }

        if (core.Contains("(" + tag + ")", StringComparison.OrdinalIgnoreCase)
            || core.EndsWith(" " + tag, StringComparison.OrdinalIgnoreCase))
        {
            return core;
        }

        return $"{core} ({tag})";
    }

    /// <summary>
    /// Removes "Ukuran: …" segments from notes that use "·" as separator. The first pattern removes
    /// segments that follow a separator, and the second removes one at the start together with its
    /// trailing separator. "Ukuran: L · Warna hitam" becomes "Warna hitam"; a note that was only a
    /// size becomes null.
    /// </summary>
    private static string? NotesWithoutUkuran(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
        {
            return null;
        }

        var kept = System.Text.RegularExpressions.Regex.Replace(
            notes,
            @"\s*·\s*Ukuran:\s*[^·]+",
            string.Empty,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        kept = System.Text.RegularExpressions.Regex.Replace(
            kept,
            @"Ukuran:\s*[^·]+(\s*·\s*)?",
            string.Empty,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        kept = kept.Trim(' ', '·');
        return kept.Length == 0 ? null : kept;
    }

    /// <summary>
    /// Recomputes the price estimate whenever an input changes. A missing or non-positive quantity
    /// counts as 1. Area modes bill meters × meters × rate, and DTF bills length × rate × (width ÷
    /// usable width). Finishing is then added per unit.
    /// </summary>
    private void RefreshDimensionPreview()
    {
        if (_dimensionPreviewText == null || !_config.RequiresDimensions)
        {
            return;
        }

        var widthCm = (double)ParseDecimal(_widthBox?.Text ?? "0");
        var lengthCm = (double)ParseDecimal(_lengthBox?.Text ?? "0");
        var qty = (double)ParseDecimal(_qtyBox?.Text ?? "1");
        if (qty <= 0)
        {
            qty = 1;
        }

        var rate = (double)_config.Price;
        var dimMode = _config.DimensionMode ?? "";
        double? linePrice;
        string areaLine;

        if (string.Equals(dimMode, "flexi_meter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(dimMode, "printing_m2", StringComparison.OrdinalIgnoreCase))
        {
            // Until both sides are positive, the billing choice and the preview are hidden.
            if (widthCm <= 0 || lengthCm <= 0)
            {
                if (_shareBillingPanel != null)
                {
                    _shareBillingPanel.Visibility = Visibility.Collapsed;
                }

                SetDimensionPreviewVisible(false);
                return;
            }

            if (_shareBillingPanel != null)
            {
                _shareBillingPanel.Visibility = Visibility.Visible;
            }

            // The option list must be rebuilt first so a stale _shareRoundSide is replaced before
            // ShareBillingMeters uses it. For 100×200 cm at rate 50000, "pass" bills 1×2 m =
            // 100000. "full" raises the width to 1.5 m (tie broken by the shorter side) and bills
            // 1.5×2 m = 150000.
            RebuildFullRoundOptions(widthCm, lengthCm, rate);

            var shareBilling = CurrentShareBilling();
            var (billWm, billLm) = ShareBillingMeters(widthCm, lengthCm, shareBilling, _shareRoundSide);
            linePrice = Math.Round(billWm * billLm * rate, 2);
            if (shareBilling == "full")
            {
                areaLine = $"Cetak {Fmt(widthCm)}×{Fmt(lengthCm)} cm, Full ditagih {Fmt(billWm * 100)}×{Fmt(billLm * 100)} cm";
            }
            else
            {
                areaLine = $"Cetak {Fmt(widthCm)}×{Fmt(lengthCm)} cm, Pas {billWm:0.##}×{billLm:0.##} m";
            }
        }
        else
        {
            if (_shareBillingPanel != null)
            {
                _shareBillingPanel.Visibility = Visibility.Collapsed;
            }

            var dtfMax = _config.DtfUsableWidthCm is > 0 ? _config.DtfUsableWidthCm.Value : 58.0;
            if (widthCm <= 0 || lengthCm <= 0)
            {
                SetDimensionPreviewVisible(false);
                return;
            }

            // A width over the usable DTF width shows a warning in place of a price.
            if (widthCm > dtfMax)
            {
                _dimensionPreviewText.Text = $"Lebar di atas maks {Fmt(dtfMax)} cm — perbaiki dulu.";
                SetDimensionPreviewVisible(true);
                return;
            }

            // The price scales with the used share of the roll width. A 29 cm width on a 58 cm
            // roll, 100 cm long at rate 500, gives 100 × 500 × 0.5 = 25000. Within 0.05 cm of the
            // maximum the text reads as full width.
            var widthFactor = widthCm / dtfMax;
            linePrice = Math.Round(lengthCm * rate * widthFactor, 2);
            areaLine = widthCm >= dtfMax - 0.05
                ? $"Lebar penuh {Fmt(widthCm)} cm, panjang {Fmt(lengthCm)} cm"
                : $"DTF {Fmt(widthCm)}×{Fmt(lengthCm)} cm, faktor {Fmt(widthCm)}/{Fmt(dtfMax)}";
        }

        var lineTotal = Math.Round(linePrice.Value * qty, 2);
        // Area modes pass the printed area in square meters, at least 0.5, as the meter count for
        // per-meter finishing; DTF passes 1. The finishing estimate is then added once per unit of
        // quantity.
        var finishingPer = EstimateActiveFinishingCharge(
            string.Equals(dimMode, "flexi_meter", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dimMode, "printing_m2", StringComparison.OrdinalIgnoreCase)
                ? Math.Max(0.5, (widthCm / 100.0) * (lengthCm / 100.0))
                : 1);

        var lines = new List<string> { areaLine };
        if (finishingPer > 0)
        {
            lineTotal = Math.Round(lineTotal + finishingPer * qty, 2);
            lines.Add($"Finishing +Rp {finishingPer:N0}");
        }

        // With quantity above 1 the line shows unit price × quantity = total. The unit price shown
        // excludes finishing, while the total includes it.
        if (qty > 1)
        {
            lines.Add($"Rp {linePrice.Value:N0} × {Fmt(qty)} = Rp {lineTotal:N0}");
        }
        else
        {
            lines.Add($"Rp {lineTotal:N0}");
        }

        if (rate <= 0)
        {
            lines.Add("Tarif belum diisi di admin (Owner).");
        }

        _dimensionPreviewText.Text = string.Join('\n', lines);
        SetDimensionPreviewVisible(true);
    }

    /// <summary>
    /// Sums the chosen priced add-ons across all groups. A checked toggle counts as 1, otherwise
    /// the quantity box value is used. Per-meter items, whether flagged or matched by finishing
    /// name, multiply by the meter count, which has a 0.5 floor. A 5000 toggle on a 0.3 m² print
    /// therefore adds 2500.
    /// </summary>
    private double EstimateActiveFinishingCharge(double billableMeters)
    {
        var meter = Math.Max(0.5, billableMeters);
        double total = 0;
        foreach (var group in _config.AddonGroups)
        {
            foreach (var item in group.Items)
            {
                var unit = (double)item.Price;
                if (unit <= 0)
                {
                    continue;
                }

                double qty = 0;
                if (_addonToggleBoxes.TryGetValue(item.Id, out var chk) && chk.IsChecked == true)
                {
                    qty = 1;
                }
                else if (_addonQtyBoxes.TryGetValue(item.Id, out var box))
                {
                    qty = (double)ParseDecimal(box.Text);
                }

                if (qty <= 0)
                {
                    continue;
                }

                var title = string.IsNullOrWhiteSpace(item.Variant) ? item.Name : item.Variant;
                var perMeter = item.PricedPerMeter || IsFinishingToggleName(title);
                total += perMeter ? qty * unit * meter : qty * unit;
            }
        }
        return Math.Round(total, 2);
    }

    private static double FlexiBillableMetersFromCm(double widthCm, double lengthCm)
    {
        var wm = RoundMeters(widthCm / 100.0);
        var lm = RoundMeters(lengthCm / 100.0);
        if (wm <= 0 || lm <= 0)
        {
            return 0;
        }

        return Math.Max(0.5, wm + lm - 1.0);
    }

    private static double RoundMeters(double meters)
    {
        if (meters <= 0)
        {
            return 0;
        }

        var floorVal = Math.Floor(meters + 1e-9);
        var dec = meters - floorVal;
        if (dec < 1e-9)
        {
            return floorVal;
        }

        if (Math.Abs(dec - 0.5) < 0.001)
        {
            return floorVal + 0.5;
        }

        if (dec <= 0.550000001)
        {
            return floorVal <= 0 ? 0.5 : floorVal;
        }

        return floorVal + 1.0;
    }

    /// <summary>
    /// Whole numbers print without decimals; others print up to two places with the Indonesian
    /// decimal comma, so 1.5 shows as "1,5" and 120 as "120".
    /// </summary>
    private static string Fmt(double n) => n % 1 == 0 ? n.ToString("0", IdCulture) : n.ToString("0.##", IdCulture);

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Spaces are removed and commas turned into dots before an invariant parse, so "2,5" reads as
    /// 2.5. If that fails, the trimmed original is tried with the Indonesian culture, and anything
    /// still unreadable, including empty text, yields 0.
    /// </summary>
    private static decimal ParseDecimal(string text)
    {
        var trimmed = text.Trim().Replace(" ", string.Empty);
        if (decimal.TryParse(trimmed.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }

        return decimal.TryParse(text.Trim(), NumberStyles.Number, IdCulture, out value) ? value : 0;
    }

    /// <summary>
    /// At most one edit-layout button is shown: the one on the gallery when the gallery is visible,
    /// the footer one otherwise. Both need permission and at least one add-on group.
    /// </summary>
    private void RefreshEditLayoutButtons()
    {
        var mockupVisible = MockupPanel.Visibility == Visibility.Visible;
        var canEdit = _canEditLayout && _config.AddonGroups.Count > 0;
        EditLayoutMockupButton.Visibility = canEdit && mockupVisible
            ? Visibility.Visible
            : Visibility.Collapsed;
        EditLayoutFooterButton.Visibility = canEdit && !mockupVisible
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnEditLayoutClick(object sender, RoutedEventArgs e)
    {
        if (!_canEditLayout || _config.AddonGroups.Count == 0)
        {
            return;
        }

        // The editor works on copies that hold only key, label and id, so _config stays unchanged
        // until a save succeeds. Blank or "Lainnya" group labels are shown as "Lainnya /
        // finishing".
        var draftGroups = _config.AddonGroups
            .Select(g => new EditableAddonGroup
            {
                Key = g.Key,
                Label = string.IsNullOrWhiteSpace(g.Label) || g.Label.Equals("Lainnya", StringComparison.OrdinalIgnoreCase)
                    ? "Lainnya / finishing"
                    : g.Label,
                Items = g.Items
                    .Select(i => new EditableAddonItem
                    {
                        Id = i.Id,
                        Label = string.IsNullOrWhiteSpace(i.Variant) ? i.Name : i.Variant
                    })
                    .ToList()
            })
            .ToList();

        var groupList = new ListBox
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            DisplayMemberPath = nameof(EditableAddonGroup.Label),
            MinHeight = 160
        };
        var itemList = new ListBox
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            DisplayMemberPath = nameof(EditableAddonItem.Label),
            MinHeight = 160
        };
        Button? saveBtn = null;

        // Refills the group list and selects the requested index, or keeps the current one,
        // falling back to 0 when it is out of range. Setting SelectedIndex fires SelectionChanged,
        // which refreshes the item list.
        void RefreshGroupList(int? selectIndex = null)
        {
            groupList.Items.Clear();
            foreach (var group in draftGroups)
            {
                groupList.Items.Add(group);
            }

            if (draftGroups.Count == 0)
            {
                itemList.Items.Clear();
                return;
            }

            var index = selectIndex ?? groupList.SelectedIndex;
            if (index < 0 || index >= draftGroups.Count)
            {
                index = 0;
            }

            groupList.SelectedIndex = index;
        }

        // Shows the selected group's items and selects the requested index, or the first item; it
        // stays empty when no group is selected.
        void RefreshItemList(int? selectIndex = null)
        {
            itemList.Items.Clear();
            if (groupList.SelectedItem is not EditableAddonGroup group)
            {
                return;
            }

            foreach (var item in group.Items)
            {
                itemList.Items.Add(item);
            }

            if (group.Items.Count == 0)
            {
                return;
            }

            var index = selectIndex ?? 0;
            if (index < 0 || index >= group.Items.Count)
            {
                index = 0;
            }

            itemList.SelectedIndex = index;
        }

        groupList.SelectionChanged += (_, _) => RefreshItemList();
        // The explicit item refresh after the group refresh makes sure the item list is filled
        // even if setting the first selection raised no change event.
        RefreshGroupList(0);
        RefreshItemList(0);

        Button Btn(string text, bool primary = false) => new()
        {
            Content = text,
            Height = 36,
            MinWidth = 72,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(12, 0, 12, 0),
            Cursor = Cursors.Hand,
            Background = primary
                ? new SolidColorBrush(Color.FromRgb(14, 165, 233))
                : Brushes.White,
            Foreground = primary
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = primary ? new Thickness(0) : new Thickness(1),
            FontWeight = FontWeights.SemiBold
        };

        var groupUp = Btn("Grup ↑");
        var groupDown = Btn("Grup ↓");
        var itemLeft = Btn("Opsi ←");
        var itemRight = Btn("Opsi →");
        var cancel = Btn("Batal");
        saveBtn = Btn("Simpan", primary: true);

        // Each move swaps the selected entry with its neighbor in the draft list and reselects it
        // at its new position. Moves past either end do nothing.
        groupUp.Click += (_, _) =>
        {
            var idx = groupList.SelectedIndex;
            if (idx <= 0)
            {
                return;
            }

            (draftGroups[idx - 1], draftGroups[idx]) = (draftGroups[idx], draftGroups[idx - 1]);
            RefreshGroupList(idx - 1);
        };
        groupDown.Click += (_, _) =>
        {
            var idx = groupList.SelectedIndex;
            if (idx < 0 || idx >= draftGroups.Count - 1)
            {
                return;
            }

            (draftGroups[idx + 1], draftGroups[idx]) = (draftGroups[idx], draftGroups[idx + 1]);
            RefreshGroupList(idx + 1);
        };
        itemLeft.Click += (_, _) =>
        {
            if (groupList.SelectedItem is not EditableAddonGroup group)
            {
                return;
            }

            var idx = itemList.SelectedIndex;
            if (idx <= 0)
            {
                return;
            }

            (group.Items[idx - 1], group.Items[idx]) = (group.Items[idx], group.Items[idx - 1]);
            RefreshItemList(idx - 1);
        };
        itemRight.Click += (_, _) =>
        {
            if (groupList.SelectedItem is not EditableAddonGroup group)
            {
                return;
            }

            var idx = itemList.SelectedIndex;
            if (idx < 0 || idx >= group.Items.Count - 1)
            {
                return;
            }

            (group.Items[idx + 1], group.Items[idx]) = (group.Items[idx], group.Items[idx + 1]);
            RefreshItemList(idx + 1);
        };

        var buttonRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        buttonRow.Children.Add(groupUp);
        buttonRow.Children.Add(groupDown);
        buttonRow.Children.Add(itemLeft);
        buttonRow.Children.Add(itemRight);

        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        DockPanel.SetDock(actionRow, Dock.Bottom);
        actionRow.Children.Add(cancel);
        actionRow.Children.Add(saveBtn!);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

        var leftPanel = new DockPanel();
        leftPanel.Children.Add(new TextBlock
        {
            Text = "Grup (atas/bawah)",
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6)
        });
        // The heading is docked to the top and the list, added last, fills the remaining height
        // because a DockPanel fills its last child.
        DockPanel.SetDock(leftPanel.Children[leftPanel.Children.Count - 1], Dock.Top);
        leftPanel.Children.Add(groupList);
        Grid.SetColumn(leftPanel, 0);
        grid.Children.Add(leftPanel);

        var rightPanel = new DockPanel();
        rightPanel.Children.Add(new TextBlock
        {
            Text = "Opsi dalam grup (kiri/kanan)",
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6)
        });
        DockPanel.SetDock(rightPanel.Children[rightPanel.Children.Count - 1], Dock.Top);
        rightPanel.Children.Add(itemList);
        Grid.SetColumn(rightPanel, 2);
        grid.Children.Add(rightPanel);

        var shell = new DockPanel
        {
            Margin = new Thickness(16)
        };
        shell.Children.Add(new TextBlock
        {
            Text = "Atur urutan grup (atas/bawah) dan opsi di dalam grup (kiri/kanan), mis. DTF: Sedang → Besar → Kecil. Berlaku untuk semua produk di kasir.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            Margin = new Thickness(0, 0, 0, 12)
        });
        DockPanel.SetDock(shell.Children[shell.Children.Count - 1], Dock.Top);
        shell.Children.Add(buttonRow);
        DockPanel.SetDock(shell.Children[shell.Children.Count - 1], Dock.Top);
        shell.Children.Add(actionRow);
        // The button rows are docked before the grid is added last, so the two lists take whatever
        // space is left.
        shell.Children.Add(grid);

        var dialog = new Window
        {
            Title = "Atur urutan tambahan",
            Width = 560,
            Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            MinWidth = 480,
            MinHeight = 420,
            WindowStyle = WindowStyle.ToolWindow,
            Background = Brushes.White,
            FontFamily = FontFamily,
            Content = shell
        };

        cancel.Click += (_, _) => dialog.DialogResult = false;
        // Sends the group key order and, per key, the item id order (keys compared ignoring case).
        // Non-empty parts of the response replace the local order. The form is then rebuilt and
        // its defaults reapplied, and setting DialogResult closes the editor. On failure a message
        // box is shown and Save is enabled again.
        saveBtn!.Click += async (_, _) =>
        {
            saveBtn.IsEnabled = false;
            try
            {
                var groupOrder = draftGroups.Select(g => g.Key).ToList();
                var itemOrder = draftGroups.ToDictionary(
                    g => g.Key,
                    g => g.Items.Select(i => i.Id).ToList(),
                    StringComparer.OrdinalIgnoreCase);
                var res = await App.Api.UpdatePosAddonGroupOrderAsync(groupOrder, itemOrder);
                ApplyAddonLayout(
                    res.GroupOrder.Count > 0 ? res.GroupOrder : groupOrder,
                    res.ItemOrder.Count > 0 ? res.ItemOrder : itemOrder);
                BuildForm();
                ApplyPreferredVariantQty();
                ApplyOpenPriceDefaults();
                RefreshEditLayoutButtons();
                dialog.DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Gagal menyimpan urutan", MessageBoxButton.OK, MessageBoxImage.Error);
                saveBtn.IsEnabled = true;
            }
        };

        dialog.ShowDialog();
    }

    /// <summary>
    /// Reorders _config in place. Groups follow the given key order and unknown keys are skipped.
    /// Each group's items follow its id list, and items not named in the list keep their original
    /// relative order at the end. Groups not named are appended. With groups A, B, C and order [C,
    /// A] the result is C, A, B. Items 1, 2, 3 with order [3, 9, 1] become 3, 1, 2.
    /// </summary>
    private void ApplyAddonLayout(
        IReadOnlyList<string> groupOrder,
        IReadOnlyDictionary<string, List<int>> itemOrder)
    {
        var byKey = _config.AddonGroups.ToDictionary(g => g.Key, StringComparer.OrdinalIgnoreCase);
        var reorderedGroups = new List<PosAddonGroup>();

        foreach (var key in groupOrder)
        {
            if (!byKey.TryGetValue(key, out var group))
            {
                continue;
            }

            if (itemOrder.TryGetValue(key, out var order) && order.Count > 0)
            {
                var byId = group.Items.ToDictionary(i => i.Id);
                var reordered = new List<PosAddonItem>();
                foreach (var id in order)
                {
                    if (byId.TryGetValue(id, out var item))
                    {
                        reordered.Add(item);
                        byId.Remove(id);
                    }
                }

                reordered.AddRange(byId.Values);
                group.Items = reordered;
            }

            reorderedGroups.Add(group);
            byKey.Remove(key);
        }

        reorderedGroups.AddRange(byKey.Values);
        // Both the group list and the stored key order are replaced, so they match the new
        // arrangement.
        _config.AddonGroups = reorderedGroups;
        _config.AddonGroupOrder = reorderedGroups.Select(g => g.Key).ToList();
    }

    /// <summary>
    /// Editable copies of an add-on group and its items, holding only what the reorder dialog
    /// displays and saves.
    /// </summary>
    private sealed class EditableAddonGroup
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public List<EditableAddonItem> Items { get; set; } = [];
    }

    private sealed class EditableAddonItem
    {
        public int Id { get; set; }
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>
    /// Closing through Cancel returns false, and BuiltLines stays empty.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be pressed, so other buttons are ignored before
        // calling it.
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch
        {
            // ignore when window not draggable
        }
    }
}
