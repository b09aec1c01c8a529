/*
 * These attached properties make a WPF Image show a bitmap with one source pixel on each device
 * pixel. Setting Asset creates per-Image state that listens for Loaded, Unloaded and DpiChanged.
 * On each refresh, that state picks the available pixel size closest to the nominal size at the
 * current DPI and looks for a variant of the asset's URI at that size. It then re-tags the chosen
 * bitmap with the monitor DPI and sizes the Image to match. Decoded variants are cached by URI and
 * shared by every Image.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ixberex.Editor.Rendering;

public static partial class ExactPixelIcon
{
    /// <summary>
    /// Setting Asset is the only step that creates an Image's state; the other two properties only
    /// refresh an Image that already has state.
    /// </summary>
    public static readonly DependencyProperty AssetProperty =
        DependencyProperty.RegisterAttached(
            "Asset",
            typeof(BitmapSource),
            typeof(ExactPixelIcon),
            new PropertyMetadata(null, AssetChanged));

    public static readonly DependencyProperty NominalDipSizeProperty =
        DependencyProperty.RegisterAttached(
            "NominalDipSize",
            typeof(double),
            typeof(ExactPixelIcon),
            new PropertyMetadata(24.0, GeometryChanged));

    public static readonly DependencyProperty AvailablePixelSizesProperty =
        DependencyProperty.RegisterAttached(
            "AvailablePixelSizes",
            typeof(string),
            typeof(ExactPixelIcon),
            new PropertyMetadata(DefaultAvailablePixelSizes, GeometryChanged));

    /// <summary>
    /// These candidates are used when AvailablePixelSizes is null, empty or whitespace.
    /// </summary>
    internal const string DefaultAvailablePixelSizes = "24,26,30,32,36,40,42,48,54,60,72,84,96";

    /// <summary>
    /// Keyed weakly by Image, so the table entry does not by itself keep an Image alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Image, ImageState> States = new();
    /// <summary>
    /// Holds decoded PNGs keyed by URI text, compared without regard to case and shared by all
    /// images. Entries are only ever added, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapSource> DecodedSources = new(StringComparer.OrdinalIgnoreCase);

    public static BitmapSource? GetAsset(DependencyObject element) => (BitmapSource?)element.GetValue(AssetProperty);

    public static void SetAsset(DependencyObject element, BitmapSource? value) => element.SetValue(AssetProperty, value);

    public static double GetNominalDipSize(DependencyObject element) => (double)element.GetValue(NominalDipSizeProperty);

    public static void SetNominalDipSize(DependencyObject element, double value) => element.SetValue(NominalDipSizeProperty, value);

    public static string GetAvailablePixelSizes(DependencyObject element) => (string)element.GetValue(AvailablePixelSizesProperty);

    public static void SetAvailablePixelSizes(DependencyObject element, string value) => element.SetValue(AvailablePixelSizesProperty, value);

    internal static int SelectPixelSize(double nominalDipSize, double dpiX, string? availablePixelSizes = null)
    {
        if (!double.IsFinite(nominalDipSize) || nominalDipSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(nominalDipSize));

        if (!double.IsFinite(dpiX) || dpiX <= 0)
            throw new ArgumentOutOfRangeException(nameof(dpiX));

        var sizes = ParsePixelSizes(availablePixelSizes);
        // For example, 24 DIP at 144 DPI asks for 36 px, and 24 DIP at 120 DPI asks for 30 px.
        var desired = nominalDipSize * dpiX / 96.0;

        // The closest size wins and ties go to the smaller size. At 100 DPI a 24 DIP icon wants 25
        // px; 24 and 26 are both 1 away, so 24 is returned.
        return sizes
            .OrderBy(size => Math.Abs(size - desired))
            .ThenBy(size => size)
            .First();
    }

    internal static double DeviceIndependentSize(int pixels, double dpi)
    {
        if (pixels <= 0)
            throw new ArgumentOutOfRangeException(nameof(pixels));

        if (!double.IsFinite(dpi) || dpi <= 0)
            throw new ArgumentOutOfRangeException(nameof(dpi));

        // For example, 36 px at 144 DPI is 24 DIP.
        return pixels * 96.0 / dpi;
    }

    internal static BitmapSource RetagDpi(BitmapSource source, double dpiX, double dpiY)
    {
        ArgumentNullException.ThrowIfNull(source);

        if (!double.IsFinite(dpiX) || dpiX <= 0)
            throw new ArgumentOutOfRangeException(nameof(dpiX));

        if (!double.IsFinite(dpiY) || dpiY <= 0)
            throw new ArgumentOutOfRangeException(nameof(dpiY));

        if (source.Format.BitsPerPixel <= 0)
        {
            throw new NotSupportedException(
                $"Exact-pixel icons require a concrete pixel format; received {source.Format}.");
        }

        // This is the number of bytes per row, rounded up to whole bytes. For example, 36 px at 32
        // bpp gives 144, and 10 px at 1 bpp gives 2.
        var stride = ((source.PixelWidth * source.Format.BitsPerPixel) + 7) / 8;
        var pixels = new byte[stride * source.PixelHeight];
        source.CopyPixels(pixels, stride, 0);

        // Same pixels, format and palette, but the new DPI, so the bitmap's natural DIP size
        // matches the Width and Height that Apply sets.
        var retagged = BitmapSource.Create(
            source.PixelWidth,
            source.PixelHeight,
            dpiX,
            dpiY,
            source.Format,
            source.Palette,
            pixels,
            stride);

        // Freezing makes the bitmap read-only and usable from any thread.
        retagged.Freeze();
        return retagged;
    }

    internal static string BuildVariantUri(string seedUri, int pixels)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(seedUri);

        if (pixels <= 0)
            throw new ArgumentOutOfRangeException(nameof(pixels));

        // The first step replaces a size folder segment; for example, /icons/24/save.png with 36
        // becomes /icons/36/save.png. Only the first match is replaced.
        var withDirectory = PixelFolderRegex().Replace(
            seedUri,
            _ => $"/{pixels}/",
            count: 1);

        if (!StringComparer.Ordinal.Equals(withDirectory, seedUri))
            return withDirectory;

        // The second step replaces a size file name at the end of the path or before a query or
        // fragment; for example, /save/24.png becomes /save/36.png. If nothing matches, the seed
        // URI comes back unchanged.
        return PixelFileRegex().Replace(
            seedUri,
            _ => $"/{pixels}.png",
            count: 1);
    }

    private static void AssetChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        // State is created on the first Asset change and then given the new bitmap. An element
        // that is not an Image keeps the value but gets no behavior.
        if (element is Image image)
            States.GetValue(image, value => new ImageState(value)).SetAsset(args.NewValue as BitmapSource);
    }

    private static void GeometryChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        // An Image whose Asset was never set has no state and is skipped here.
        if (element is Image image && States.TryGetValue(image, out var state))
            state.Refresh();
    }

    private sealed class ImageState
    {
        private readonly Image _image;
        private BitmapSource? _asset;
        private string? _assetUri;
        private bool _loaded;

        internal ImageState(Image image)
        {
            _image = image;
            _image.Loaded += Loaded;
            _image.Unloaded += Unloaded;
            _image.DpiChanged += DpiChanged;
            // Records whether the Image is already loaded, so an asset set after loading is
            // applied at once instead of waiting for a Loaded event.
            _loaded = image.IsLoaded;
        }

        internal void SetAsset(BitmapSource? asset)
        {
            _asset = asset;
            // The URI is read once per asset. Only a BitmapImage with a UriSource yields one;
            // without a URI no size variant is ever looked up.
            _assetUri = asset is null ? null : SourceUri(asset);
            Refresh();
        }

        internal void Refresh()
        {
            // While the Image is unloaded nothing is applied. Loaded calls Refresh again, so any
            // settings changed in the meantime take effect then.
            if (!_loaded)
                return;

            if (_asset is null)
            {
                _image.Source = null;
                return;
            }

            Apply(VisualTreeHelper.GetDpi(_image));
        }

        private void Loaded(object sender, RoutedEventArgs args)
        {
            _loaded = true;
            Refresh();
        }

        private void Unloaded(object sender, RoutedEventArgs args)
        {
            // Only clears the flag: the current Source stays in place, and DPI changes are ignored
            // until the Image loads again.
            _loaded = false;
        }

        private void DpiChanged(object sender, DpiChangedEventArgs args)
        {
            // Uses the new DPI carried by the event instead of querying the visual tree.
            if (_loaded && _asset is not null)
                Apply(args.NewDpi);
        }

        private void Apply(DpiScale dpi)
        {
            var pixelSize = SelectPixelSize(
                GetNominalDipSize(_image),
                dpi.PixelsPerInchX,
                GetAvailablePixelSizes(_image));
            // Falls back to the seed bitmap when no variant of exactly the chosen size decodes.
            var source = ResolveNativeSource(_asset!, _assetUri, pixelSize);
            var retagged = RetagDpi(source, dpi.PixelsPerInchX, dpi.PixelsPerInchY);

            _image.Source = retagged;
            // SetCurrentValue changes the effective value without removing bindings. With
            // Stretch.None and these sizes, each source pixel lands on one device pixel.
            _image.SetCurrentValue(FrameworkElement.WidthProperty, DeviceIndependentSize(retagged.PixelWidth, dpi.PixelsPerInchX));
            _image.SetCurrentValue(FrameworkElement.HeightProperty, DeviceIndependentSize(retagged.PixelHeight, dpi.PixelsPerInchY));
            _image.SetCurrentValue(Image.StretchProperty, Stretch.None);
            _image.SetCurrentValue(UIElement.SnapsToDevicePixelsProperty, true);
            _image.SetCurrentValue(FrameworkElement.UseLayoutRoundingProperty, true);
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.Unspecified);
        }
    }

    private static int[] ParsePixelSizes(string? value)
    {
        var text = string.IsNullOrWhiteSpace(value) ? DefaultAvailablePixelSizes : value;
        var sizes = text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => int.TryParse(part, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var size) ? size : 0)
            .Where(size => size > 0)
            .Distinct()
            .Order()
            .ToArray();

        // Falls back to a single size of 24 when no entry survives, so SelectPixelSize always has
        // a candidate.
        return sizes.Length == 0 ? [24] : sizes;
    }

    private static BitmapSource ResolveNativeSource(BitmapSource seed, string? seedUri, int desiredPixels)
    {
        // A variant is accepted only at exactly the desired width and height. When the URI did not
        // change, the seed's own file is decoded and used only if it already has that size.
        if (seedUri is not null
            && TryDecode(BuildVariantUri(seedUri, desiredPixels), out var variant)
            && variant.PixelWidth == desiredPixels
            && variant.PixelHeight == desiredPixels)
        {
            return variant;
        }

        return seed;
    }

    private static bool TryDecode(string uriText, out BitmapSource source)
    {
        // A cache hit skips decoding. Failed decodes are not cached, so they are attempted again
        // on every call.
        if (DecodedSources.TryGetValue(uriText, out source!))
            return true;

        try
        {
            var info = Application.GetResourceStream(ToPackUri(uriText));
            if (info is null)
            {
                source = null!;
                return false;
            }

            using (info.Stream)
            {
                // OnLoad reads all the pixels during decoding, so disposing the stream afterward
                // is fine. PreservePixelFormat keeps the file's own format, which RetagDpi then
                // copies.
                var decoder = new PngBitmapDecoder(
                    info.Stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                source = decoder.Frames[0];
                source.Freeze();
            }

            // If another thread cached the same URI first, TryAdd keeps that earlier entry.
            DecodedSources.TryAdd(uriText, source);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            or NotSupportedException
            or FileFormatException
            or ArgumentException
            or InvalidOperationException
            or UriFormatException)
        {
            source = null!;
            return false;
        }
    }

    private static Uri ToPackUri(string uriText)
    {
        if (Uri.TryCreate(uriText, UriKind.Absolute, out var absolute))
            return absolute;

        var resourcePath = uriText.StartsWith('/') ? uriText : "/" + uriText;
        return new Uri("pack://application:,,," + resourcePath, UriKind.Absolute);
    }

    private static string? SourceUri(BitmapSource source)
    {
        return source is BitmapImage bitmap ? bitmap.UriSource?.OriginalString : null;
    }

    [GeneratedRegex(@"/(?:16|18|20|24|26|30|32|36|40|42|48|54|60|72|84|96)/", RegexOptions.CultureInvariant)]
    private static partial Regex PixelFolderRegex();

    [GeneratedRegex(@"/(?:16|18|20|24|26|30|32|36|40|42|48|54|60|72|84|96)\.png(?=$|[?#])", RegexOptions.CultureInvariant)]
    private static partial Regex PixelFileRegex();
}
