/*
 * Guards Word package handling with size, count and compression-ratio limits and sets of content
 * types and part class names, and records compatibility issues once per code. A per-document
 * numbering writer turns list settings into numbering ids: it reuses a matching definition when it
 * can and otherwise appends a new single-level one. Unit helpers convert between points, twips,
 * eighth-points and WPF device-independent pixels (96 per inch), and color helpers map between hex
 * strings, frozen WPF brushes and Word highlight names. Attached dependency properties let WPF
 * elements carry the model objects and settings they were built from.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CalleVia.Models;
using Wp = DocumentFormat.OpenXml.Wordprocessing;

namespace CalleVia.Services;

/// <summary>
/// Dedicated OOXML package boundary for Word files. WPF remains solely the renderer/editing
/// surface; the Open XML SDK owns the lossless package graph.
/// </summary>
public sealed partial class WordDocumentService
{
    /// <summary>
    /// Image content types, compared case-insensitively, so "IMAGE/PNG" matches "image/png".
    /// </summary>
    private static readonly HashSet<string> RasterContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/png",
        "image/jpeg",
        "image/gif",
        "image/bmp"
    };

    /// <summary>
    /// Open XML SDK part class names, taken with nameof so a renamed SDK type fails to compile
    /// instead of silently never matching; compared ordinally against type names.
    /// </summary>
    private static readonly HashSet<string> UnsafePartTypeNames = new(StringComparer.Ordinal)
    {
        nameof(AlternativeFormatImportPart),
        nameof(EmbeddedControlPersistenceBinaryDataPart),
        nameof(EmbeddedControlPersistencePart),
        nameof(EmbeddedObjectPart),
        nameof(EmbeddedPackagePart),
        nameof(VbaDataPart),
        nameof(VbaProjectPart)
    };

    /// <summary>
    /// Throws unless every byte and entry limit is at least 1 and the compression ratio is strictly
    /// above 1. A ratio of exactly 1.0 is rejected even though it is positive.
    /// </summary>
    private static void ValidateLimits(WordDocumentLimits limits)
    {
        if (limits.MaxPackageBytes <= 0 ||
            limits.MaxEntryCount <= 0 ||
            limits.MaxExpandedBytes <= 0 ||
            limits.MaxXmlPartBytes <= 0 ||
            limits.MaxBinaryPartBytes <= 0 ||
            limits.MaxCompressionRatio <= 1d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(limits),
                "Word package safety limits must all be positive.");
        }
    }

    /// <summary>
    /// Holds the set of entry names gathered from a package before it is opened.
    /// </summary>
    private sealed record PackagePreflight(IReadOnlySet<string> EntryNames);

    private sealed partial record PreparedSave(
        byte[] PackageBytes,
        byte[] Sha256,
        DateTime LastWriteTimeUtc,
        WordDocumentGraph Graph,
        WordCompatibilityReport Compatibility);

    /// <summary>
    /// Gathers compatibility issues with one entry per code, kept in first-seen order.
    /// </summary>
    private sealed class IssueCollector
    {
        private readonly List<WordCompatibilityIssue> _issues = new();
        private readonly HashSet<string> _codes = new(StringComparer.Ordinal);

        public int Count => _issues.Count;

        public void Add(
            string code,
            string message,
            WordCompatibilityIssueSeverity severity = WordCompatibilityIssueSeverity.LossRisk)
        {
            // A repeated code is ignored, even if its message or severity differs, so the first
            // report wins and Count counts distinct codes.
            if (_codes.Add(code))
            {
                _issues.Add(new WordCompatibilityIssue(code, message, severity));
            }
        }

        /// <summary>
        /// Returns a copy, so later Add calls do not change arrays already handed out.
        /// </summary>
        public IReadOnlyList<WordCompatibilityIssue> ToArray() => _issues.ToArray();
    }

    /// <summary>
    /// Maps list settings to numbering instance ids for one main document part. Its cache spans
    /// every call on the same writer, so lists with equal kind and start share one definition.
    /// </summary>
    private sealed class NumberingWriter
    {
        private readonly MainDocumentPart _mainPart;
        /// <summary>
        /// Keys use the clamped start number, so starts 0 and 1 share an entry.
        /// </summary>
        private readonly Dictionary<(WordListMarkerKind Kind, int Start), int> _numberingIdsByKey = new();

        public NumberingWriter(MainDocumentPart mainPart)
        {
            _mainPart = mainPart;
        }

        public int GetNumberingId(WordListInfo list)
        {
            var numbering = _mainPart.NumberingDefinitionsPart?.Numbering;
            // Start numbers below 1 are raised to 1; a list starting at -3 is keyed and written as
            // starting at 1.
            var key = (Kind: list.MarkerKind, Start: Math.Max(1, list.StartNumber));
            // A source id is kept only if it still resolves to an editable definition of the same
            // kind and start. This check runs before the cache and is not cached itself.
            if (list.SourceNumberingId is { } sourceId &&
                TryResolveCanonicalNumbering(numbering, sourceId, key, out _))
            {
                return sourceId;
            }

            if (_numberingIdsByKey.TryGetValue(key, out var existingId))
            {
                return existingId;
            }

            if (numbering is not null)
            {
                // Scans instances in document order and caches the first one that matches, so
                // later calls for the same key skip the scan.
                foreach (var instance in numbering.Elements<NumberingInstance>())
                {
                    if (instance.NumberID?.Value is { } candidateId &&
                        TryResolveCanonicalNumbering(
                            numbering,
                            candidateId,
                            key,
                            out _))
                    {
                        _numberingIdsByKey[key] = candidateId;
                        return candidateId;
                    }
                }
            }

            // Only now is a numbering part created, so reading and reuse never add an empty part
            // to the package.
            var part = _mainPart.NumberingDefinitionsPart
                ?? _mainPart.AddNewPart<NumberingDefinitionsPart>();
            part.Numbering ??= new Numbering();
            numbering = part.Numbering;

            // New ids are one above the largest existing id, treating a missing id as 0. Abstract
            // ids 0 and 3 give 4, and an empty numbering gives 1. The same rule applies to
            // instance ids.
            var abstractId = numbering.Elements<AbstractNum>()
                .Select(item => item.AbstractNumberId?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
            var instanceId = numbering.Elements<NumberingInstance>()
                .Select(item => item.NumberID?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;

            // Single level 0 indented 720 twips (48 DIPs) with a 360-twip hanging marker. Bullets
            // use a bullet format and glyph; every other kind is written as decimal with "%1.".
            var level = new Level(
                new StartNumberingValue { Val = key.Start },
                new NumberingFormat
                {
                    Val = key.Kind == WordListMarkerKind.Bullet
                        ? NumberFormatValues.Bullet
                        : NumberFormatValues.Decimal
                },
                new LevelText { Val = key.Kind == WordListMarkerKind.Bullet ? "•" : "%1." },
                new LevelJustification { Val = LevelJustificationValues.Left },
                new PreviousParagraphProperties(new Indentation { Left = "720", Hanging = "360" }))
            {
                LevelIndex = 0
            };

            if (key.Kind == WordListMarkerKind.Bullet)
            {
                level.Append(new NumberingSymbolRunProperties(new RunFonts
                {
                    Ascii = "Symbol",
                    HighAnsi = "Symbol"
                }));
            }

            var abstractNum = new AbstractNum(
                new MultiLevelType { Val = MultiLevelValues.SingleLevel },
                level)
            {
                AbstractNumberId = abstractId
            };

            // The numbering schema requires all abstractNum elements before any num element, so
            // the new definition goes ahead of the first instance rather than at the end.
            var firstInstance = numbering.Elements<NumberingInstance>().FirstOrDefault();
            if (firstInstance is null)
            {
                numbering.Append(abstractNum);
            }
            else
            {
                numbering.InsertBefore(abstractNum, firstInstance);
            }

            numbering.Append(new NumberingInstance(new AbstractNumId { Val = abstractId })
            {
                NumberID = instanceId
            });

            _numberingIdsByKey[key] = instanceId;
            return instanceId;
        }

        /// <summary>
        /// Finds the instance with numberId, then its abstract definition, then that definition's
        /// level 0. It succeeds only when the level's format maps to the expected kind and its
        /// start equals the expected start. The shared canonical-editability check must also pass.
        /// Formats other than bullet or decimal map to no kind and fail. A null numbering or an
        /// unknown id also fails.
        /// </summary>
        private static bool TryResolveCanonicalNumbering(
            Numbering? numbering,
            int numberId,
            (WordListMarkerKind Kind, int Start) expected,
            out NumberingInstance? resolved)
        {
            resolved = numbering?.Elements<NumberingInstance>()
                .FirstOrDefault(item => item.NumberID?.Value == numberId);
            int? abstractId = resolved?.AbstractNumId?.Val?.Value;
            var abstractNum = numbering?.Elements<AbstractNum>()
                .FirstOrDefault(item => item.AbstractNumberId?.Value == abstractId);
            var level = abstractNum?.Elements<Level>()
                .FirstOrDefault(item => item.LevelIndex?.Value == 0);
            var format = level?.NumberingFormat?.Val?.Value;
            var kind = format == NumberFormatValues.Bullet ? WordListMarkerKind.Bullet
                : format == NumberFormatValues.Decimal ? WordListMarkerKind.Decimal
                : (WordListMarkerKind?)null;
            return kind == expected.Kind &&
                level?.StartNumberingValue?.Val?.Value == expected.Start &&
                format is not null &&
                IsCanonicalEditableNumbering(resolved, abstractNum, level, format.Value);
        }
    }

    /// <summary>
    /// Levels 1 to 5 get decreasing sizes; 0, negatives and 6 or above all fall to 13.
    /// </summary>
    private static double HeadingFontSize(int level)
    {
        return level switch
        {
            1 => 32,
            2 => 26,
            3 => 22,
            4 => 18,
            5 => 15,
            _ => 13
        };
    }

    private static double PointsToDips(double points)
    {
        // 72 points and 96 DIPs are both one inch; 12 pt gives 16 DIPs.
        return points * 96d / 72d;
    }

    private static double TwipsToDips(int twips)
    {
        // 1440 twips per inch divided by 96 DIPs gives 15; 720 twips gives 48 DIPs.
        return twips / 15d;
    }

    private static double BorderEighthPointsToDips(uint eighthPoints)
    {
        // One eighth-point is 1/8 × 96/72 = 1/6 DIP; 12 eighth-points (1.5 pt) give 2 DIPs.
        return eighthPoints / 6d;
    }

    private static double DipsToPoints(double dips)
    {
        return dips * 72d / 96d;
    }

    /// <summary>
    /// If the displayed value still equals the source (null counts as 0) within 0.001 DIP, the
    /// source is returned unchanged. This keeps null as null and avoids round-trip drift. With
    /// source 11 pt and 14.6667 DIPs, it returns exactly 11. With 16 DIPs, it returns 12.
    /// </summary>
    private static double? PreserveNullablePointValue(double directValueDips, double? sourcePoints)
    {
        var sourceDips = PointsToDips(sourcePoints ?? 0);
        if (Math.Abs(directValueDips - sourceDips) < 0.001)
        {
            return sourcePoints;
        }

        return DipsToPoints(directValueDips);
    }

    private static double? DipsToOptionalPoints(double dips)
    {
        // Near-zero values become null so no explicit zero is written.
        return Math.Abs(dips) < 0.001 ? null : DipsToPoints(dips);
    }

    private static string PointsToTwips(double points)
    {
        // Points × 20 rounded away from zero and formatted invariantly. 10.5 pt gives "210" and
        // 0.025 pt gives "1".
        return Math.Round(points * 20, MidpointRounding.AwayFromZero)
            .ToString(CultureInfo.InvariantCulture);
    }

    private static bool TryCreateBrush(string hex, out SolidColorBrush brush)
    {
        // When NormalizeHex yields null, the method returns false with a null brush.
        var normalized = NormalizeHex(hex);
        if (normalized is null)
        {
            brush = null!;
            return false;
        }

        // A six-digit result is made opaque by prepending FF, so the string is always read as
        // AARRGGBB pairs. "0A1B2C" becomes alpha 255, red 10, green 27, blue 44.
        if (normalized.Length == 6)
        {
            normalized = "FF" + normalized;
        }

        var color = System.Windows.Media.Color.FromArgb(
            byte.Parse(normalized.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normalized.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normalized.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normalized.AsSpan(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        brush = new SolidColorBrush(color);
        // A frozen brush is immutable and can be shared across threads and elements.
        brush.Freeze();
        return true;
    }

    private static string ColorToHex(System.Windows.Media.Color color)
    {
        // Opaque colors give six digits and others give eight with alpha first, matching what
        // TryCreateBrush reads. Half-transparent red gives "80FF0000".
        return color.A == 255
            ? $"{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    private static HighlightColorValues? HexToHighlight(string hex)
    {
        // Only exact matches of these sixteen six-digit values map to a highlight; any other
        // value, including an eight-digit form, yields null.
        var normalized = NormalizeHex(hex);
        return normalized switch
        {
            "000000" => HighlightColorValues.Black,
            "0000FF" => HighlightColorValues.Blue,
            "00FFFF" => HighlightColorValues.Cyan,
            "00FF00" => HighlightColorValues.Green,
            "FF00FF" => HighlightColorValues.Magenta,
            "FF0000" => HighlightColorValues.Red,
            "FFFF00" => HighlightColorValues.Yellow,
            "FFFFFF" => HighlightColorValues.White,
            "000080" => HighlightColorValues.DarkBlue,
            "008080" => HighlightColorValues.DarkCyan,
            "008000" => HighlightColorValues.DarkGreen,
            "800080" => HighlightColorValues.DarkMagenta,
            "800000" => HighlightColorValues.DarkRed,
            "808000" => HighlightColorValues.DarkYellow,
            "808080" => HighlightColorValues.DarkGray,
            "C0C0C0" => HighlightColorValues.LightGray,
            _ => null
        };
    }

    /// <summary>
    /// Heading level for an element; when unset it reads 0.
    /// </summary>
    private static readonly DependencyProperty HeadingLevelProperty =
        DependencyProperty.RegisterAttached(
            "HeadingLevel",
            typeof(int),
            typeof(WordDocumentService),
            new PropertyMetadata(0));

    /// <summary>
    /// Break kind for an element; when unset it reads Line.
    /// </summary>
    private static readonly DependencyProperty BreakKindProperty =
        DependencyProperty.RegisterAttached(
            "BreakKind",
            typeof(WordBreakKind),
            typeof(WordDocumentService),
            new PropertyMetadata(WordBreakKind.Line));

    /// <summary>
    /// Each Source* property attaches a model object of its registered type to a WPF element, with
    /// no default, so an unset property reads null.
    /// </summary>
    private static readonly DependencyProperty SourceParagraphProperty =
        DependencyProperty.RegisterAttached(
            "SourceParagraph",
            typeof(WordParagraph),
            typeof(WordDocumentService));

    private static readonly DependencyProperty SourceTextStyleProperty =
        DependencyProperty.RegisterAttached(
            "SourceTextStyle",
            typeof(WordTextStyle),
            typeof(WordDocumentService));

    private static readonly DependencyProperty SourceRunAttributesProperty =
        DependencyProperty.RegisterAttached(
            "SourceRunAttributes",
            typeof(IReadOnlyList<WordOpenXmlAttribute>),
            typeof(WordDocumentService));

    private static readonly DependencyProperty SourceListInfoProperty =
        DependencyProperty.RegisterAttached(
            "SourceListInfo",
            typeof(WordListInfo),
            typeof(WordDocumentService));

    private static readonly DependencyProperty SourceDocumentPresentationProperty =
        DependencyProperty.RegisterAttached(
            "SourceDocumentPresentation",
            typeof(WordDocumentPresentation),
            typeof(WordDocumentService));

    private static readonly DependencyProperty SourceTableProperty =
        DependencyProperty.RegisterAttached(
            "SourceTable",
            typeof(WordTable),
            typeof(WordDocumentService));

    private static readonly DependencyProperty SourceTableRowProperty =
        DependencyProperty.RegisterAttached(
            "SourceTableRow",
            typeof(WordTableRow),
            typeof(WordDocumentService));

    private static readonly DependencyProperty SourceTableCellProperty =
        DependencyProperty.RegisterAttached(
            "SourceTableCell",
            typeof(WordTableCell),
            typeof(WordDocumentService));
}
