using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using SyroNex.ImageCaching.Nuke;

// The app's part: build a MauiApp with the Nuke loaders, then ask them for each argument's image as a 2x screen would.
NukeImageCachingService.VerboseLoggingEnabled = true;
var builder = MauiApp.CreateBuilder();
builder.Logging.AddConsole();
builder.ConfigureNukeImageSources();

// Disposing the app at the end flushes the console logger's lines.
using var app = builder.Build();
var provider = app.Services.GetRequiredService<IImageSourceServiceProvider>();

foreach (var arg in args)
{
    await Show(new FileSource(arg));
    if (Uri.TryCreate(arg, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
    {
        await Show(new UriSource(uri));
    }

    async Task Show(IImageSource source)
    {
        try
        {
            var image = await provider.LoadAsync(source, 2);
            Console.WriteLine($"{arg} ({source.GetType().Name}): {(image == null ? "no image" : $"{image.Data.Length} bytes")}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"{arg} ({source.GetType().Name}): {e.GetType().Name}: {e.Message}");
        }
    }
}
