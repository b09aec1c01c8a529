/*
 * Turns image sources from editor HTML into opaque, session-scoped URIs and keeps the state needed
 * to serve their bytes and restore the original text. TryRewriteImageSource checks sources in this
 * order: known data URIs, known local sources, leases retained from a reusable catalog with the
 * same session token, raster data URIs, and finally local files resolved under the document
 * directory. Each newly accepted source adds a lease whose bytes and pixels count against this
 * catalog's aggregate limits and against the process-wide budget coordinator. TryResolve and
 * TryRestoreOriginalSource map a generated URI back to its resource. One lock guards the three
 * lookup dictionaries and the totals, and Dispose releases the leases and empties the lookups, so
 * every later lookup fails.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace CalleVia.Html;

// Resources for the HTML editor's <img src> elements. Inside the editor frame an <img src=X> is rewritten to an
// opaque https://ixberex.invalid/resource/<session-token>/<nonce> URI, and the catalog keeps the mapping from
// that URI to the original source in `Resources`, so the original src can be restored. Only local files inside
// the document's own directory and raster data: images are accepted; UNC paths and reparse points are refused.
//
// The content-type allowlist is fixed to the four raster types below and deliberately does NOT include SVG. An
// SVG is XML and could carry <script>/<foreignObject>/event handlers, and every resource is served under one
// shared origin. Do not add SVG support without a separate hostile-SVG proof.
internal sealed class HtmlEditorResourceCatalog : IDisposable
{
    /// <summary>
    /// Per-image cap on raw bytes. It applies both to a local file's size and to a data URI's
    /// decoded payload.
    /// </summary>
    public const long MaxResourceBytes = 16L * 1024 * 1024;
    public const long MaxAggregateBytes = 64L * 1024 * 1024;
    public const int MaxResourceCount = 256;
    /// <summary>
    /// Per-image limit on width times height, while the next constant limits the sum across the
    /// catalog. For example, 8000×6000 = 48,000,000 passes here, but two such images (96,000,000)
    /// already leave too little room for a third.
    /// </summary>
    public const long MaxDecodedPixelCount = 50_000_000;
    public const long MaxAggregateDecodedPixelCount = 100_000_000;
    public const int MaxImageDimension = 32768;

    /// <summary>
    /// Maps a file extension to the only content type a local file with that extension may sniff
    /// as. Both .jpg and .jpeg require image/jpeg, so a PNG renamed to .jpg is refused in
    /// TryReadImage.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ImageContentTypes =
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Excludes image/svg+xml on purpose, see the comment above.
                [".png"] = "image/png",
                [".jpg"] = "image/jpeg",
                [".jpeg"] = "image/jpeg",
                [".bmp"] = "image/bmp"
            });

    /// <summary>
    /// Guards the three dictionaries and both aggregates. _disposed is set outside the lock with
    /// Interlocked, but it is read again inside it.
    /// </summary>
    private readonly object _catalogGate = new();
    /// <summary>
    /// Keyed by the trimmed original src and compared case-insensitively, so "A.png" and "a.png"
    /// share one entry. It holds local-file leases, including leases reused from another catalog
    /// that carry a resource.
    /// </summary>
    private readonly Dictionary<string, HtmlResourceLease> _bySource = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the generated absolute URI. It holds the same lease objects as _bySource and is the
    /// only map that Resources and TryResolve read.
    /// </summary>
    private readonly Dictionary<string, HtmlResourceLease> _byAbsoluteUri = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps data URI text to a lease with no resource. The rewritten source for these entries is
    /// the data URI itself, so they never get a generated URI.
    /// </summary>
    private readonly Dictionary<string, HtmlResourceLease> _dataSources = new(StringComparer.Ordinal);
    private readonly string _sessionToken;
    private readonly string? _documentDirectory;
    private readonly HtmlResourceBudgetCoordinator _processBudget;
    /// <summary>
    /// Older catalog from which leases can be retained instead of re-reading files. It is consulted
    /// only when both catalogs share the same session token.
    /// </summary>
    private readonly HtmlEditorResourceCatalog? _reusableResources;
    /// <summary>
    /// Running totals of reserved bytes and pixels for this catalog. AddLease adds to them only
    /// after a lease is stored, and Dispose zeroes them.
    /// </summary>
    private long _aggregateBytes;
    private long _aggregateDecodedPixels;
    /// <summary>
    /// 0 while live and 1 once disposed. It is an int so that Interlocked.Exchange can flip it
    /// exactly once.
    /// </summary>
    private int _disposed;

    public HtmlEditorResourceCatalog(
        string sessionToken,
        Uri? documentUri,
        HtmlResourceBudgetCoordinator? processBudget = null,
        HtmlEditorResourceCatalog? reusableResources = null)
    {
        // The token becomes a path segment of every generated resource URI, so null, empty or
        // whitespace tokens are rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionToken);
        _sessionToken = sessionToken;
        // Null unless documentUri is an absolute, non-UNC file URI. In that case every local-file
        // source is refused and only data URIs and reused leases can be accepted.
        _documentDirectory = ResolveDocumentDirectory(documentUri);
        // Without an explicit coordinator, reservations go to the shared one and so count against
        // a process-wide budget.
        _processBudget = processBudget ?? HtmlResourceBudgetCoordinator.Shared;
        _reusableResources = reusableResources;
    }

    public IReadOnlyCollection<HtmlEditorResource> Resources
    {
        get
        {
            lock (_catalogGate)
            {
                // Returns a snapshot array built under the lock. Data URI leases are absent
                // because they live only in _dataSources, and every lease here was added with a
                // non-null resource.
                return _byAbsoluteUri.Values
                    .Select(static lease => lease.Resource!)
                    .ToArray();
            }
        }
    }

    internal string SessionToken => _sessionToken;

    public bool TryRewriteImageSource(string? source, out string rewrittenSource)
    {
        // The whole rewrite runs under the lock, so lookup, budget check, reservation and
        // insertion cannot interleave with another rewrite or with Dispose clearing the maps.
        lock (_catalogGate)
            return TryRewriteImageSourceCore(source, out rewrittenSource);
    }

    private bool TryRewriteImageSourceCore(string? source, out string rewrittenSource)
    {
        // Every false return leaves the output as an empty string.
        rewrittenSource = string.Empty;
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrWhiteSpace(source))
            return false;

        // The trimmed form is the key in every map, so " a.png " and "a.png" resolve to one entry.
        var trimmedSource = source.Trim();
        // A data URI that was already accepted is returned unchanged and reserves nothing more.
        if (_dataSources.ContainsKey(trimmedSource))
        {
            rewrittenSource = trimmedSource;
            return true;
        }

        // A repeated local src returns its existing URI without re-reading the file or reserving
        // budget again.
        if (_bySource.TryGetValue(trimmedSource, out var existingLease))
        {
            rewrittenSource = existingLease.Resource!.Uri.AbsoluteUri;
            return true;
        }

        // A lease retained from the reusable catalog is counted into this catalog's totals. A
        // lease without a resource is filed as a data source, and if AddLease throws, the retain
        // is undone with Release before rethrowing.
        if (TryReuse(trimmedSource, out var reusedLease, out rewrittenSource))
            try
            {
                AddLease(trimmedSource, reusedLease!, rewrittenSource, reusedLease!.Resource is null);
                return true;
            }
            catch
            {
                reusedLease!.Release();
                throw;
            }

        // Headroom is tested by subtraction, not by adding to the totals. For example, with 60 MiB
        // already counted, a data URI costing 5 MiB fails because 5 MiB exceeds 64 − 60 = 4 MiB.
        // The process budget is reserved only after both local checks pass.
        if (TryGetSafeRasterDataUriMetrics(trimmedSource, out var dataBytes, out var dataPixels))
        {
            if (dataBytes > MaxAggregateBytes - _aggregateBytes ||
                dataPixels > MaxAggregateDecodedPixelCount - _aggregateDecodedPixels ||
                !_processBudget.TryReserve(dataBytes, dataPixels))
                return false;

            // The resource is null, so this lease never enters _byAbsoluteUri and is never served
            // through TryResolve.
            var dataLease = new HtmlResourceLease(_processBudget, dataBytes, dataPixels, null);
            try
            {
                AddLease(trimmedSource, dataLease, trimmedSource, isData: true);
            }
            catch
            {
                dataLease.Release();
                throw;
            }

            rewrittenSource = trimmedSource;
            return true;
        }

        // These checks short-circuit in order, so the file is opened only when the count limit and
        // path containment pass, and the aggregate comparisons use the sniffed size and
        // dimensions. The count limit covers only entries in _byAbsoluteUri.
        if (_documentDirectory is null || _byAbsoluteUri.Count >= MaxResourceCount ||
            !TryResolveLocalPath(trimmedSource, _documentDirectory, out var localPath) ||
            !TryReadImage(localPath, _documentDirectory, out var contentType, out var bytes, out var width, out var height) ||
            bytes.Length > MaxAggregateBytes - _aggregateBytes ||
            width * (long)height > MaxAggregateDecodedPixelCount - _aggregateDecodedPixels)
            return false;

        // The process-wide reservation happens only after every local check passes, so a refused
        // file reserves nothing.
        if (!_processBudget.TryReserve(bytes.Length, (long)width * height))
            return false;

        // Each accepted local source gets a fresh 48-character hex nonce. Two spellings of the
        // same file therefore receive different URIs and separate entries.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var resourceUri = new Uri($"https://ixberex.invalid/resource/{_sessionToken}/{nonce}", UriKind.Absolute);
        var pixels = width * (long)height;
        var resource = new HtmlEditorResource(resourceUri, trimmedSource, contentType, bytes);
        var lease = new HtmlResourceLease(_processBudget, bytes.Length, pixels, resource);
        // If insertion throws, for example on a duplicate key, the reservation just taken is
        // released so the process budget does not keep it.
        try
        {
            AddLease(trimmedSource, lease, resourceUri.AbsoluteUri, isData: false);
        }
        catch
        {
            lease.Release();
            throw;
        }

        rewrittenSource = resourceUri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Reuse requires an identical session token because a reused local lease keeps the URI the
    /// other catalog generated. A retained lease that does not fit this catalog's remaining
    /// headroom is released again, and the rewrite then falls through to a fresh read.
    /// </summary>
    private bool TryReuse(string source, out HtmlResourceLease? lease, out string rewrittenSource)
    {
        lease = null;
        rewrittenSource = string.Empty;
        var reusable = _reusableResources;
        if (reusable is null || !string.Equals(_sessionToken, reusable._sessionToken, StringComparison.Ordinal))
            return false;
        if (reusable.TryRetainSource(source, out var reusedLease, out rewrittenSource))
        {
            if (!CanRetain(reusedLease!))
            {
                reusedLease!.Release();
                return false;
            }

            lease = reusedLease;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs on the reusable catalog under that catalog's own lock. Data sources are checked first,
    /// and an entry counts only if TryRetain succeeds on its lease.
    /// </summary>
    private bool TryRetainSource(string source, out HtmlResourceLease? lease, out string rewrittenSource)
    {
        lease = null;
        rewrittenSource = string.Empty;
        lock (_catalogGate)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return false;
            if (_dataSources.TryGetValue(source, out var dataLease) && dataLease.TryRetain())
            {
                lease = dataLease;
                rewrittenSource = source;
                return true;
            }
            if (_bySource.TryGetValue(source, out var localLease) && localLease.TryRetain())
            {
                lease = localLease;
                rewrittenSource = localLease.Resource!.Uri.AbsoluteUri;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the same subtraction form as the rewrite path, so the comparison cannot overflow the
    /// running totals.
    /// </summary>
    private bool CanRetain(HtmlResourceLease lease) =>
        lease.ReservedBytes <= MaxAggregateBytes - _aggregateBytes &&
        lease.ReservedPixels <= MaxAggregateDecodedPixelCount - _aggregateDecodedPixels;

    /// <summary>
    /// For local sources, the two maps must stay in step, so if adding the URI key throws, the
    /// source key is removed again. The totals change only after every insertion has succeeded.
    /// </summary>
    private void AddLease(string source, HtmlResourceLease lease, string rewrittenSource, bool isData)
    {
        if (isData)
            _dataSources.Add(source, lease);
        else
        {
            _bySource.Add(source, lease);
            try
            {
                _byAbsoluteUri.Add(rewrittenSource, lease);
            }
            catch
            {
                _bySource.Remove(source);
                throw;
            }
        }

        _aggregateBytes += lease.ReservedBytes;
        _aggregateDecodedPixels += lease.ReservedPixels;
    }

    // Deterministic, idempotent, safe cleanup: release every still-owned reservation exactly once
    // (a descendant may still retain one, which keeps pixels alive but returns its slice once), then
    // empty the lookups so this catalog can never resolve or send anything again. Safe to call twice.
    public void Dispose()
    {
        // Only the first caller proceeds, and later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        lock (_catalogGate)
        {
            // _byAbsoluteUri is skipped because it holds the same leases as _bySource. Distinct
            // keeps any lease from being released more than once by this loop.
            foreach (var lease in _bySource.Values.Concat(_dataSources.Values).Distinct())
                lease.Release();
            _aggregateBytes = 0;
            _aggregateDecodedPixels = 0;
            _bySource.Clear();
            _byAbsoluteUri.Clear();
            _dataSources.Clear();
        }
    }

    public bool TryResolve(Uri? uri, out HtmlEditorResource? resource)
    {
        resource = null;
        // Only an absolute URI without a query or fragment can match, and the lookup compares
        // AbsoluteUri ordinally with the generated key.
        if (uri is null || !uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            return false;

        lock (_catalogGate)
        {
            if (Volatile.Read(ref _disposed) == 0 &&
                _byAbsoluteUri.TryGetValue(uri.AbsoluteUri, out var lease) &&
                lease.Resource is { } found)
            {
                resource = found;
                return true;
            }

            return false;
        }
    }

    public bool TryRestoreOriginalSource(string browserSource, out string originalSource)
    {
        originalSource = string.Empty;
        // Data URIs and unknown URIs return false because only _byAbsoluteUri is consulted through
        // TryResolve.
        if (!Uri.TryCreate(browserSource, UriKind.Absolute, out var uri) || !TryResolve(uri, out var resource))
            return false;

        originalSource = resource!.OriginalSource;
        return true;
    }

    internal static bool IsSafeRasterDataUri(string value) =>
        TryGetSafeRasterDataUriMetrics(value, out _, out _);

    /// <summary>
    /// The byte cost counts the decoded payload plus two bytes per character of text. For example,
    /// a 1,000-character data URI whose payload decodes to 700 bytes reserves 700 + 2,000 = 2,700
    /// bytes.
    /// </summary>
    private static bool TryGetSafeRasterDataUriMetrics(string value, out long bytes, out long pixels)
    {
        bytes = 0;
        pixels = 0;
        // A one Unicode-scalar/one UTF-16 code unit worst case, therefore 22,369,877 characters
        // represent at most the 16 MiB binary resource limit. Check length before StartsWith or
        // IndexOf so that a multi-GB string never enters unbounded searches or allocations.
        if (value.Length > 22_369_877L ||
            !value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            return false;
        // The first comma splits the metadata from the base64 payload.
        var comma = value.IndexOf(',');
        if (comma <= 0)
            return false;
        var metadata = value[..comma];
        // Each allowed prefix ends in ';', so the declared type must be png, jpeg or bmp exactly,
        // not jpg. Parameters may sit between the type and the final ;base64.
        if (!metadata.EndsWith(";base64", StringComparison.OrdinalIgnoreCase) ||
            !(metadata.StartsWith("data:image/png;", StringComparison.OrdinalIgnoreCase) ||
              metadata.StartsWith("data:image/jpeg;", StringComparison.OrdinalIgnoreCase) ||
              metadata.StartsWith("data:image/bmp;", StringComparison.OrdinalIgnoreCase)))
            return false;

        try
        {
            // Invalid base64 throws FormatException, which is caught below and returns false.
            var bytesValue = Convert.FromBase64String(value[(comma + 1)..]);
            if (bytesValue.Length <= MaxResourceBytes && TrySniffImage(bytesValue, out _, out var width, out var height) &&
                HasSafeDimensions(width, height))
            {
                bytes = checked(bytesValue.LongLength + value.Length * 2L);
                pixels = width * (long)height;
                return true;
            }
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string? ResolveDocumentDirectory(Uri? documentUri)
    {
        if (documentUri is null || !documentUri.IsAbsoluteUri || !documentUri.IsFile || documentUri.IsUnc)
            return null;
        try
        {
            // GetFullPath normalizes the file path before its directory is taken as the
            // containment root.
            return Path.GetDirectoryName(Path.GetFullPath(documentUri.LocalPath));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    private static bool TryResolveLocalPath(string source, string documentDirectory, out string path)
    {
        path = string.Empty;
        // NUL characters and protocol-relative or UNC-style prefixes are refused before any URI
        // parsing.
        if (source.Contains('\0') || source.StartsWith("//", StringComparison.Ordinal) ||
            source.StartsWith(@"\\", StringComparison.Ordinal))
            return false;

        try
        {
            string candidate;
            // An absolute source is accepted only as a non-UNC file URI without a query or
            // fragment, so http and other schemes fail here.
            if (Uri.TryCreate(source, UriKind.Absolute, out var uri))
            {
                if (!uri.IsFile || uri.IsUnc || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                    return false;
                candidate = uri.LocalPath;
            }
            else
            {
                // For a relative source, the query and fragment are dropped and percent escapes
                // are decoded before joining with the directory. For example, "img/a%20b.png?v=2"
                // becomes <dir>/img/a b.png.
                var localReference = source.Split(['?', '#'], 2)[0];
                candidate = Path.Combine(documentDirectory, Uri.UnescapeDataString(localReference));
            }

            candidate = Path.GetFullPath(candidate);
            // After normalization, the path relative to the document directory must not be rooted
            // or climb upward. For example, "../x.png" yields "..\x.png" on Windows and is
            // refused, and a path on another drive stays rooted and is refused too.
            var relative = Path.GetRelativePath(documentDirectory, candidate);
            if (Path.IsPathRooted(relative) || relative.Equals("..", StringComparison.Ordinal) ||
                relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
                relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal) ||
                HasReparsePoint(documentDirectory, candidate))
                return false;

            path = candidate;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or UriFormatException)
        {
            return false;
        }
    }

    private static bool HasReparsePoint(string root, string path)
    {
        // Walks each component from the root down and checks the attributes of the ones that
        // exist. The root itself is never checked, and missing components are skipped.
        var relativePath = Path.GetRelativePath(root, path);
        var current = root;
        foreach (var component in relativePath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, component);
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                return true;
        }
        return false;
    }

    private static bool TryReadImage(
        string path,
        string documentDirectory,
        out string contentType,
        out byte[] bytes,
        out int width,
        out int height)
    {
        contentType = string.Empty;
        bytes = [];
        width = 0;
        height = 0;
        // The extension is checked first, so files with an unlisted extension are never opened.
        if (!ImageContentTypes.TryGetValue(Path.GetExtension(path), out var allowedContentType))
            return false;

        try
        {
            var metadata = new FileInfo(path);
            // A missing, empty or oversized file is refused before it is opened.
            if (!metadata.Exists || metadata.Length <= 0 || metadata.Length > MaxResourceBytes)
                return false;
            using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan);
            // Existence, attributes, size and open are not one atomic operation. Re-check the
            // opened stream and read exactly to EOF only after that length remains within budget.
            if (stream.Length != metadata.Length || stream.Length > MaxResourceBytes)
                return false;
            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            // FileAttributes.ReparsePoint covers a symbolic link, mount point and cloud reparse
            // placeholder. The sniffed content type must also match the extension's allowed type.
            if (HasReparsePoint(documentDirectory, path) || !TrySniffImage(bytes, out var actualContentType, out width,
                    out height) ||
                !HasSafeDimensions(width, height) ||
                !string.Equals(actualContentType, allowedContentType, StringComparison.Ordinal))
            {
                // Rejected data is cleared so a false result never carries file bytes.
                bytes = [];
                return false;
            }

            contentType = actualContentType;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private static bool TrySniffImage(ReadOnlySpan<byte> bytes, out string contentType, out int width, out int height)
    {
        contentType = string.Empty;
        width = 0;
        height = 0;
        if (bytes.Length >= 24 && bytes.StartsWith(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }))
        {
            contentType = "image/png";
            // Width and height are read as signed big-endian integers at fixed offsets 16 and 20.
            // Negative or oversized values are left for HasSafeDimensions to reject.
            width = BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(16, 4));
            height = BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(20, 4));
            return true;
        }

        // The JPEG signature alone is not enough; a frame header with dimensions must also be
        // found.
        if (bytes.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) && TryReadJpegDimensions(bytes, out width, out height))
        {
            contentType = "image/jpeg";
            return true;
        }

        if (bytes.Length >= 26 && bytes.StartsWith("BM"u8))
        {
            contentType = "image/bmp";
            // Width and height are read little-endian at offsets 18 and 22.
            var rawWidth = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(18, 4));
            var rawHeight = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(22, 4));
            // Math.Abs(int.MinValue) would throw OverflowException, so that value is refused
            // first. Other negative heights are converted to their absolute value.
            if (rawWidth == int.MinValue || rawHeight == int.MinValue)
                return false;
            width = Math.Abs(rawWidth);
            height = Math.Abs(rawHeight);
            return width > 0 && height > 0;
        }

        return false;
    }

    /// <summary>
    /// Each side and the product must fit. For example, 32768×2000 = 65,536,000 exceeds 50,000,000
    /// and is refused even though both sides are within range.
    /// </summary>
    private static bool HasSafeDimensions(int width, int height) =>
        width > 0 && height > 0 && width <= MaxImageDimension && height <= MaxImageDimension &&
        width * (long)height <= MaxDecodedPixelCount;

    // Reads stored dimensions without allocating or retaining decoded bitmap pixels. The
    // segment bounds are checked before every read.
    private static bool TryReadJpegDimensions(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Scanning starts just after the two-byte start marker.
        var index = 2;
        while (index + 4 <= bytes.Length)
        {
            if (bytes[index] != 0xFF)
            {
                index++;
                continue;
            }
            while (index < bytes.Length && bytes[index] == 0xFF) index++;
            if (index >= bytes.Length) return false;
            var marker = bytes[index++];
            // Start, end and RST0–RST7 markers carry no length field, so scanning continues
            // directly after them.
            if (marker is 0xD8 or 0xD9 || marker >= 0xD0 && marker <= 0xD7) continue;
            if (index + 2 > bytes.Length) return false;
            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index, 2));
            // The segment length includes its own two bytes, so a value below 2 is malformed.
            if (length < 2 || index + length > bytes.Length) return false;
            // These are the frame-header markers, excluding C4, C8 and CC. The payload holds the
            // length (2 bytes), precision (1), height (2) and width (2), which is why height is
            // read at index+3, width at index+5, and the length must be at least 7.
            if (marker is 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7 or
                0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF)
            {
                if (length < 7) return false;
                height = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 3, 2));
                width = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 5, 2));
                return true;
            }
            // index still points at the length field, so adding the length lands on the next
            // marker.
            index += length;
        }
        return false;
    }
}
