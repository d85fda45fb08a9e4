using Foundation;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Platform;
using SyroNex.NukeProxy;
using UIKit;

namespace SyroNex.ImageCaching.Nuke;

/// <summary>
/// Represents a Nuke-based image source service that processes and loads images from file sources for iOS.
/// </summary>
public class NukeFileImageSourceService : ImageSourceService, IImageSourceService<IFileImageSource>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NukeFileImageSourceService"/> class.
    /// </summary>
    /// <param name="logger">The logger that verbose logging writes to, if any.</param>
    public NukeFileImageSourceService(ILogger<NukeFileImageSourceService>? logger = null)
        : base(logger)
    {
    }

    /// <summary>
    /// Asynchronously retrieves an image from the specified <see cref="IFileImageSource"/> using Nuke.
    /// </summary>
    /// <param name="imageSource">The file-based image source containing the file path.</param>
    /// <param name="scale">The scale factor to apply to the image. Default is 1.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation if needed.</param>
    /// <returns>
    /// A task that represents the asynchronous operation. The result contains an <see cref="IImageSourceServiceResult"/>
    /// with the loaded image, or <c>null</c> if the image loading was canceled or failed.
    /// </returns>
    /// <exception cref="ArgumentException">Thrown if the file name in <paramref name="imageSource"/> is null or empty.</exception>
    public async Task<IImageSourceServiceResult?> GetImageAsync(IImageSource imageSource, float scale = 1, CancellationToken cancellationToken = default)
    {
        // A source of another kind is not handled here and yields no result rather than an error.
        if (imageSource is not IFileImageSource fileImageSource)
        {
            return null;
        }

        if (NukeImageCachingService.VerboseLoggingEnabled)
        {
            Logger?.LogInformation("Loading image: {file}", fileImageSource.File);
        }

        if (string.IsNullOrWhiteSpace(fileImageSource.File))
        {
            throw new ArgumentException($"{fileImageSource.File} is null or empty.");
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Names without an http or https scheme are looked up as bundled files; anything else
        // falls through to the remote cache loader.
        if (!fileImageSource.File.Contains("http://") && !fileImageSource.File.Contains("https://"))
        {
            var file = fileImageSource.File;

            // A name with no dot has no extension to split on, so it yields no image.
            var idx = file.LastIndexOf('.');
            if (idx == -1)
            {
                return null;
            }

            var path = file[..idx];
            var extension = file[idx..];

            // Scale is rounded to the nearest whole number, so 2.6 tries "icon3x.png" for
            // "icon.png" and 1.4 tries "icon1x.png".
            UIImage? img = UIImage.FromBundle(path + (uint)(scale + 0.5) + "x" + extension);

            if (img is not null)
            {
                return new ImageSourceServiceResult(img.AddImagePadding(fileImageSource));
            }

            // When no scale-matched file exists, the plain name is tried before giving up.
            img = UIImage.FromBundle(path + extension);

            if (img is not null)
            {
                return new ImageSourceServiceResult(img.AddImagePadding(fileImageSource));
            }

            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // This await takes no token, so cancellation only counts if it is requested before the
        // load starts.
        var result = await NukeExtensions.LoadImageAsync(fileImageSource.File);

        return new ImageSourceServiceResult(result.AddImagePadding(fileImageSource));
    }
}
