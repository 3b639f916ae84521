using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LormeVel.Core;

namespace LormeVel;

/// <summary>PNG signatures in the "png:" + base64 form that SignaturePath.PngBytes accepts.</summary>
static class SignaturePng
{
    internal static string Import(string path)
    {
        // A file over PngBytes' 1 MiB limit is refused with its message before it is read.
        if (new FileInfo(path).Length > 1_048_576) throw new InvalidDataException("Ungültige PNG-Unterschrift.");
        string data = "png:" + Convert.ToBase64String(File.ReadAllBytes(path));
        SignaturePath.PngBytes(data);
        return data;
    }

    internal static ImageSource Bitmap(string data)
    {
        using var stream = new MemoryStream(SignaturePath.PngBytes(data), false);
        var bitmap = new BitmapImage();
        // OnLoad decodes during EndInit, so the stream may be disposed afterwards; freezing allows
        // use from other threads.
        bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
        return bitmap;
    }
}
