// Stands in for Windows (the WinRT API) on non-Windows builds: Windows.Storage files and folders,
// their properties and thumbnails (TagLibSharp, SkiaSharp), and a Windows Search index that
// covers the user's profile folder.

using SkiaSharp;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    [Flags]
    public enum StorageItemTypes { None = 0, File = 1, Folder = 2 }

    public interface IStorageItem
    {
        string Path { get; }
        bool IsOfType(StorageItemTypes type);
    }

    public sealed class StorageFile : IStorageItem
    {
        internal StorageFile(string path)
        {
            Path = path;
            Properties = new StorageItemContentProperties(path);
        }

        public string Path { get; }
        public bool IsOfType(StorageItemTypes type) => type == StorageItemTypes.File;
        public StorageItemContentProperties Properties { get; }

        /// <summary>Throws FileNotFoundException when no file is there.</summary>
        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            var full = System.IO.Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("The system cannot find the file specified.", full);
            return Task.FromResult(new StorageFile(full));
        }

        /// <summary>A picture Skia decodes, scaled so its longer side is requestedSize, as an Image
        /// thumbnail; for anything else a plain file icon of that size, as an Icon thumbnail.</summary>
        public Task<StorageItemThumbnail> GetThumbnailAsync(ThumbnailMode mode, uint requestedSize, ThumbnailOptions options)
            => Task.Run(() =>
            {
                int size = (int)Math.Max(1, requestedSize);
                using var picture = SKBitmap.Decode(Path);
                if (picture == null || picture.Width == 0 || picture.Height == 0)
                    return new StorageItemThumbnail(ThumbnailType.Icon, Icon(size));
                double scale = (double)size / Math.Max(picture.Width, picture.Height);
                var info = picture.Info.WithSize(Math.Max(1, (int)Math.Round(picture.Width * scale)),
                    Math.Max(1, (int)Math.Round(picture.Height * scale)));
                using var scaled = picture.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
                    ?? throw new InvalidOperationException("The picture could not be scaled.");
                return new StorageItemThumbnail(ThumbnailType.Image, Png(scaled));
            });

        /// <summary>A blank sheet with a border: the generic icon of a file.</summary>
        private static byte[] Icon(int size)
        {
            using var icon = new SKBitmap(size, size);
            using var canvas = new SKCanvas(icon);
            canvas.Clear(SKColors.Transparent);
            var sheet = SKRect.Create(size * 0.2f, size * 0.1f, size * 0.6f, size * 0.8f);
            using var fill = new SKPaint { Color = SKColors.White };
            using var edge = new SKPaint { Color = SKColors.Gray, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1, size / 32f) };
            canvas.DrawRect(sheet, fill);
            canvas.DrawRect(sheet, edge);
            return Png(icon);
        }

        private static byte[] Png(SKBitmap bitmap)
        {
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100)
                ?? throw new InvalidOperationException("Skia could not encode the thumbnail.");
            return data.ToArray();
        }
    }

    public sealed class StorageFolder : IStorageItem
    {
        internal StorageFolder(string path) => Path = path;

        public string Path { get; }
        public bool IsOfType(StorageItemTypes type) => type == StorageItemTypes.Folder;

        /// <summary>Throws FileNotFoundException when no folder is there.</summary>
        public static Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            var full = System.IO.Path.GetFullPath(path);
            if (!Directory.Exists(full)) throw new FileNotFoundException("The system cannot find the file specified.", full);
            return Task.FromResult(new StorageFolder(full));
        }

        public StorageItemQueryResult CreateItemQueryWithOptions(QueryOptions queryOptions)
            => new(Path, queryOptions);
    }
}

namespace Windows.Storage.Search
{
    public enum FolderDepth { Shallow, Deep }
    public enum IndexerOption { OnlyUseIndexer }

    public sealed class QueryOptions
    {
        public FolderDepth FolderDepth { get; set; }
        public IndexerOption IndexerOption { get; set; }
        /// <summary>An Advanced Query Syntax filter; the one understood is
        /// <c>System.ItemNameDisplay:~"term"</c> (names containing term), and plain text means the same.</summary>
        public string UserSearchFilter { get; set; } = "";
    }

    /// <summary>A query against the search index, which covers the user's profile folder: items
    /// below both the queried folder and the profile whose names contain the term, any case.</summary>
    public sealed class StorageItemQueryResult
    {
        private readonly string _folder;
        private readonly QueryOptions _options;

        internal StorageItemQueryResult(string folder, QueryOptions options)
        {
            _folder = folder;
            _options = new QueryOptions { FolderDepth = options.FolderDepth, IndexerOption = options.IndexerOption, UserSearchFilter = options.UserSearchFilter };
        }

