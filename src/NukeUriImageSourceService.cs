using Foundation;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Graphics.Platform;
using SyroNex.NukeProxy;
using UIKit;

namespace SyroNex.ImageCaching.Nuke;

/// <summary>
/// Represents a service for handling image sources with URI references using the Nuke library specifically for iOS.
/// </summary>
public class NukeUriImageSourceService : ImageSourceService, IImageSourceService<IUriImageSource>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NukeUriImageSourceService"/> class.
    /// </summary>
    /// <param name="logger">The logger that verbose logging writes to, if any.</param>
    public NukeUriImageSourceService(ILogger<NukeUriImageSourceService>? logger = null)
        : base(logger)
    {
    }

    /// <summary>
    /// Asynchronously retrieves an image from the specified URI-based image source.
    /// </summary>
    /// <param name="imageSource">The URI-based image source from which to retrieve the image.</param>
    /// <param name="scale">The scaling factor to be applied to the image.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>
    /// A task that represents the asynchronous operation. The task result contains an 
    /// <see cref="IImageSourceServiceResult"/> with the loaded image, or <c>null</c> if the operation is canceled or fails.
    /// </returns>
    /// <exception cref="ArgumentException">Thrown if the URI in the <paramref name="imageSource"/> is null or empty.</exception>
    public async Task<IImageSourceServiceResult?> GetImageAsync(IImageSource imageSource, float scale = 1, CancellationToken cancellationToken = default)
    {
        if (imageSource is not IUriImageSource uriImageSource)
        {
            return null;
        }

        var uri = uriImageSource.Uri;

        // A null Uri leaves this null, which the blank check below turns into an
        // ArgumentException.
        var absoluteUri = uri?.AbsoluteUri;

        if (NukeImageCachingService.VerboseLoggingEnabled)
        {
            Logger?.LogInformation("Loading image: {file}", uri);
        }

        if (string.IsNullOrWhiteSpace(absoluteUri))
        {
            throw new ArgumentException($"{uri} is null or empty.");
        }

        // Cancellation is checked both before the load and after it, since the loader itself takes
        // no token.
        cancellationToken.ThrowIfCancellationRequested();

        // A failed download surfaces here as the NullReferenceException raised by LoadImageAsync.
        var result = await NukeExtensions.LoadImageAsync(absoluteUri);

        // If cancellation was requested while loading, the image is thrown away instead of being
        // returned.
        cancellationToken.ThrowIfCancellationRequested();

        return new ImageSourceServiceResult(result.AddImagePadding(uriImageSource));
    }
}
