namespace SyroNex.ImageCaching.Nuke;

/// <summary>
/// Holds the settings that an app sets for the Nuke image source services.
/// </summary>
public static class NukeImageCachingService
{
    /// <summary>
    /// Gets or sets whether each service logs the image it loads.
    /// </summary>
    public static bool VerboseLoggingEnabled { get; set; }
}