        public Task<IReadOnlyList<IStorageItem>> GetItemsAsync(uint startIndex, uint maxNumberOfItems) => Task.Run(() =>
        {
            var term = Term(_options.UserSearchFilter);
            IReadOnlyList<IStorageItem> none = [];
            var folder = Path.TrimEndingDirectorySeparator(_folder);
            var profile = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            if (term.Length == 0 || profile.Length == 0) return none;

            // Where the folder's subtree and the indexed profile meet: the folder when it lies in the
            // profile, else the profile when it lies below the folder (a shallow query of an
            // ancestor of the profile has no direct children in the index).
            bool deep = _options.FolderDepth == FolderDepth.Deep;
            string scope;
            if (Within(folder, profile)) scope = folder;
            else if (deep && Within(profile, folder)) scope = profile;
            else return none;

            var found = new DirectoryInfo(scope)
                .EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0, RecurseSubdirectories = deep })
                .Where(e => e.Name.Contains(term, StringComparison.OrdinalIgnoreCase))
                .Skip((int)Math.Min(startIndex, int.MaxValue))
                .Take((int)Math.Min(maxNumberOfItems, int.MaxValue))
                .Select(e => e is DirectoryInfo ? (IStorageItem)new StorageFolder(e.FullName) : new StorageFile(e.FullName))
                .ToList();
            return (IReadOnlyList<IStorageItem>)found;
        });

        /// <summary>Whether path is dir or lies below it.</summary>
        private static bool Within(string path, string dir)
            => path == dir || path.StartsWith(dir.EndsWith(Path.DirectorySeparatorChar) ? dir : dir + Path.DirectorySeparatorChar, StringComparison.Ordinal);

        private static string Term(string filter)
        {
            var m = System.Text.RegularExpressions.Regex.Match(filter, "System\\.ItemNameDisplay:~\"([^\"]*)\"");
            return (m.Success ? m.Groups[1].Value : filter).Trim();
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public enum ThumbnailMode { SingleItem }
    public enum ThumbnailOptions { ResizeThumbnail }
    public enum ThumbnailType { Image, Icon }

    /// <summary>Encoded picture bytes (PNG) of a thumbnail, read like any stream.</summary>
    public sealed class StorageItemThumbnail : IRandomAccessStream
    {
        private readonly MemoryStream _data;

        internal StorageItemThumbnail(ThumbnailType type, byte[] encoded)
        {
            Type = type;
            _data = new MemoryStream();
            _data.Write(encoded);
            _data.Position = 0;
        }

        public ThumbnailType Type { get; }
        public ulong Size => (ulong)_data.Length;
        public void Seek(ulong position) => _data.Position = (long)position;
        public Task<uint> WriteAsync(IBuffer buffer) => StreamBytes.Write(_data, buffer);
        Stream IRandomAccessStream.Data => _data;
        public void Dispose() => _data.Dispose();
    }

    public sealed class ImageProperties
    {
        public uint Width { get; init; }
        public uint Height { get; init; }
    }

    public sealed class VideoProperties
    {
        public uint Width { get; init; }
        public uint Height { get; init; }
        public TimeSpan Duration { get; init; }
    }

    public sealed class MusicProperties
    {
        public TimeSpan Duration { get; init; }
    }

    /// <summary>What a file's headers say about it; zeros where they say nothing readable.</summary>
    public sealed class StorageItemContentProperties
    {
        private readonly string _path;
        internal StorageItemContentProperties(string path) => _path = path;

        public Task<ImageProperties> GetImagePropertiesAsync() => Task.Run(() =>
        {
            var p = Media();
            if (p != null && p.PhotoWidth > 0) return new ImageProperties { Width = (uint)p.PhotoWidth, Height = (uint)p.PhotoHeight };
            // Formats TagLib does not read (WebP and the like): Skia reads the header alone.
            using var codec = SKCodec.Create(_path);
            return codec == null ? new ImageProperties()
                : new ImageProperties { Width = (uint)codec.Info.Width, Height = (uint)codec.Info.Height };
        });

        public Task<VideoProperties> GetVideoPropertiesAsync() => Task.Run(() =>
        {
            var p = Media();
            return p == null ? new VideoProperties()
                : new VideoProperties { Width = (uint)Math.Max(0, p.VideoWidth), Height = (uint)Math.Max(0, p.VideoHeight), Duration = p.Duration };
        });

        public Task<MusicProperties> GetMusicPropertiesAsync() => Task.Run(() =>
            new MusicProperties { Duration = Media()?.Duration ?? TimeSpan.Zero });

        /// <summary>TagLib's reading of the file's headers, or null when it can't read them.</summary>
        private TagLib.Properties? Media()
        {
            try
            {
                using var file = TagLib.File.Create(_path);
                return file.Properties;
            }
            catch (Exception) { return null; }
        }
    }
}
