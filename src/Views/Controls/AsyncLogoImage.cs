/*
 * An image control that shows a drawn placeholder at once and replaces it with a logo downloaded
 * from the LogoUrl address. Each change of LogoUrl starts a load tagged with an incremented
 * version number. Only a load whose version is still the latest may set Source, so a slow earlier
 * download cannot overwrite a newer logo. Results, including the placeholder for invalid, failed
 * or too-dark images, go into a static cache and through one HttpClient shared by every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IptvWpf.Views.Controls;

public sealed class AsyncLogoImage : Image
{
    public static readonly DependencyProperty LogoUrlProperty = DependencyProperty.Register(
        nameof(LogoUrl),
        typeof(string),
        typeof(AsyncLogoImage),
        new PropertyMetadata(string.Empty, OnLogoUrlChanged));

    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Keyed by the trimmed URL, ignoring case, and entries are never removed, so a failed URL
    /// keeps the placeholder for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> ImageCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ImageSource FallbackLogo = CreateFallbackLogo();

    /// <summary>
    /// Incremented on every load and compared after the await to discard results that a newer load
    /// has superseded.
    /// </summary>
    private int _loadVersion;

    public AsyncLogoImage()
    {
        Source = FallbackLogo;
    }

    public string LogoUrl
    {
        get => (string)GetValue(LogoUrlProperty);
        set => SetValue(LogoUrlProperty, value);
    }

    private static void OnLogoUrlChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is AsyncLogoImage logoImage)
        {
            // The task is discarded, and LoadLogoAsync catches download and decode errors itself.
            _ = logoImage.LoadLogoAsync(args.NewValue as string);
        }
    }

    private async Task LoadLogoAsync(string? logoUrl)
    {
        var version = Interlocked.Increment(ref _loadVersion);
        // The placeholder is set immediately so the previous logo doesn't stay while the new one
        // loads or when the new URL is rejected.
        Source = FallbackLogo;

        logoUrl = logoUrl?.Trim();
        // Relative or malformed addresses are never fetched and keep the placeholder.
        if (string.IsNullOrWhiteSpace(logoUrl) || !Uri.TryCreate(logoUrl, UriKind.Absolute, out _))
        {
            return;
        }

        if (ImageCache.TryGetValue(logoUrl, out var cachedImage))
        {
            if (version == _loadVersion)
            {
                Source = cachedImage;
            }

            return;
        }

        ImageSource loadedImage = FallbackLogo;
        try
        {
            var bytes = await HttpClient.GetByteArrayAsync(logoUrl);
            using var memoryStream = new MemoryStream(bytes);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the memory stream can be disposed
            // afterwards, and Freeze lets the cached bitmap be shared by every instance.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // The image is decoded at 96 pixels wide with its height scaled to match, which bounds
            // the memory each cached logo uses.
            bitmap.DecodePixelWidth = 96;
            bitmap.StreamSource = memoryStream;
            bitmap.EndInit();
            bitmap.Freeze();

            // Nearly empty or very dark logos are replaced by the placeholder.
            loadedImage = IsTooDark(bitmap)
                ? FallbackLogo
                : bitmap;
        }
        catch
        {
            loadedImage = FallbackLogo;
        }

        // The result is stored even when a newer load has superseded this one, so the next request
        // for this URL skips the download.
        ImageCache[logoUrl] = loadedImage;

        if (version == _loadVersion)
        {
            Source = loadedImage;
        }
    }

    /// <summary>
    /// Shrinks the image to about 32 by 32 pixels, skips pixels with alpha under 40, and weighs the
    /// rest as 0.2126 red + 0.7152 green + 0.0722 blue.
    /// </summary>
    private static bool IsTooDark(BitmapSource bitmap)
    {
        try
        {
            var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            converted.Freeze();

            // Each axis gets its own factor, e.g. 96 by 48 gives 1/3 and 2/3, so the sample is
            // about 32 by 32 whatever the aspect ratio.
            var scale = 32d / Math.Max(converted.PixelWidth, 1);
            var shrunk = new TransformedBitmap(converted, new ScaleTransform(scale, 32d / Math.Max(converted.PixelHeight, 1)));
            shrunk.Freeze();

            var width = shrunk.PixelWidth;
            var height = shrunk.PixelHeight;
            // Each Bgra32 pixel takes four bytes, which is why the loop steps by 4 and reads blue,
            // green, red and alpha at offsets 0 to 3.
            var stride = width * 4;
            var pixels = new byte[height * stride];
            shrunk.CopyPixels(pixels, stride, 0);

            var visiblePixels = 0;
            var luminanceTotal = 0d;
            var maxLuminance = 0d;
            for (var index = 0; index < pixels.Length; index += 4)
            {
                var alpha = pixels[index + 3];
                if (alpha < 40)
                {
                    continue;
                }

                visiblePixels++;
                var blue = pixels[index];
                var green = pixels[index + 1];
                var red = pixels[index + 2];
                var luminance = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
                luminanceTotal += luminance;
                maxLuminance = Math.Max(maxLuminance, luminance);
            }

            // Fewer than 12 visible samples out of about 1024 counts as too dark.
            if (visiblePixels < 12)
            {
                return true; // logo prawie niewidoczne (praktycznie puste)
            }

            var averageLuminance = luminanceTotal / visiblePixels;
            // Both limits must hold, so a dark logo with any brighter detail is kept, e.g. average
            // 30 and maximum 120 returns false.
            return averageLuminance < 42 && maxLuminance < 90;
        }
        catch
        {
            // A conversion error counts as not dark, so the downloaded image is kept.
            return false;
        }
    }

    /// <summary>
    /// Draws a 64 by 64 rounded square with a gradient and a centered "@" into a frozen bitmap,
    /// built once and shared by every instance.
    /// </summary>
    private static ImageSource CreateFallbackLogo()
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var background = new LinearGradientBrush(
                Color.FromRgb(59, 39, 107),
                Color.FromRgb(34, 26, 64),
                new Point(0, 0),
                new Point(1, 1));
            context.DrawRoundedRectangle(background, null, new Rect(0, 0, 64, 64), 14, 14);

            var typeface = new Typeface(
                new FontFamily("Segoe UI"),
                FontStyles.Normal,
                FontWeights.ExtraBold,
                FontStretches.Normal);
            var text = new FormattedText(
                "@",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                34,
                new SolidColorBrush(Color.FromRgb(232, 121, 249)),
                96);
            // The text is centered from its measured size and raised by one unit.
            context.DrawText(text, new Point((64 - text.Width) / 2, (64 - text.Height) / 2 - 1));
        }

        var bitmap = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
