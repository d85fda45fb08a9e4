// Stand-in for the SyroNex.NukeProxy binding to the native Nuke image pipeline (iOS only): a small loader that
// downloads over HTTP, tries a failed download again, and keeps the images it got in memory.
using UIKit;

namespace SyroNex.NukeProxy;

public static class NukeDotNet
{
    public static class Sources
    {
        public static class Image
        {
            private static readonly HttpClient Http = new();

            public static class Cache
            {
                // How many images ImageCache keeps.
                public static int Count { get; set; } = 100;

                public static Dictionary<string, Task<(UIImage?, string?)>> ImageLoadingOperations { get; } = new();

                // Images are stored as soon as they are downloaded, so no write to the cache is ever under way here.
                public static Dictionary<string, Task> CachingOperations { get; } = new();

                // Oldest first.
                public static OrderedDictionary<string, UIImage> ImageCache { get; } = new();

                public static Dictionary<string, UIImage> PlaceholderCache { get; } = new();
            }

            // Calls completion once, with the image or with null and the last error's message.
            public static void LoadImageWithRetry(string url, Action<UIImage?, string?> completion, UIImage? placeholder)
            {
                Task<(UIImage?, string?)>? load;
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
                        // Started off this lock, so the download is registered before it can finish.
                        load = Task.Run(() => Download(url));
                        Cache.ImageLoadingOperations[url] = load;
                    }
                }

                load.ContinueWith(t => completion(t.Result.Item1, t.Result.Item2), TaskScheduler.Default);
            }

            private static async Task<(UIImage?, string?)> Download(string url)
            {
                string? error = null;
                UIImage? image = null;
                for (var attempt = 0; attempt < 3 && image == null; attempt++)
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
                        while (Cache.ImageCache.Count > Cache.Count)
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
