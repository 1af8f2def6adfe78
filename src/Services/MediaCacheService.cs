using Avalonia.Platform;
using System.IO;

namespace MultiTables.Services;

public sealed class MediaCacheService
{
    public static readonly MediaCacheService Instance = new();

    private readonly ConcurrentDictionary<string, MediaEntry> _cache = new();

    private MediaCacheService() { }

    public void Clear()
    {
        foreach (var entry in _cache.Values)
            entry.Dispose();

        _cache.Clear();
    }

    /// <summary>
    /// A failed or missing load is also cached, as MediaEntry.Empty, so that path keeps returning
    /// Empty until Clear is called.
    /// </summary>
    public MediaEntry Acquire(string path)
        => _cache.GetOrAdd(path, Load);

    private static MediaEntry Load(string path)
    {
        try
        {
            var isEps = HasExt(path, ".eps");
            var isSvg = HasExt(path, ".svg");

            if (path.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
                return LoadAvares(path, isEps, isSvg);

            // A non-asset path with no file behind it falls through to Empty without writing a log
            // line.
            if (File.Exists(path))
                return LoadFile(path, isEps, isSvg);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MediaCacheService] Failed to load '{path}': {ex.Message}");
        }
        return MediaEntry.Empty;
    }

    private static MediaEntry LoadAvares(string path, bool isEps, bool isSvg)
    {
        using var stream = AssetLoader.Open(new Uri(path));

        if (isEps)
        {
            using var reader = new StreamReader(stream);
            return new MediaEntry(null, EpsConverter.FromString(reader.ReadToEnd(), "white", "black"), true);
        }

        if (isSvg)
        {
            using var reader = new StreamReader(stream);
            return new MediaEntry(null, reader.ReadToEnd(), true);
        }

        return new MediaEntry(new Bitmap(stream), null, false);
    }

    private static MediaEntry LoadFile(string path, bool isEps, bool isSvg)
    {
        if (isEps)
            return new MediaEntry(null, EpsConverter.FromFile(path, "white", "black"), true);

        if (isSvg)
            return new MediaEntry(null, File.ReadAllText(path), true);

        return new MediaEntry(new Bitmap(path), null, false);
    }

    private static bool HasExt(string path, string ext)
        => Path.GetExtension(path).Equals(ext, StringComparison.OrdinalIgnoreCase);
}
