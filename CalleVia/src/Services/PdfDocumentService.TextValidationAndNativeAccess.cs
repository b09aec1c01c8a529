/*
 * Validates user-supplied edit input, reads and writes PDF text objects and page boxes through
 * PDFium, and scans raw PDF bytes for name tokens that mark active content. It also guards saving:
 * a file is identified by its SHA-256 hash and length before and after the write, so changes made
 * by other processes surface as PdfExternalChangeException. Instance members share the configured
 * _limits, and the open native documents are kept in _nativeDocuments keyed by Guid. The Read*
 * helpers for object properties collect problems in a caller-supplied reasons list and return a
 * fallback value instead of throwing, so one pass can report every defect of a text object.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using CalleVia.Models;
using PDFiumCore;
using static PDFiumCore.fpdfview;
using static PDFiumCore.fpdf_edit;
using static PDFiumCore.fpdf_text;
using static PDFiumCore.fpdf_ppo;
using static PDFiumCore.fpdf_transformpage;
using static PDFiumCore.fpdf_formfill;
using static PDFiumCore.fpdf_annot;
using static PDFiumCore.fpdf_save;

namespace CalleVia.Services;

public sealed partial class PdfDocumentService : IAsyncDisposable
{
    /// <summary>
    /// Names accepted as FontName for added text: twelve of the standard PDF Type 1 font names. The
    /// comparison is ordinal, so "helvetica" or "Helvetica " is rejected.
    /// </summary>
    private static readonly HashSet<string> StandardFonts = new(StringComparer.Ordinal)
    {
        "Courier",
        "Courier-Bold",
        "Courier-BoldOblique",
        "Courier-Oblique",
        "Helvetica",
        "Helvetica-Bold",
        "Helvetica-BoldOblique",
        "Helvetica-Oblique",
        "Times-Bold",
        "Times-BoldItalic",
        "Times-Italic",
        "Times-Roman",
    };

    /// <summary>
    /// Maps each of the same twelve names to a TrueType file name, so every font that passes
    /// ValidateAddedText has an entry here.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> UnicodeFontFiles =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Courier"] = "cour.ttf",
            ["Courier-Bold"] = "courbd.ttf",
            ["Courier-BoldOblique"] = "courbi.ttf",
            ["Courier-Oblique"] = "couri.ttf",
            ["Helvetica"] = "arial.ttf",
            ["Helvetica-Bold"] = "arialbd.ttf",
            ["Helvetica-BoldOblique"] = "arialbi.ttf",
            ["Helvetica-Oblique"] = "ariali.ttf",
            ["Times-Bold"] = "timesbd.ttf",
            ["Times-BoldItalic"] = "timesbi.ttf",
            ["Times-Italic"] = "timesi.ttf",
            ["Times-Roman"] = "times.ttf",
        };

    /// <summary>
    /// Accepts multi-line block text made of well-formed Unicode; only line feeds, carriage returns and tabs
    /// are allowed among control characters.
    /// </summary>
    private void ValidateBlockReplacementText(string text)
    {
        // The limit below is counted in UTF-16 code units, so a character outside the Basic
        // Multilingual Plane uses two of them.
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > _limits.MaxTextCharactersPerBlock)
        {
            throw new ArgumentException("Replacement PDF block text exceeds the configured text limit.");
        }

        ReadOnlySpan<char> remaining = text.AsSpan();
        while (!remaining.IsEmpty)
        {
            // A lone surrogate yields InvalidData, and a high surrogate at the end yields
            // NeedMoreData; both are rejected. The consumed check ensures the slice always
            // advances, so the loop cannot spin.
            if (Rune.DecodeFromUtf16(remaining, out Rune rune, out int consumed) != OperationStatus.Done
                || consumed <= 0)
            {
                throw new ArgumentException("Replacement PDF block text contains malformed Unicode.");
            }

            UnicodeCategory category = Rune.GetUnicodeCategory(rune);
            // U+2028 and U+2029 are rejected even though LF, CR and tab pass. Any other Cc
            // character, such as NUL or ESC, is also refused.
            if (category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                || (category == UnicodeCategory.Control && rune.Value is not ('\n' or '\r' or '\t')))
            {
                throw new ArgumentException("Replacement PDF block text contains unsupported control characters.");
            }

            remaining = remaining.Slice(consumed);
        }

        // Runs only after every rune has decoded, so the shaping check never sees malformed
        // UTF-16.
        PdfTextShapingSafety.EnsureSimpleShaping(text);
    }

    private static void ValidateObjectTarget(int objectIndex, string expectedFingerprint)
    {
        // Only the lower bound is checked here; whether the index exists on the page is left to
        // the caller.
        if (objectIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(objectIndex));
        }

        // Exactly 64 hex digits, the length of a SHA-256 digest in hex. Uri.IsHexDigit accepts
        // both cases, so "AB…" and "ab…" both pass.
        if (string.IsNullOrWhiteSpace(expectedFingerprint)
            || expectedFingerprint.Length != 64
            || expectedFingerprint.Any(static character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException("A PDF text edit requires a valid SHA-256 object fingerprint.");
        }
    }

    private static void ValidateReplacementText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Unlike block text, this path rejects tab, LF and CR as well, because
        // IsWellFormedSingleLineText refuses every Control rune.
        if (text.Length == 0 || text.Length > MaximumTextLength || !IsWellFormedSingleLineText(text))
        {
            throw new ArgumentException(
                "Replacement PDF text must be non-empty, bounded, valid Unicode, and single-line.");
        }

        PdfTextShapingSafety.EnsureSimpleShaping(text);
    }

    private void ValidateAddedText(PdfAddTextOperation operation)
    {
        ValidateReplacementText(operation.Text);
        float fontSize = operation.FontSize;
        double horizontalScale = operation.HorizontalScale;
        // Bounds are inclusive: a font size of 1 or 500 passes and 500.5 fails. The origin only
        // has to be finite, not inside the page. A null MaximumWidthPoints skips the width checks,
        // while a value must lie in (0, MaxPageDimensionPoints].
        if (fontSize is < 1f or > 500f
            || !double.IsFinite(operation.Origin.X)
            || !double.IsFinite(operation.Origin.Y)
            || !double.IsFinite(horizontalScale)
            || horizontalScale is < MinimumHorizontalTextScale or > MaximumHorizontalTextScale
            || (operation.MaximumWidthPoints is double maximumWidth
                && (!double.IsFinite(maximumWidth)
                    || maximumWidth <= 0d
                    || maximumWidth > _limits.MaxPageDimensionPoints))
            || !StandardFonts.Contains(operation.FontName))
        {
            throw new ArgumentException(
                "Added PDF text must use bounded single-line Unicode, a finite size and origin, a safe horizontal scale, an optional bounded maximum width, and a supported PDF font style.");
        }

        // Glyph coverage is checked against the Unicode font file only when an embedded font will
        // be used. For example, "café" (é is 233) does not need one, but "€" (8364) does.
        if (operation.ForceEmbeddedFont || RequiresEmbeddedUnicodeFont(operation.Text))
        {
            ValidateUnicodeGlyphCoverage(GetUnicodeFontAsset(operation.FontName), operation.Text);
        }
    }

    /// <summary>
    /// Tests UTF-16 code units, so any surrogate half (0xD800 and above) also counts, and every
    /// astral character therefore requires embedding.
    /// </summary>
    private static bool RequiresEmbeddedUnicodeFont(string text)
    {
        return text.Any(static character => character > 255);
    }

    private static bool IsWellFormedSingleLineText(string text)
    {
        ReadOnlySpan<char> remaining = text.AsSpan();
        while (!remaining.IsEmpty)
        {
            if (Rune.DecodeFromUtf16(remaining, out Rune rune, out int consumed) != OperationStatus.Done
                || consumed <= 0)
            {
                return false;
            }

            // Rejects every Cc character, including tab, LF and CR, along with the Unicode line
            // and paragraph separators.
            if (Rune.GetUnicodeCategory(rune) is UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Control)
            {
                return false;
            }

            remaining = remaining.Slice(consumed);
        }

        return true;
    }

    private static bool ContainsPoint(PdfRectangle page, double x, double y)
    {
        // Edges are inclusive, so a point exactly on the page border counts as inside.
        return x >= page.Left && x <= page.Right && y >= page.Bottom && y <= page.Top;
    }

    /// <summary>
    /// Allows one full page width or height of margin on each side. For a 0..612 × 0..792 page, x
    /// may range from -612 to 1224 and y from -792 to 1584.
    /// </summary>
    private static bool IsPointWithinExtendedPage(PdfRectangle page, double x, double y)
    {
        return x >= page.Left - page.Width
            && x <= page.Right + page.Width
            && y >= page.Bottom - page.Height
            && y <= page.Top + page.Height;
    }

    private static bool ContainsRectangle(PdfRectangle page, PdfRectangle rectangle)
    {
        // Inclusive on all four sides. The rectangle is assumed to be normalized already, as
        // NormalizeRectangle produces.
        return rectangle.Left >= page.Left
            && rectangle.Right <= page.Right
            && rectangle.Bottom >= page.Bottom
            && rectangle.Top <= page.Top;
    }

    /// <summary>
    /// Groups operations by (page, source object index) and keeps their arrival order within each
    /// group. Add-text operations throw in GetSourceObjectIndex, so only replace, move and delete
    /// may be passed.
    /// </summary>
    private static void AddObjectOperation(
        IDictionary<(Guid PageId, int ObjectIndex), List<PdfPageEditOperation>> operations,
        PdfPageEditOperation operation)
    {
        (Guid, int) key = (operation.PageId, GetSourceObjectIndex(operation));
        if (!operations.TryGetValue(key, out List<PdfPageEditOperation>? objectOperations))
        {
            objectOperations = [];
            operations.Add(key, objectOperations);
        }

        objectOperations.Add(operation);
    }

    private static int GetSourceObjectIndex(PdfPageEditOperation operation)
    {
        // The three cases here must stay in step with GetExpectedFingerprint, so that every
        // grouped operation also has a fingerprint.
        return operation switch
        {
            PdfReplaceTextOperation replacement => replacement.SourceObjectIndex,
            PdfMoveTextOperation move => move.SourceObjectIndex,
            PdfDeleteTextOperation deletion => deletion.SourceObjectIndex,
            _ => throw new ArgumentException(
                "The operation does not target a source PDF object.",
                nameof(operation)),
        };
    }

    private static string GetExpectedFingerprint(PdfPageEditOperation operation)
    {
        return operation switch
        {
            PdfReplaceTextOperation replacement => replacement.ExpectedObjectFingerprint,
            PdfMoveTextOperation move => move.ExpectedObjectFingerprint,
            PdfDeleteTextOperation deletion => deletion.ExpectedObjectFingerprint,
            _ => throw new ArgumentException(
                "The operation does not target a source PDF object.",
                nameof(operation)),
        };
    }

    private async ValueTask ReleaseNativeDocumentAsync(Guid nativeDocumentId)
    {
        // Removal and disposal run inside the dispatcher delegate. The constant true only
        // satisfies the delegate's result type, and the default token makes the release
        // uncancellable.
        await _dispatcher.InvokeAsync(_ =>
        {
            // Removing before disposing means that a second release of the same id finds nothing
            // and does nothing.
            if (_nativeDocuments.Remove(nativeDocumentId, out NativeDocument? document))
            {
                document.Dispose();
            }

            return true;
        }, default).ConfigureAwait(false);
    }

    private NativeDocument GetNativeDocument(Guid nativeDocumentId)
    {
        // Both an unknown id and one already released surface as ObjectDisposedException.
        if (!_nativeDocuments.TryGetValue(nativeDocumentId, out NativeDocument? document))
        {
            throw new ObjectDisposedException("PdfDocumentOpenResult");
        }

        return document;
    }

    private static async Task<DestinationBaseline> CaptureDestinationBaselineAsync(
        PdfDocumentOpenResult document,
        string destination,
        CancellationToken cancellationToken)
    {
        // A missing destination records Exists = false with no hash and zero length.
        // EnsureDestinationUnchangedAsync then requires the destination to still be absent.
        if (!File.Exists(destination))
        {
            return new DestinationBaseline(false, null, 0L);
        }

        (string sha256Hex, long length) = await ReadFileIdentityAsync(destination, cancellationToken)
            .ConfigureAwait(false);
        // Only overwriting the source file is compared with the hash taken when it was opened.
        // Another existing file simply has its current identity recorded. The comparison ignores
        // case because Convert.ToHexString yields upper case.
        if (PathsEqual(destination, document.SourcePath)
            && !string.Equals(sha256Hex, document.ExpectedDiskSha256Hex, StringComparison.OrdinalIgnoreCase))
        {
            throw new PdfExternalChangeException(
                "The source PDF changed outside CalleVia. Save a copy or reopen it first.");
        }

        return new DestinationBaseline(true, sha256Hex, length);
    }

    private static async Task EnsureDestinationUnchangedAsync(
        string destination,
        DestinationBaseline baseline,
        CancellationToken cancellationToken)
    {
        // Three outcomes: the file appeared although it was absent before, the file vanished
        // although it existed, or both exist and the length or hash differs. Each of these throws.
        if (!baseline.Exists)
        {
            if (File.Exists(destination))
            {
                throw new PdfExternalChangeException(
                    "The selected PDF destination was created by another process while saving.");
            }

            return;
        }

        if (!File.Exists(destination))
        {
            throw new PdfExternalChangeException("The selected PDF destination was removed while saving.");
        }

        (string sha256Hex, long length) = await ReadFileIdentityAsync(destination, cancellationToken)
            .ConfigureAwait(false);
        // Length is compared first because it is already read, but the hash must also match; two
        // files of equal length but different content still fail.
        if (length != baseline.Length
            || !string.Equals(sha256Hex, baseline.Sha256Hex, StringComparison.OrdinalIgnoreCase))
        {
            throw new PdfExternalChangeException(
                "The selected PDF destination changed while CalleVia was saving.");
        }
    }

    private static async Task<(string Sha256Hex, long Length)> ReadFileIdentityAsync(
        string path,
        CancellationToken cancellationToken)
    {
        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65_536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The length is taken before hashing. FileShare.Read lets others read but not write while
        // the stream is open.
        long length = stream.Length;
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return (Convert.ToHexString(hash), length);
    }

    private static async Task<byte[]> ReadBoundedFileAsync(
        string path,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65_536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // An empty file is rejected with the same size-limit message. The int.MaxValue bound keeps
        // the cast below from overflowing.
        if (stream.Length <= 0 || stream.Length > maximumBytes || stream.Length > int.MaxValue)
        {
            throw new PdfDocumentSecurityException(
                $"The PDF exceeds the {maximumBytes:N0}-byte source-file limit.");
        }

        byte[] bytes = GC.AllocateUninitializedArray<byte>(checked((int)stream.Length));
        // Throws EndOfStreamException if the file turns out shorter than the length read above.
        await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        return bytes;
    }

    private static string ReadTextObject(FpdfPageobjectT pageObject, FpdfTextpageT textPage)
    {
        ushort probe = 0;
        // The first call passes a zero buffer length to learn the size in bytes the text needs.
        ulong byteLength = FPDFTextObjGetText(pageObject, textPage, ref probe, 0);
        // Fewer than 2 bytes cannot hold even a UTF-16 terminator. 65,538 bytes is 32,768
        // characters plus the terminator.
        if (byteLength < 2 || byteLength > 65_538)
        {
            return string.Empty;
        }

        // Rounds an odd byte count up to whole UTF-16 units; for example, 7 bytes become 4 units.
        ushort[] buffer = new ushort[checked((int)((byteLength + 1) / 2))];
        ref ushort first = ref MemoryMarshal.GetArrayDataReference(buffer);
        if (FPDFTextObjGetText(pageObject, textPage, ref first, byteLength) == 0)
        {
            return string.Empty;
        }

        // Decodes as UTF-16 little-endian and drops the trailing NUL terminator.
        return Encoding.Unicode.GetString(MemoryMarshal.AsBytes(buffer.AsSpan())).TrimEnd('\0');
    }

    private static string ReadPageText(FpdfPageT page)
    {
        // The text page must be closed in the finally block below, because every path after a
        // successful load returns from inside the try.
        FpdfTextpageT textPage = FPDFTextLoadPage(page);
        if (textPage is null)
        {
            return string.Empty;
        }

        try
        {
            int characterCount = FPDFTextCountChars(textPage);
            if (characterCount <= 0 || characterCount > 1_638_400)
            {
                return string.Empty;
            }

            // One extra unit leaves room for the terminator the native call may write after the
            // counted characters.
            ushort[] buffer = new ushort[characterCount + 1];
            ref ushort first = ref MemoryMarshal.GetArrayDataReference(buffer);
            // written is treated as a count of UTF-16 units. A zero or negative result yields an
            // empty string, and any trailing NULs are trimmed.
            int written = FPDFTextGetText(textPage, 0, characterCount, ref first);
            return written <= 0
                ? string.Empty
                : Encoding.Unicode.GetString(MemoryMarshal.AsBytes(buffer.AsSpan(0, written))).TrimEnd('\0');
        }
        finally
        {
            FPDFTextClosePage(textPage);
        }
    }

    private static void SetText(FpdfPageobjectT pageObject, string text)
    {
        // Copies the UTF-16 code units unchanged, surrogates included. The extra zero-initialized
        // element acts as the terminator for the native call.
        ushort[] buffer = new ushort[text.Length + 1];
        for (int index = 0; index < text.Length; index++)
        {
            buffer[index] = text[index];
        }

        ref ushort first = ref MemoryMarshal.GetArrayDataReference(buffer);
        if (FPDFTextSetText(pageObject, ref first) == 0)
        {
            throw new PdfDocumentCompatibilityException(
                "The PDF font cannot represent the requested replacement text.");
        }
    }

    /// <summary>
    /// Problems are appended to reasons instead of thrown, and a rectangle is always returned.
    /// </summary>
    private static PdfRectangle ReadObjectBounds(FpdfPageobjectT pageObject, ICollection<string> reasons)
    {
        float left = 0f;
        float bottom = 0f;
        float right = 0f;
        float top = 0f;
        // When the read fails the four values stay zero, so the width check below adds a second
        // reason, "invalid bounds", for the same object.
        if (FPDFPageObjGetBounds(pageObject, ref left, ref bottom, ref right, ref top) == 0)
        {
            reasons.Add("The text object's bounds could not be read.");
        }

        PdfRectangle bounds = NormalizeRectangle(left, bottom, right, top);
        if (!bounds.IsFinite || bounds.Width <= 0d || bounds.Height <= 0d)
        {
            reasons.Add("The text object has invalid bounds.");
        }

        return bounds;
    }

    private static PdfMatrix ReadObjectMatrix(FpdfPageobjectT pageObject, ICollection<string> reasons)
    {
        using FS_MATRIX_ nativeMatrix = new();
        // Failure returns the identity matrix with one reason. A non-finite matrix is still
        // returned, but with its own reason.
        if (FPDFPageObjGetMatrix(pageObject, nativeMatrix) == 0)
        {
            reasons.Add("The text object's transform could not be read.");
            return PdfMatrix.Identity;
        }

        PdfMatrix matrix = new(
            nativeMatrix.A,
            nativeMatrix.B,
            nativeMatrix.C,
            nativeMatrix.D,
            nativeMatrix.E,
            nativeMatrix.F);
        if (!matrix.IsFinite)
        {
            reasons.Add("The text object has a non-finite transform.");
        }

        return matrix;
    }

    private static float ReadFontSize(FpdfPageobjectT pageObject, ICollection<string> reasons)
    {
        float fontSize = 0f;
        // A zero, negative, NaN or infinite size is treated the same as a failed read and reported
        // as 0.
        if (FPDFTextObjGetFontSize(pageObject, ref fontSize) == 0 || !float.IsFinite(fontSize) || fontSize <= 0f)
        {
            reasons.Add("The text object's font size could not be read.");
            return 0f;
        }

        return fontSize;
    }

    private static unsafe string? ReadFontName(FpdfPageobjectT pageObject)
    {
        FpdfFontT font = FPDFTextObjGetFont(pageObject);
        if (font is null)
        {
            return null;
        }

        // Prefers the family name and falls back to the base font name when the family length is 0
        // or over 4,096 bytes. No reason is recorded; a missing name is reported only as null.
        ulong length = FPDFFontGetFamilyName(font, null, 0);
        if (length == 0 || length > 4_096)
        {
            length = FPDFFontGetBaseFontName(font, null, 0);
        }

        if (length == 0 || length > 4_096)
        {
            return null;
        }

        byte[] buffer = new byte[checked((int)length)];
        fixed (byte* pointer = buffer)
        {
            // The write uses the same two getters in the same order. The result is decoded as
            // UTF-8 with trailing NULs removed.
            ulong written = FPDFFontGetFamilyName(font, (sbyte*)pointer, length);
            if (written == 0)
            {
                written = FPDFFontGetBaseFontName(font, (sbyte*)pointer, length);
            }

            if (written == 0)
            {
                return null;
            }
        }

        return Encoding.UTF8.GetString(buffer).TrimEnd('\0');
    }

    private static PdfColor ReadFillColor(FpdfPageobjectT pageObject, ICollection<string> reasons)
    {
        uint red = 0;
        uint green = 0;
        uint blue = 0;
        uint alpha = 0;
        // A channel above 255 is treated like a failed read, so the byte casts below never
        // truncate. The fallback is PdfColor.Black, with a reason recorded.
        if (FPDFPageObjGetFillColor(pageObject, ref red, ref green, ref blue, ref alpha) == 0
            || red > 255
            || green > 255
            || blue > 255
            || alpha > 255)
        {
            reasons.Add("The text object's fill color could not be read.");
            return PdfColor.Black;
        }

        return new PdfColor((byte)red, (byte)green, (byte)blue, (byte)alpha);
    }

    private static void SetObjectMatrix(FpdfPageobjectT pageObject, PdfMatrix matrix)
    {
        using FS_MATRIX_ nativeMatrix = new()
        {
            A = (float)matrix.A,
            B = (float)matrix.B,
            C = (float)matrix.C,
            D = (float)matrix.D,
            E = (float)matrix.E,
            F = (float)matrix.F,
        };
        if (FPDFPageObjSetMatrix(pageObject, nativeMatrix) == 0)
        {
            throw new PdfDocumentCompatibilityException("The PDF text transform could not be applied.");
        }
    }

    /// <summary>
    /// Uses an absolute tolerance of 1e-5 on each of the six components. For example, E values of
    /// 100.000004 and 100 compare equal.
    /// </summary>
    private static bool MatricesNearlyEqual(PdfMatrix first, PdfMatrix second)
    {
        return Math.Abs(first.A - second.A) <= 1e-5
            && Math.Abs(first.B - second.B) <= 1e-5
            && Math.Abs(first.C - second.C) <= 1e-5
            && Math.Abs(first.D - second.D) <= 1e-5
            && Math.Abs(first.E - second.E) <= 1e-5
            && Math.Abs(first.F - second.F) <= 1e-5;
    }

    private PdfRectangle GetBoundingBox(FpdfPageT page)
    {
        using FS_RECTF_ rectangle = new();
        // When PDFium cannot report the bounding box, the fallback is a rectangle anchored at the
        // origin with the page's width and height.
        if (FPDF_GetPageBoundingBox(page, rectangle) != 0)
        {
            return NormalizeRectangle(rectangle.Left, rectangle.Bottom, rectangle.Right, rectangle.Top);
        }

        float width = FPDF_GetPageWidthF(page);
        float height = FPDF_GetPageHeightF(page);
        return new PdfRectangle(0d, 0d, width, height);
    }

    private static PdfRectangle GetMediaBox(FpdfPageT page, PdfRectangle fallback)
    {
        float left = 0f;
        float bottom = 0f;
        float right = 0f;
        float top = 0f;
        // The caller supplies the fallback used when the page has no readable media box. A box
        // read with inverted corners is normalized.
        if (FPDFPageGetMediaBox(page, ref left, ref bottom, ref right, ref top) == 0)
        {
            return fallback;
        }

        return NormalizeRectangle(left, bottom, right, top);
    }

    private static PdfRectangle GetCropBox(FpdfPageT page, PdfRectangle fallback)
    {
        float left = 0f;
        float bottom = 0f;
        float right = 0f;
        float top = 0f;
        // Same pattern as the media box: the caller's fallback is returned when the crop box
        // cannot be read.
        if (FPDFPageGetCropBox(page, ref left, ref bottom, ref right, ref top) == 0)
        {
            return fallback;
        }

        return NormalizeRectangle(left, bottom, right, top);
    }

    private void ValidatePageBox(PdfRectangle box, int pageIndex, string name)
    {
        // The page number in the message is one-based, so pageIndex 0 is reported as page 1.
        if (!box.IsFinite
            || box.Width <= 0d
            || box.Height <= 0d
            || box.Width > _limits.MaxPageDimensionPoints
            || box.Height > _limits.MaxPageDimensionPoints)
        {
            throw new PdfDocumentSecurityException(
                $"PDF page {pageIndex + 1} has an invalid or oversized {name} box.");
        }
    }

    private void ValidateRenderRequest(PdfPageDescriptor page, PdfRenderRequest request)
    {
        // The width range is inclusive: 1 to 32,768 pixels.
        if (request.PixelWidth <= 0 || request.PixelWidth > 32_768)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                "PDF render width must be in the 1-32,768 range.");
        }

        // Height follows the page aspect ratio. For example, a 612 × 792 page at width 1000 gives
        // ceil(1294.1) = 1295, so 1,295,000 pixels are checked against the limit.
        int pixelHeight = CalculatePixelHeight(page, request.PixelWidth);
        // The widening to long keeps the product from overflowing int when both dimensions are
        // large.
        if ((long)request.PixelWidth * pixelHeight > _limits.MaxRenderedPixels)
        {
            throw new PdfDocumentSecurityException(
                $"The requested PDF render exceeds the {_limits.MaxRenderedPixels:N0}-pixel safety limit.");
        }
    }

    private static int CalculatePixelHeight(PdfPageDescriptor page, int pixelWidth)
    {
        if (page.DisplayWidth <= 0d || page.DisplayHeight <= 0d)
        {
            throw new InvalidDataException("The PDF page has invalid display dimensions.");
        }

        // Computed in double because the display dimensions are doubles. Math.Max keeps at least
        // one row, and the checked cast throws OverflowException if the height exceeds int.
        return Math.Max(1, checked((int)Math.Ceiling(pixelWidth * page.DisplayHeight / page.DisplayWidth)));
    }

    private static void EnsureUnencrypted(FpdfDocumentT document)
    {
        // PDFium returns -1 when the document has no security handler, so any revision of zero or
        // more is rejected.
        if (FPDF_GetSecurityHandlerRevision(document) >= 0)
        {
            throw new PdfDocumentSecurityException(
                "Encrypted or password-protected PDFs are not supported in this release.");
        }
    }

    private static PdfRectangle NormalizeRectangle(double left, double bottom, double right, double top)
    {
        // Swaps corners as needed; for example, (10, 50, 0, 20) becomes left 0, bottom 20, right
        // 10, top 50.
        return new PdfRectangle(
            Math.Min(left, right),
            Math.Min(bottom, top),
            Math.Max(left, right),
            Math.Max(bottom, top));
    }

    internal static bool ContainsPdfNameToken(ReadOnlySpan<byte> bytes, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Scans raw bytes without any PDF parsing, so a name inside a string literal, comment or
        // stream data also matches.
        for (int index = 0; index < bytes.Length; index++)
        {
            if (bytes[index] != (byte)'/')
            {
                continue;
            }

            // The name runs to the next delimiter, which may be the following '/'. For example,
            // "/JavaScriptX" does not match "JavaScript".
            int end = index + 1;
            while (end < bytes.Length && !IsPdfDelimiter(bytes[end]))
            {
                end++;
            }

            int start = index + 1;
            if (PdfNameEquals(bytes.Slice(start, end - start), name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Performs the same raw scan as ContainsPdfNameToken, but ORs a flag for each recognized name
    /// into one result. A name that appears many times sets its flag only once.
    /// </summary>
    private static PdfActiveContent InspectRawActiveContent(ReadOnlySpan<byte> bytes)
    {
        PdfActiveContent activeContent = PdfActiveContent.None;
        for (int index = 0; index < bytes.Length; index++)
        {
            if (bytes[index] != (byte)'/')
            {
                continue;
            }

            int end = index + 1;
            while (end < bytes.Length && !IsPdfDelimiter(bytes[end]))
            {
                end++;
            }

            int start = index + 1;
            ReadOnlySpan<byte> name = bytes.Slice(start, end - start);
            if (PdfNameEquals(name, "JavaScript"))
            {
                activeContent |= PdfActiveContent.JavaScript;
            }
            else if (PdfNameEquals(name, "EmbeddedFiles"))
            {
                activeContent |= PdfActiveContent.Attachments;
            }
            else if (PdfNameEquals(name, "XFA"))
            {
                activeContent |= PdfActiveContent.Xfa;
            }
            else if (PdfNameEquals(name, "OpenAction"))
            {
                activeContent |= PdfActiveContent.OpenAction;
            }
            else if (PdfNameEquals(name, "AA"))
            {
                activeContent |= PdfActiveContent.AdditionalActions;
            }
            else if (PdfNameEquals(name, "Launch"))
            {
                activeContent |= PdfActiveContent.LaunchActions;
            }
            else if (PdfNameEquals(name, "RichMedia"))
            {
                activeContent |= PdfActiveContent.RichMedia;
            }
            else if (PdfNameEquals(name, "3D"))
            {
                activeContent |= PdfActiveContent.ThreeDimensionalContent;
            }
            else if (PdfNameEquals(name, "ObjStm"))
            {
                activeContent |= PdfActiveContent.CompressedObjectStreams;
            }

            // Jumps to the last name byte so the loop's increment lands on the delimiter. In
            // "/AA/JS", end is 3, index becomes 2, and the next pass starts on the second '/'.
            index = Math.Max(index, end - 1);
        }

        return activeContent;
    }

    /// <summary>Compares a raw PDF name with an expected name, decoding #xx escapes.</summary>
    private static bool PdfNameEquals(ReadOnlySpan<byte> encodedName, string expected)
    {
        // Each expected character is compared as a single byte, so only ASCII expected names can
        // match.
        int expectedIndex = 0;
        for (int index = 0; index < encodedName.Length; index++)
        {
            byte decoded;
            // A '#' is decoded only when two hex digits follow it; otherwise it is compared
            // literally. For example, "Java#53cript" matches "JavaScript", because 0x53 is 'S'.
            if (encodedName[index] == (byte)'#'
                && index + 2 < encodedName.Length
                && TryHex(encodedName[index + 1], out int high)
                && TryHex(encodedName[index + 2], out int low))
            {
                decoded = (byte)((high << 4) | low);
                index += 2;
            }
            else
            {
                decoded = encodedName[index];
            }

            // Fails as soon as the encoded name is longer than expected or any decoded byte
            // differs.
            if (expectedIndex >= expected.Length || decoded != (byte)expected[expectedIndex++])
            {
                return false;
            }
        }

        // A decoded name that is a prefix of the expected one, such as "Java", is rejected here.
        return expectedIndex == expected.Length;
    }

    /// <summary>
    /// Accepts both upper- and lower-case hex digits.
    /// </summary>
    private static bool TryHex(byte value, out int result)
    {
        if (value is >= (byte)'0' and <= (byte)'9')
        {
            result = value - '0';
            return true;
        }

        if (value is >= (byte)'A' and <= (byte)'F')
        {
            result = value - 'A' + 10;
            return true;
        }

        if (value is >= (byte)'a' and <= (byte)'f')
        {
            result = value - 'a' + 10;
            return true;
        }

        result = 0;
        return false;
    }

    private static bool IsPdfDelimiter(byte value)
    {
        // The six PDF white-space bytes plus the PDF delimiter characters; any of them ends a name
        // token.
        return value is (byte)'\0'
            or (byte)'\t'
            or (byte)'\n'
            or (byte)'\f'
            or (byte)'\r'
            or (byte)' '
            or (byte)'%'
            or (byte)'('
            or (byte)')'
            or (byte)'/'
            or (byte)'<'
            or (byte)'>'
            or (byte)'['
            or (byte)']'
            or (byte)'{'
            or (byte)'}';
    }

    private static int NormalizeRotation(int rotation)
    {
        if (rotation < 0)
        {
            throw new InvalidDataException("The PDF page rotation could not be read.");
        }

        // Maps the value into 0..3; for example, 5 becomes 1 and 4 becomes 0.
        return ((rotation % 4) + 4) % 4;
    }

    private static bool IsReadOnlyFile(string path)
    {
        try
        {
            // A missing file is reported as writable. Errors while reading attributes are reported
            // as read-only.
            return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    private static bool PathsEqual(string first, string second)
    {
        // Relative paths are resolved against the current directory before the ordinal,
        // case-insensitive comparison.
        return string.Equals(
            Path.GetFullPath(first),
            Path.GetFullPath(second),
            StringComparison.OrdinalIgnoreCase);
    }

    private static void ValidateLimits(PdfDocumentLimits limits)
    {
        // The MaxSourceBytes bound matches the int cast in ReadBoundedFileAsync. Blocks per page
        // may not exceed text objects per page, and glyph and per-block character counts have
        // fixed upper bounds.
        if (limits.MaxSourceBytes <= 0
            || limits.MaxSourceBytes > int.MaxValue
            || limits.MaxPageCount <= 0
            || limits.MaxPageDimensionPoints <= 0d
            || limits.MaxRenderedPixels <= 0
            || limits.MaxTextObjectsPerPage <= 0
            || limits.MaxEditOperations <= 0
            || limits.MaxOutputBytes <= 0
            || limits.MaxTextGlyphsPerPage <= 0
            || limits.MaxTextGlyphsPerPage > 2_000_000
            || limits.MaxTextBlocksPerPage <= 0
            || limits.MaxTextBlocksPerPage > limits.MaxTextObjectsPerPage
            || limits.MaxTextCharactersPerBlock <= 0
            || limits.MaxTextCharactersPerBlock > 1_000_000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(limits),
                "Every PDF safety limit must be positive and bounded.");
        }
    }
}
