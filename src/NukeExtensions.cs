using Microsoft.Maui;
using SyroNex.NukeProxy;
using System.Runtime.CompilerServices;
using UIKit;

namespace SyroNex.ImageCaching.Nuke;

/// <summary>
/// Provides extension methods and utility functions for interacting with <see cref="NukeFileImageSourceService"/> and <see cref="NukeUriImageSourceService"/> on iOS.
/// </summary>
public static class NukeExtensions
{
    /// <summary>
    /// Clears the Nuke image cache.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ClearCache()
    {
        // Sets the cache's Count to 10 before the four collections below are emptied.
        NukeDotNet.Sources.Image.Cache.Count = 10;
        NukeDotNet.Sources.Image.Cache.ImageLoadingOperations.Clear();
        NukeDotNet.Sources.Image.Cache.CachingOperations.Clear();
        NukeDotNet.Sources.Image.Cache.ImageCache.Clear();
        NukeDotNet.Sources.Image.Cache.PlaceholderCache.Clear();
    }

    /// <summary>
    /// Loads an image asynchronously from the specified URL.
    /// </summary>
    /// <param name="url">The URL of the image to load.</param>
    /// <returns>A <see cref="Task{UIImage}"/> representing the asynchronous operation, with the loaded image as the result.</returns>
    /// <exception cref="NullReferenceException">Thrown when the loaded image is null.</exception>
    public static Task<UIImage> LoadImageAsync(string url)
    {
        // The callback below is the only place this source is completed, so the task finishes
        // exactly once, when the loader reports back.
        var tcs = new TaskCompletionSource<UIImage>();

        NukeDotNet.Sources.Image.LoadImageWithRetry(
            url,
            (image, errorMessage) =>
            {
                if (image == null)
                {
                    // A null image fails the task with the loader's message, so awaiting callers
                    // get an exception, never a null image.
                    tcs.SetException(new NullReferenceException(errorMessage));
                }
                else
                {
                    tcs.SetResult(image);
                }
            }
            ,null
        );
        return tcs.Task;
    }

    /// <summary>
    /// Gives an image the padding that its source carries.
    /// </summary>
    /// <param name="image">The loaded image.</param>
    /// <param name="imageSource">The source the image was loaded for.</param>
    /// <returns>The image with that much room around it, or the image itself when the source has no padding.</returns>
    public static UIImage AddImagePadding(this UIImage image, IImageSource imageSource)
    {
        if (imageSource is not IPadding { Padding.IsEmpty: false } padded)
        {
            return image;
        }

        // Negative alignment insets grow the image's alignment rectangle, which leaves room around the image.
        var padding = padded.Padding;
        return image.ImageWithAlignmentRectInsets(new UIEdgeInsets((nfloat)(-padding.Top), (nfloat)(-padding.Left), (nfloat)(-padding.Bottom), (nfloat)(-padding.Right)));
    }
}
