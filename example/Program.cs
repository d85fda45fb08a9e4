using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using SyroNex.ImageCaching.Nuke;
using UIKit;

// The app's part: build a MauiApp with the Nuke loaders, then ask them for each argument's image as a 2x screen would.
var builder = MauiApp.CreateBuilder();
builder.ConfigureNukeImageSources();
var provider = builder.Build().Services.GetRequiredService<IImageSourceServiceProvider>();

foreach (var arg in args)
{
    await Show(arg, new FileSource(arg));
    if (Uri.TryCreate(arg, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
    {
        await Show(arg, new UriSource(uri));
    }
}

async Task Show(string arg, IImageSource source)
{
    try
    {
        var result = await (provider.GetRequiredImageSourceService(source) switch
        {
            NukeFileImageSourceService file => file.GetImageAsync(source, 2),
            var service => ((NukeUriImageSourceService)service).GetImageAsync(source, 2),
        });
        var image = (result as IImageSourceServiceResult<object>)?.Value as UIImage;
        Console.WriteLine($"{arg} ({source.GetType().Name}): {(image == null ? "no image" : $"{image.Data.Length} bytes")}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"{arg} ({source.GetType().Name}): {e.GetType().Name}: {e.Message}");
    }
}

record FileSource(string File) : IFileImageSource
{
    public bool IsEmpty => string.IsNullOrEmpty(File);
}

record UriSource(Uri Uri) : IUriImageSource
{
    public TimeSpan CacheValidity => TimeSpan.Zero;

    public bool CachingEnabled => true;

    public bool IsEmpty => Uri == null;
}
