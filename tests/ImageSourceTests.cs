/*
 * Exercises the Nuke image source services both through a MAUI app's service provider and through
 * NukeExtensions directly, against a local Server whose images are the bytes of their own path.
 * Because each image reads back as its path, a test can tell which address was actually
 * downloaded. The constructor gives every test a fresh Server and an emptied loader cache, and
 * Dispose closes that server. The server's Hits show how many downloads the cache and the retries
 * really made, and Capture records what verbose logging writes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using SyroNex.NukeProxy;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UIKit;
using Xunit;

// The loader's cache and the logging switch are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyroNex.ImageCaching.Nuke.Tests;

/// <summary>
/// Adds IPadding to a file source, so the image loaded for it carries the source's padding.
/// </summary>
public record PaddedSource(string File, Thickness Padding) : FileSource(File), IPadding;

public sealed class ImageSourceTests : IDisposable
{
    private readonly Server server = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so the shared loader cache is emptied before
    /// every test and no test sees another's downloads.
    /// </summary>
    public ImageSourceTests() => NukeExtensions.ClearCache();

    public void Dispose() => server.Dispose();

    /// <summary>
    /// configure runs before ConfigureNukeImageSources, so a test can add a logging provider that
    /// the built services then write to.
    /// </summary>
    public static IImageSourceServiceProvider Provider(Action<MauiAppBuilder>? configure = null)
    {
        var builder = MauiApp.CreateBuilder();
        configure?.Invoke(builder);
        return builder.ConfigureNukeImageSources().Build().Services.GetRequiredService<IImageSourceServiceProvider>();
    }

    public static Task<UIImage?> Load(IImageSource source, float scale = 2, CancellationToken token = default) => Provider().LoadAsync(source, scale, token);

    /// <summary>
    /// A null image fails the test here rather than giving text.
    /// </summary>
    private static string Text(UIImage? image) => Encoding.UTF8.GetString(image!.Data);

    private Uri At(string path) => new(server.Url + path);

    [Fact]
    public void RegistrationHandsOutTheNukeServices()
    {
        Assert.IsType<NukeFileImageSourceService>(Provider().GetRequiredImageSourceService(new FileSource("icon.png")));
        Assert.IsType<NukeUriImageSourceService>(Provider().GetRequiredImageSourceService(new UriSource(At("a"))));
    }

    [Fact]
    public async Task BundledFileIsLookedUpScaleMatchedFirstThenPlain()
    {
        // At scale 2 "icon2x.png" is chosen over "icon.png", and at scale 1 the plain name is
        // used. A name without an extension, a file absent from the bundle and a source the file
        // service does not handle all give null rather than throwing.
        Assert.Equal(File.ReadAllBytes(AppContext.BaseDirectory + "icon2x.png"), (await Load(new FileSource("icon.png"), 2))!.Data);
        Assert.Equal(File.ReadAllBytes(AppContext.BaseDirectory + "icon.png"), (await Load(new FileSource("icon.png"), 1))!.Data);
        Assert.Null(await Load(new FileSource("nodot")));
        Assert.Null(await Load(new FileSource("missing.png")));
        Assert.Null(await new NukeFileImageSourceService().GetImageAsync(new UriSource(At("a"))));
    }

    [Fact]
    public async Task BadRequestsThrowBeforeLoading()
    {
        var cancelled = new CancellationToken(true);
        await Assert.ThrowsAsync<ArgumentException>(() => Load(new FileSource(" ")));
        await Assert.ThrowsAsync<ArgumentException>(() => Load(new UriSource(null!)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Load(new FileSource("icon.png"), token: cancelled));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Load(new UriSource(At("a")), token: cancelled));
        // No hits shows that the argument checks and the cancellation checks all happen before any
        // request is sent.
        Assert.Empty(server.Hits);
    }

    [Fact]
    public async Task WebAddressGivenAsFileNameIsDownloaded()
    {
        Assert.Equal("/a", Text(await Load(new FileSource(server.Url + "a"))));
    }

    [Fact]
    public async Task UriImageIsDownloadedOrItsFailureOrCancellationThrown()
    {
        Assert.Equal("/a", Text(await Load(new UriSource(At("a")))));
        // "/missing" answers 404 on every try, and the exception thrown carries that status in its
        // message.
        var failure = await Assert.ThrowsAsync<NullReferenceException>(() => Load(new UriSource(At("missing"))));
        Assert.Contains("404", failure.Message);
        // The token fires after 100 ms while "/slow" takes 500 ms, and the single hit shows the
        // request was not sent again.
        using var cancel = new CancellationTokenSource(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Load(new UriSource(At("slow")), token: cancel.Token));
        Assert.Equal(1, server.Hits["/slow"]);
    }

    [Fact]
    public async Task LoaderCachesAndRetries()
    {
        await NukeExtensions.LoadImageAsync(server.Url + "a");
        Assert.Equal("/a", Text(await NukeExtensions.LoadImageAsync(server.Url + "a")));
        // One hit means the second load came from the cache.
        Assert.Equal(1, server.Hits["/a"]);
        // "/flaky" fails its first request and succeeds on the second, so the loader's retry still
        // returns the image.
        Assert.Equal("/flaky", Text(await NukeExtensions.LoadImageAsync(server.Url + "flaky")));
        var failure = await Assert.ThrowsAsync<NullReferenceException>(() => NukeExtensions.LoadImageAsync(server.Url + "missing"));
        Assert.Contains("404", failure.Message);
        // Three hits: the loader tries three times before it gives up.
        Assert.Equal(3, server.Hits["/missing"]);
    }

    [Fact]
    public async Task ClearCacheMakesTheNextLoadDownloadAgain()
    {
        await NukeExtensions.LoadImageAsync(server.Url + "a");
        NukeDotNet.Sources.Image.Cache.Count = 1;
        NukeExtensions.ClearCache();
        // ClearCache sets Count to 10 whatever it was, and it drops cached images, so the next
        // load downloads again and makes a second hit.
        Assert.Equal(10, NukeDotNet.Sources.Image.Cache.Count);
        await NukeExtensions.LoadImageAsync(server.Url + "a");
        Assert.Equal(2, server.Hits["/a"]);
    }

    [Fact]
    public async Task VerboseLoggingWritesThroughTheAppsLogger()
    {
        var capture = new Capture();
        var provider = Provider(builder => builder.Logging.AddProvider(capture));
        // This load runs while logging is off, so only the two later loads appear in the lines.
        // The switch is static, hence it is reset before asserting.
        await provider.LoadAsync(new FileSource("icon.png"), 2);
        NukeImageCachingService.VerboseLoggingEnabled = true;
        await provider.LoadAsync(new FileSource("icon.png"), 2);
        await provider.LoadAsync(new UriSource(At("a")), 2);
        NukeImageCachingService.VerboseLoggingEnabled = false;
        Assert.Equal(["Loading image: icon.png", $"Loading image: {At("a")}"], capture.Lines);
    }

    [Fact]
    public async Task ImageGetsThePaddingOfItsSource()
    {
        // Thickness(1, 2, 3, 4) is left 1, top 2, right 3, bottom 4. The insets are its negation
        // in UIKit's top, left, bottom, right order: (-2, -1, -4, -3).
        var image = await Load(new PaddedSource("icon.png", new Thickness(1, 2, 3, 4)));
        Assert.Equal(new UIEdgeInsets(-2, -1, -4, -3), image!.AlignmentRectInsets);
        Assert.Equal(default, (await Load(new PaddedSource("icon.png", Thickness.Zero)))!.AlignmentRectInsets);
    }
}

/// <summary>
/// One object serves as both the provider and the logger for every category, with every level
/// enabled, and it appends each formatted message to Lines in order.
/// </summary>
public sealed class Capture : ILoggerProvider, ILogger
{
    public List<string> Lines { get; } = new();

    public ILogger CreateLogger(string category) => this;

    public IDisposable? BeginScope<T>(T state) where T : notnull => null;

    public bool IsEnabled(LogLevel level) => true;

    public void Log<T>(LogLevel level, EventId id, T state, Exception? e, Func<T, Exception?, string> format) => Lines.Add(format(state, e));

    public void Dispose()
    {
    }
}

// A web server on 127.0.0.1 whose image at each path is the path's text: "/missing" is never found, "/flaky"
// only from its second request on, and "/slow" takes half a second. Hits counts the requests for each path.
public sealed class Server : IDisposable
{
    private readonly HttpListener listener = new();

    public Server()
    {
        // Port 0 lets the system pick a free port, and the listener is stopped so that
        // HttpListener can take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Serve();
    }

    public string Url { get; }

    public ConcurrentDictionary<string, int> Hits { get; } = new();

    public void Dispose() => listener.Close();

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            var path = context.Request.Url!.AbsolutePath;
            // The count is taken before the delay, so a "/slow" request cancelled by its client is
            // still counted, and "/flaky" uses this count to fail only its first request.
            var hits = Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
            await Task.Delay(path == "/slow" ? 500 : 0);
            context.Response.StatusCode = path == "/missing" || (path == "/flaky" && hits == 1) ? 404 : 200;
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(path));
            context.Response.Close();
        }
    }
}
