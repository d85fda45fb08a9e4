using Microsoft.Maui;
using SyroNex.ImageCaching.Nuke;
using UIKit;

// The app's own image sources: each implements just one of MAUI's source interfaces, so that each has one service.
public record FileSource(string File) : IFileImageSource
{
    public bool IsEmpty => false;
}

public record UriSource(Uri Uri) : IUriImageSource
{
    public TimeSpan CacheValidity => TimeSpan.Zero;

    public bool CachingEnabled => true;

    public bool IsEmpty => false;
}

public static class ImageLoading
{
    // The services' GetImageAsync is not on MAUI's interface off iOS, so the service is asked as itself.
    public static async Task<UIImage?> LoadAsync(this IImageSourceServiceProvider provider, IImageSource source, float scale, CancellationToken token = default)
    {
        var result = await (provider.GetRequiredImageSourceService(source) switch
        {
            NukeFileImageSourceService file => file.GetImageAsync(source, scale, token),
            var service => ((NukeUriImageSourceService)service).GetImageAsync(source, scale, token),
        });
        return (result as IImageSourceServiceResult<object>)?.Value as UIImage;
    }
}
