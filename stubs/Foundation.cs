// Stand-in for iOS Foundation's NSBundle: the app bundle is the app's own folder.
namespace Foundation;

/// <summary>The app bundle, whose files <c>UIImage.FromBundle</c> reads.</summary>
public class NSBundle
{
    /// <summary>Gets the app's bundle.</summary>
    public static NSBundle MainBundle { get; } = new();

    /// <summary>Gets the bundle's folder: the app's own.</summary>
    public string BundlePath => AppContext.BaseDirectory;
}
