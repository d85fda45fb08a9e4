// Stand-in for the SyroNex.NukeProxy binding to the native Nuke image pipeline (iOS only): a small loader that
// downloads over HTTP, tries a failed download again, and keeps the images it got in memory.
using UIKit;

namespace SyroNex.NukeProxy;

/// <summary>
/// The entry point of the Nuke binding.
/// </summary>
public static class NukeDotNet
{
    /// <summary>
    /// The sources the pipeline loads from.
    /// </summary>
    public static class Sources
    {
        /// <summary>
        /// Loads images from web addresses.
        /// </summary>
        public static class Image
        {
            private const int Tries = 3;

            private static readonly HttpClient Http = new();

            /// <summary>
            /// The loader's state, shared by every load.
            /// </summary>
            public static class Cache
            {
                /// <summary>
                /// Gets or sets how many images <see cref="ImageCache"/> keeps.
                /// </summary>
                public static int Count { get; set; } = 100;

                /// <summary>
                /// Gets the downloads under way, by url.
                /// </summary>
                public static Dictionary<string, Task<(UIImage? Image, string? Error)>> ImageLoadingOperations { get; } = new();

                /// <summary>
                /// Gets the writes to the cache under way; the loader stores its images at once, so it stays empty.
                /// </summary>
                public static Dictionary<string, Task> CachingOperations { get; } = new();

                /// <summary>
                /// Gets the downloaded images by url, oldest first.
                /// </summary>
                public static OrderedDictionary<string, UIImage> ImageCache { get; } = new();

                /// <summary>
                /// Gets the placeholder images by url.
                /// </summary>
                public static Dictionary<string, UIImage> PlaceholderCache { get; } = new();
            }

            /// <summary>
            /// Loads the image at <paramref name="url"/> from the cache or by download, and calls
            /// <paramref name="completion"/> once with the image, or with null and the last error's message.
            /// </summary>
            public static void LoadImageWithRetry(string url, Action<UIImage?, string?> completion, UIImage? placeholder)
            {
                Task<(UIImage? Image, string? Error)>? load;
                lock (Cache.ImageCache)
                {
                    if (placeholder != null)
                    {
                        Cache.PlaceholderCache[url] = placeholder;
                    }

                    if (Cache.ImageCache.TryGetValue(url, out var cached))
                    {
                        load = Task.FromResult<(UIImage?, string?)>((cached, null));
                    }
                    else if (!Cache.ImageLoadingOperations.TryGetValue(url, out load))
                    {
                        // Started off this lock, so the download registers itself before it can finish.
                        load = Task.Run(() => Download(url));
                        Cache.ImageLoadingOperations[url] = load;
                    }
                }

                load.ContinueWith(t => completion(t.Result.Image, t.Result.Error), TaskScheduler.Default);
            }

            private static async Task<(UIImage?, string?)> Download(string url)
            {
                string? error = null;
                UIImage? image = null;
                for (var attempt = 0; attempt < Tries && image == null; attempt++)
                {
                    try
                    {
                        image = new UIImage(await Http.GetByteArrayAsync(url));
                    }
                    catch (Exception e)
                    {
                        error = e.Message;
                    }
                }

                lock (Cache.ImageCache)
                {
                    Cache.ImageLoadingOperations.Remove(url);
                    if (image != null)
                    {
                        Cache.ImageCache[url] = image;
                        while (Cache.ImageCache.Count > Math.Max(Cache.Count, 0))
                        {
                            Cache.ImageCache.RemoveAt(0);
                        }
                    }
                }

                return (image, error);
            }
        }
    }
}
