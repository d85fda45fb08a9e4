using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using System.Runtime.CompilerServices;

namespace SyroNex.ImageCaching.Nuke;

/// <summary>
/// Provides extension methods for configuring image source services in <see cref="MauiAppBuilder"/>.
/// </summary>
public static class BuilderExtensions
{
    /// <summary>
    /// Configures Nuke image source services, including support for file and URI image sources.
    /// </summary>
    /// <param name="builder">The <see cref="MauiAppBuilder"/> to configure.</param>
    /// <returns>The configured <see cref="MauiAppBuilder"/> instance.</returns>
    /// <remarks>
    /// This method ensures that <see cref="NukeFileImageSourceService"/> and <see cref="NukeUriImageSourceService"/> are registered,
    /// enabling the application to utilize these sources for image handling.
    /// </remarks>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static MauiAppBuilder ConfigureNukeImageSources(this MauiAppBuilder builder)
    {
        // Registration maps each framework source interface to its Nuke-backed service, replacing
        // the built-in file and URI loaders for those source types.
        return builder.ConfigureImageSources(services =>
        {
            // Each service is made with the app's logger, if it has one, so that verbose logging reaches it.
            services.AddService<IFileImageSource>(svcs => new NukeFileImageSourceService(svcs.GetService<ILogger<NukeFileImageSourceService>>()));

            // URI sources go through the same cached remote loader as file names that hold a web
            // address.
            services.AddService<IUriImageSource>(svcs => new NukeUriImageSourceService(svcs.GetService<ILogger<NukeUriImageSourceService>>()));
        });
    }
}
