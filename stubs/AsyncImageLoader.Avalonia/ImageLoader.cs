// Stand-in for the AsyncImageLoader.Avalonia package (not served here): only the attached
// ImageLoader.Source property. It loads the image from a file path, an avares:// URI or an
// http(s) URL (downloaded off the UI thread) and sets it on the Image.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace AsyncImageLoader;

public static class ImageLoader
{
    private static readonly HttpClient Http = new();

    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(ImageLoader));

    static ImageLoader()
    {
        SourceProperty.Changed.AddClassHandler<Image>((image, e) => _ = LoadAsync(image, e.NewValue as string));
    }

    public static string? GetSource(Image element) => element.GetValue(SourceProperty);

    private static async Task LoadAsync(Image image, string? source)
    {
        Bitmap? bitmap = null;
        try
        {
            bitmap = await Task.Run(() => Open(source));
        }
        catch (Exception)
        {
            // A source that cannot be read leaves the image empty.
        }
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A later change of Source wins over a slower earlier load.
            if (GetSource(image) == source) image.Source = bitmap;
        });
    }

    private static async Task<Bitmap?> Open(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var bytes = await Http.GetByteArrayAsync(source);
            return new Bitmap(new MemoryStream(bytes));
        }
        if (source.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
            return new Bitmap(AssetLoader.Open(new Uri(source)));
        var path = source.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(source).LocalPath : source;
        return File.Exists(path) ? new Bitmap(path) : null;
    }
}
