// Stand-in for iOS UIKit's UIImage and UIEdgeInsets: an image is the bytes it was made from.
using Foundation;
using System.Runtime.InteropServices;

namespace UIKit;

/// <summary>An image, kept as the bytes of the file or download it came from.</summary>
public class UIImage(byte[] data)
{
    /// <summary>Gets the bytes the image was made from.</summary>
    public byte[] Data { get; } = data;

    /// <summary>Gets the insets of the image's alignment rectangle.</summary>
    public UIEdgeInsets AlignmentRectInsets { get; private init; }

    /// <summary>Reads the named file from the app bundle, or gives null when there is no such file.</summary>
    public static UIImage? FromBundle(string name)
    {
        var path = Path.Combine(NSBundle.MainBundle.BundlePath, name);
        return File.Exists(path) ? new UIImage(File.ReadAllBytes(path)) : null;
    }

    /// <summary>Gives a new image of the same bytes with the given alignment insets.</summary>
    public UIImage ImageWithAlignmentRectInsets(UIEdgeInsets insets) => new(Data) { AlignmentRectInsets = insets };
}

/// <summary>The insets of each side of a rectangle.</summary>
public record struct UIEdgeInsets(NFloat Top, NFloat Left, NFloat Bottom, NFloat Right);
