/*
 * Models for mockup editing. Positions, sizes and path points are in artboard percent.
 * SpkDesignPlacement holds the position, scale, rotation, flip and text curve of a placed logo or
 * name. Its nullable fields are resolved to effective values through fallbacks, and its two scale
 * setters keep Scale, ScaleX and ScaleY consistent with each other. SpkMockupAnnotation describes
 * free objects and owns the static curve-mode normalization and clamp helpers that placements also
 * use. SpkEditLogoEntry links a job, an optional mockup and an optional placement to one pasted
 * logo or name copy.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>Titik dalam persen artboard (0–100) untuk anotasi dan path teks.</summary>
public sealed class SpkAnnotationPoint
{
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }
}

/// <summary>Posisi, skala, rotasi dan lengkung logo/teks Nama di mockup (persen artboard).</summary>
public sealed class SpkDesignPlacement
{
    /// <summary>
    /// X and Y default to 50 and 30 when the JSON leaves them out.
    /// </summary>
    [JsonPropertyName("x")]
    public double X { get; set; } = 50;

    [JsonPropertyName("y")]
    public double Y { get; set; } = 30;

    /// <summary>Skala umum (100 = 8 cm / 20% lebar artboard).</summary>
    [JsonPropertyName("scale")]
    public double Scale { get; set; } = 100;

    /// <summary>
    /// A null ScaleX or ScaleY means "inherit". EffectiveScaleX falls back to Scale, and
    /// EffectiveScaleY falls back to EffectiveScaleX. For example, Scale 120 with ScaleX null and
    /// ScaleY 80 gives width 120 and height 80.
    /// </summary>
    [JsonPropertyName("scale_x")]
    public double? ScaleX { get; set; }

    [JsonPropertyName("scale_y")]
    public double? ScaleY { get; set; }

    [JsonPropertyName("proportional_lock")]
    public bool? ProportionalLock { get; set; }

    [JsonPropertyName("angle")]
    public double? Angle { get; set; }

    [JsonPropertyName("flip_x")]
    public bool? FlipX { get; set; }

    [JsonPropertyName("flip_y")]
    public bool? FlipY { get; set; }

    [JsonPropertyName("curve")]
    public double? Curve { get; set; }

    [JsonPropertyName("curve_mode")]
    public string? CurveMode { get; set; }

    [JsonPropertyName("letter_spacing")]
    public double? LetterSpacing { get; set; }

    [JsonPropertyName("path_offset")]
    public double? PathOffset { get; set; }

    [JsonPropertyName("path_points")]
    public List<SpkAnnotationPoint>? PathPoints { get; set; }

    [JsonPropertyName("box_width_cm")]
    public double? BoxWidthCm { get; set; }

    [JsonPropertyName("font_size_scale")]
    public double? FontSizeScale { get; set; }

    [JsonPropertyName("group_id")]
    public string? GroupId { get; set; }

    [JsonIgnore]
    public double EffectiveScaleX => ScaleX ?? Scale;

    [JsonIgnore]
    public double EffectiveScaleY => ScaleY ?? EffectiveScaleX;

    /// <summary>
    /// A missing lock flag counts as locked.
    /// </summary>
    [JsonIgnore]
    public bool IsAspectLocked => ProportionalLock ?? true;

    [JsonIgnore]
    public double EffectiveAngle => Angle ?? 0;

    /// <summary>
    /// Both null and false mean not flipped.
    /// </summary>
    [JsonIgnore]
    public bool IsFlipX => FlipX == true;

    [JsonIgnore]
    public bool IsFlipY => FlipY == true;

    [JsonIgnore]
    public double EffectiveCurve => Curve ?? 0;

    /// <summary>
    /// Goes through NormalizeCurveMode, so unknown or missing modes read as "arc".
    /// </summary>
    [JsonIgnore]
    public string EffectiveCurveMode => SpkMockupAnnotation.NormalizeCurveMode(CurveMode);

    [JsonIgnore]
    public double EffectivePathOffset => PathOffset ?? 0;

    /// <summary>
    /// Only stores the flag; it does not rescale the current width or height.
    /// </summary>
    public void SetAspectLocked(bool locked) => ProportionalLock = locked;

    /// <summary>Lebar (persen skala). Bila proporsi terkunci, tinggi ikut.</summary>
    public void SetScaleX(double value, bool keepAspect)
    {
        // When the aspect is unlocked, the current effective height is pinned into ScaleY before
        // the width changes. Without this, a null ScaleY would keep following the new width.
        // Example: Scale 100 with both axes null, then SetScaleX(150, false), gives ScaleY 100,
        // ScaleX 150 and Scale 150.
        if (!keepAspect)
            ScaleY ??= EffectiveScaleY;
        ScaleX = value;
        // Scale mirrors the width, so readers of the general scale see the new value.
        Scale = value;
        if (keepAspect)
            ScaleY = value;
    }

    /// <summary>Tinggi (persen skala). Bila proporsi terkunci, lebar ikut.</summary>
    public void SetScaleY(double value, bool keepAspect)
    {
        // When unlocked, only ScaleY changes and the width keeps coming from ScaleX or Scale. For
        // example, Scale 100 followed by SetScaleY(60, false) leaves the width at 100 and sets the
        // height to 60.
        ScaleY = value;
        if (keepAspect)
        {
            ScaleX = value;
            Scale = value;
        }
    }

    /// <summary>
    /// Path points are copied into new SpkAnnotationPoint objects, so editing the clone's path
    /// leaves the original untouched. A null PathPoints stays null, and every other field is a
    /// value or a string.
    /// </summary>
    public SpkDesignPlacement Clone() => new()
    {
        X = X,
        Y = Y,
        Scale = Scale,
        ScaleX = ScaleX,
        ScaleY = ScaleY,
        ProportionalLock = ProportionalLock,
        Angle = Angle,
        FlipX = FlipX,
        FlipY = FlipY,
        Curve = Curve,
        CurveMode = CurveMode,
        LetterSpacing = LetterSpacing,
        PathOffset = PathOffset,
        PathPoints = PathPoints?.Select(p => new SpkAnnotationPoint { X = p.X, Y = p.Y }).ToList(),
        BoxWidthCm = BoxWidthCm,
        FontSizeScale = FontSizeScale,
        GroupId = GroupId,
    };
}

/// <summary>Objek bebas di mockup: panah+label, teks, bentuk, freehand, gambar.</summary>
public sealed class SpkMockupAnnotation
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("mockup_id")]
    public int MockupId { get; set; }

    /// <summary>arrow_label, text, rect, roundrect, ellipse, triangle, diamond, star, freehand, image.</summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>
    /// From and To start as points at (0, 0) when the JSON omits them.
    /// </summary>
    [JsonPropertyName("from")]
    public SpkAnnotationPoint From { get; set; } = new();

    [JsonPropertyName("to")]
    public SpkAnnotationPoint To { get; set; } = new();

    [JsonPropertyName("points")]
    public List<SpkAnnotationPoint>? Points { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("font")]
    public string? Font { get; set; }

    /// <summary>Besar huruf dalam persen (100 = tinggi 3 cm).</summary>
    [JsonPropertyName("size")]
    public double? Size { get; set; }

    [JsonPropertyName("color")]
    public string? Color { get; set; }

    [JsonPropertyName("bold")]
    public bool? Bold { get; set; }

    [JsonPropertyName("italic")]
    public bool? Italic { get; set; }

    [JsonPropertyName("align")]
    public string? Align { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("layer_name")]
    public string? LayerName { get; set; }

    [JsonPropertyName("z")]
    public int Z { get; set; }

    [JsonPropertyName("group_id")]
    public string? GroupId { get; set; }

    [JsonPropertyName("corner_radius")]
    public double? CornerRadius { get; set; }

    [JsonPropertyName("stroke_width")]
    public double? StrokeWidth { get; set; }

    [JsonPropertyName("fill_color")]
    public string? FillColor { get; set; }

    [JsonPropertyName("stroke_color")]
    public string? StrokeColor { get; set; }

    [JsonPropertyName("curve")]
    public double? Curve { get; set; }

    [JsonPropertyName("curve_mode")]
    public string? CurveMode { get; set; }

    [JsonPropertyName("letter_spacing")]
    public double? LetterSpacing { get; set; }

    [JsonPropertyName("path_offset")]
    public double? PathOffset { get; set; }

    [JsonPropertyName("path_points")]
    public List<SpkAnnotationPoint>? PathPoints { get; set; }

    [JsonPropertyName("bezier_handle_out")]
    public SpkAnnotationPoint? BezierHandleOut { get; set; }

    [JsonPropertyName("bezier2_handle_out")]
    public SpkAnnotationPoint? Bezier2HandleOut { get; set; }

    [JsonPropertyName("resize_scale")]
    public double? ResizeScale { get; set; }

    [JsonPropertyName("resize_width_scale")]
    public double? ResizeWidthScale { get; set; }

    [JsonPropertyName("resize_height_scale")]
    public double? ResizeHeightScale { get; set; }

    /// <summary>
    /// A plain bool, so it is false when the key is absent.
    /// </summary>
    [JsonPropertyName("auto_measure")]
    public bool AutoMeasure { get; set; }

    [JsonIgnore]
    public double EffectiveCurve => Curve ?? 0;

    [JsonIgnore]
    public string EffectiveCurveMode => NormalizeCurveMode(CurveMode);

    [JsonIgnore]
    public double EffectivePathOffset => PathOffset ?? 0;

    /// <summary>
    /// Trims and lowercases the input first. "circle" and "lingkaran" both give "circle", and
    /// "bezier" gives "bezier". Anything else, including null or empty, gives "arc". For example, "
    /// Bezier " gives "bezier" and "wave" gives "arc".
    /// </summary>
    public static string NormalizeCurveMode(string? mode) =>
        (mode ?? "").Trim().ToLowerInvariant() switch
        {
            "circle" or "lingkaran" => "circle",
            "bezier" => "bezier",
            _ => "arc",
        };

    /// <summary>
    /// Limits curve to -100..100, so 140 becomes 100.
    /// </summary>
    public static double ClampCurve(double curve) => Math.Clamp(curve, -100, 100);

    /// <summary>
    /// Limits letter spacing to -0.2..1.5.
    /// </summary>
    public static double ClampLetterSpacing(double spacing) => Math.Clamp(spacing, -0.2, 1.5);

    /// <summary>
    /// Limits path offset to -2..2.
    /// </summary>
    public static double ClampPathOffset(double offset) => Math.Clamp(offset, -2, 2);

    /// <summary>Samakan field lengkung lama: lengkung ~0 tanpa Bezier = teks lurus (mode busur, tanpa path).</summary>
    public void SyncCurveLegacy()
    {
        // The normalized mode is written back before the comparison, so mixed-case input still
        // matches. Bezier annotations return early and keep their curve and path points.
        CurveMode = NormalizeCurveMode(CurveMode);
        if (CurveMode == "bezier")
            return;
        // A curve below 0.5 in magnitude, including null, counts as straight text: 0.3 becomes 0
        // in arc mode. A curve of 0.7 in circle mode is kept.
        if (Math.Abs(Curve ?? 0) < 0.5)
        {
            Curve = 0;
            CurveMode = "arc";
        }
        // Every non-bezier mode drops PathPoints, whatever the curve value.
        PathPoints = null;
    }
}

/// <summary>Logo / teks Nama yang ditempel di kartu edit SPK.</summary>
public sealed class SpkEditLogoEntry
{
    /// <summary>
    /// Key starts as an empty string when the JSON omits it.
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("job_id")]
    public int JobId { get; set; }

    /// <summary>
    /// Nullable here, unlike the int MockupId on annotations, so an entry can exist without a
    /// mockup.
    /// </summary>
    [JsonPropertyName("mockup_id")]
    public int? MockupId { get; set; }

    [JsonPropertyName("placed")]
    public bool Placed { get; set; }

    /// <summary>
    /// Null when the JSON gives no placement; callers must check it before reading scale or
    /// position.
    /// </summary>
    [JsonPropertyName("placement")]
    public SpkDesignPlacement? Placement { get; set; }

    [JsonPropertyName("layer_name")]
    public string? LayerName { get; set; }

    [JsonPropertyName("z")]
    public int Z { get; set; }

    /// <summary>Isi teks milik salinan ini (kosong = ikut teks Nama di job).</summary>
    [JsonPropertyName("nama_lines")]
    [JsonConverter(typeof(NamaPreviewLinesConverter))]
    public List<NamaPreviewLine>? NamaLines { get; set; }

    /// <summary>
    /// NamaColor, NamaAlign and the note fields are optional strings stored as received.
    /// </summary>
    [JsonPropertyName("nama_color")]
    public string? NamaColor { get; set; }

    [JsonPropertyName("nama_align")]
    public string? NamaAlign { get; set; }

    [JsonPropertyName("nama_catatan")]
    public string? NamaCatatan { get; set; }

    [JsonPropertyName("nama_catatan_from")]
    public string? NamaCatatanFrom { get; set; }
}
