/*
 * Loads the Setup's embedded icon and logo images from the running assembly. Each image is fully
 * decoded before its resource stream is disposed, then frozen, so it stays usable after the stream
 * is closed and can be shared across threads.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace LorriNix.Setup;

internal static class SetupArtwork
{
    public static BitmapSource LoadIcon()
    {
        // A missing resource throws InvalidDataException instead of returning null.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("LorriNix.SetupIcon.ico")
            ?? throw new InvalidDataException("The LorriNix Setup icon is missing.");
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // An .ico file can hold several sizes, and the widest frame wins, for example 256 over 48
        // and 16; First throws if the icon has no frames.
        var frame = decoder.Frames.OrderByDescending(candidate => candidate.PixelWidth).First();
        frame.Freeze();
        return frame;
    }

    public static BitmapImage LoadBrandMark() => LoadPng("LorriNix.BrandMark.png", "The LorriNix logo");
    public static BitmapImage LoadBrandText() => LoadPng("LorriNix.BrandText.png", "The LorriNix Hub lettering");

    private static BitmapImage LoadPng(string resource, string what)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidDataException($"{what} is missing from this Setup.");
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, and that read must finish before the using
        // statement disposes the stream.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
