/*
 * Turns a Word document graph into a SHA-256 hex fingerprint by streaming every field into one
 * incremental hash in a fixed order. The FlowDocument overload checks dispatcher access, builds
 * the graph through WordDocumentService, and hands off to the graph overload. The graph overload
 * writes a schema string, then the document presentation, then the block tree. Static Write
 * helpers walk paragraphs, tables (rows, cells and their nested blocks) and inlines recursively,
 * checking ranges as they go and throwing InvalidDataException on a null required value, an
 * unknown type or an out-of-range number. Only the nested FingerprintWriter touches the hash,
 * encoding each value as a fixed-width or length-prefixed big-endian field with presence bytes for
 * optional values.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Documents;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>
/// Computes a SHA-256 fingerprint of a complete Word document graph. The stream is versioned and
/// length-prefixed. If the graph model gains another field, update this schema identifier.
/// </summary>
public sealed class WordDocumentGraphFingerprintService
{
    /// <summary>
    /// Used only by the FlowDocument overload to turn the live document into a graph; the graph
    /// overload needs no instance state.
    /// </summary>
    private readonly WordDocumentService _documents;

    public WordDocumentGraphFingerprintService(WordDocumentService documents)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
    }

    /// <summary>Captures the fingerprint on the document dispatcher, where its blocks are safely read.</summary>
    public WordDocumentGraphFingerprint Compute(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // FlowDocument is a DispatcherObject, so this check rejects off-thread callers with a
        // clear message before CreateGraph starts reading blocks.
        if (!document.Dispatcher.CheckAccess())
            throw new InvalidOperationException(
                "A Word document fingerprint must be captured on the document's dispatcher thread.");

        return Compute(_documents.CreateGraph(document));
    }

    /// <summary>Computes a deterministic SHA-256 fingerprint of the graph fields.</summary>
    public WordDocumentGraphFingerprint Compute(WordDocumentGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        // The using disposes the hash even when a validation exception aborts the walk halfway, so
        // a partly fed hash never yields a fingerprint.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var writer = new FingerprintWriter(hash);
        // Every stream starts with this identifier, so the same fields hashed under another schema
        // string give a different digest.
        writer.WriteRequiredString("CalleVia.WordDocumentGraphFingerprint/v2", "schema identifier");
        WriteDocumentPresentation(writer, graph.Presentation);
        WriteBlocks(writer, graph.Blocks, "document blocks");

        // GetHashAndReset returns the 32-byte SHA-256 digest, and Convert.ToHexString turns it
        // into 64 uppercase hexadecimal characters.
        return new WordDocumentGraphFingerprint(Convert.ToHexString(hash.GetHashAndReset()));
    }

    private static void WriteDocumentPresentation(FingerprintWriter writer, WordDocumentPresentation? presentation)
    {
        // Each optional object gets a presence byte (0 absent, 1 present) before its fields, so an
        // absent object never shares bytes with a present one.
        writer.WriteBoolean(presentation is not null);
        if (presentation is null)
            return;

        // This presence bit intentionally distinguishes an absent formatting policy from an explicit
        // no-style policy.
        writer.WriteBoolean(presentation.DefaultTextStyle is not null);
        if (presentation.DefaultTextStyle is not null)
            WriteStyle(writer, presentation.DefaultTextStyle);
        writer.WriteBoolean(presentation.Section is not null);
        if (presentation.Section is { } section)
        {
            // Page size must be strictly positive, but margins may be zero; for example 12240 by
            // 15840 with all margins 0 passes, while a width of 0 throws.
            if (section.PageWidthTwips <= 0 || section.PageHeightTwips <= 0 || section.MarginTopTwips < 0
                || section.MarginRightTwips < 0 || section.MarginBottomTwips < 0 || section.MarginLeftTwips < 0)
            {
                throw InvalidGraph("document page dimensions or margins are invalid.");
            }
            // The six values are written in a fixed order with no presence byte, because the
            // section's presence bit already covers them.
            writer.WriteInt32(section.PageWidthTwips);
            writer.WriteInt32(section.PageHeightTwips);
            writer.WriteInt32(section.MarginTopTwips);
            writer.WriteInt32(section.MarginRightTwips);
            writer.WriteInt32(section.MarginBottomTwips);
            writer.WriteInt32(section.MarginLeftTwips);
        }
    }

    private static void WriteBlocks(
        FingerprintWriter writer,
        IReadOnlyList<WordBlock>? blocks,
        string fieldName)
    {
        // Each block is tagged 1 for a paragraph or 2 for a table before its content, so a
        // paragraph and a table with the same bytes still differ.
        WriteRequiredCollection(writer, blocks, fieldName, (block, index) =>
        {
            switch (block)
            {
                case WordParagraph paragraph:
                    writer.WriteByte(1);
                    WriteParagraph(writer, paragraph);
                    break;
                case WordTable table:
                    writer.WriteByte(2);
                    WriteTable(writer, table);
                    break;
                case null:
                    // The message names the list and position, for example "table cell blocks[3]
                    // is null.".
                    throw InvalidGraph($"{fieldName}[{index}] is null.");
                default:
                    throw InvalidGraph($"{fieldName}[{index}] has unsupported block type '{block.GetType().FullName}'.");
            }
        });
    }

    private static void WriteParagraph(FingerprintWriter writer, WordParagraph paragraph)
    {
        WriteInlines(writer, paragraph.Inlines, "paragraph inlines");
        // Nullable numbers write a presence byte and then the value, so a missing heading level
        // and a level of 0 hash differently.
        writer.WriteNullableInt32(paragraph.HeadingLevel);
        writer.WriteNullableEnum(paragraph.Alignment);
        writer.WriteNullableDouble(paragraph.SpaceBeforePoints);
        writer.WriteNullableDouble(paragraph.SpaceAfterPoints);
        writer.WriteNullableDouble(paragraph.LineSpacingPoints);
        writer.WriteNullableDouble(paragraph.LeftIndentPoints);
        writer.WriteNullableDouble(paragraph.RightIndentPoints);
        writer.WriteNullableDouble(paragraph.FirstLineIndentPoints);
        WriteList(writer, paragraph.List);
        // Preserved attributes may be absent, unlike the inlines above, which are required and
        // throw when null.
        WriteAttributes(writer, paragraph.PreservedAttributes, "paragraph preserved attributes");
        WriteParagraphPresentation(writer, paragraph.Presentation);
    }

    private static void WriteParagraphPresentation(
        FingerprintWriter writer,
        WordParagraphPresentation? presentation)
    {
        writer.WriteBoolean(presentation is not null);
        if (presentation is null)
            return;

        WriteBorder(writer, presentation.BottomBorder);
        writer.WriteNullableBoolean(presentation.PageBreakBefore);
        writer.WriteNullableBoolean(presentation.KeepWithNext);
        writer.WriteNullableBoolean(presentation.KeepLines);
        // The pattern matches only a non-null value of 0 or less; null passes and is written as a
        // 0 presence byte, while 0 throws.
        if (presentation.AutoLineSpacingUnits is <= 0)
            throw InvalidGraph("automatic line spacing is not positive.");
        writer.WriteNullableInt32(presentation.AutoLineSpacingUnits);
    }

    private static void WriteList(FingerprintWriter writer, WordListInfo? list)
    {
        writer.WriteBoolean(list is not null);
        if (list is null)
            return;

        // Unlike the table enums below, the marker kind is not checked with Enum.IsDefined, so any
        // underlying value is hashed as an Int32.
        writer.WriteEnum(list.MarkerKind);
        writer.WriteInt32(list.Level);
        writer.WriteInt32(list.StartNumber);
        writer.WriteNullableInt32(list.SourceNumberingId);
    }

    private static void WriteTable(FingerprintWriter writer, WordTable table)
    {
        // The table presentation is written before the rows and receives the table so the grid
        // widths can be checked against the real column count.
        WriteTablePresentation(writer, table.Presentation, table);
        // Rows and cells are nested count-prefixed collections, so each row writes its
        // presentation and then its cell count before any cell.
        WriteRequiredCollection(writer, table.Rows, "table rows", (row, rowIndex) =>
        {
            if (row is null)
                throw InvalidGraph($"table rows[{rowIndex}] is null.");
            WriteTableRowPresentation(writer, row.Presentation);
            WriteRequiredCollection(writer, row.Cells, "table row cells", (cell, cellIndex) =>
            {
                if (cell is null)
                    throw InvalidGraph($"table row cells[{cellIndex}] is null.");
                WriteTableCellPresentation(writer, cell.Presentation);
                // Cells hold blocks, so a table inside a cell recurses through WriteBlocks into
                // WriteTable again.
                WriteBlocks(writer, cell.Blocks, "table cell blocks");
            });
        });
    }

    private static void WriteTableRowPresentation(
        FingerprintWriter writer,
        WordTableRowPresentation? presentation)
    {
        writer.WriteBoolean(presentation is not null);
        if (presentation is null)
            return;
        if (presentation.HeightTwips is <= 0)
            throw InvalidGraph("table-row height is not positive.");
        // Enum.IsDefined rejects values cast from integers outside the declared members before
        // anything from this presentation is written.
        if (presentation.HeightRule is { } rule && !Enum.IsDefined(rule))
            throw InvalidGraph("table-row height rule has an unknown value.");
        writer.WriteNullableInt32(presentation.HeightTwips);
        writer.WriteNullableEnum(presentation.HeightRule);
    }

    private static void WriteTablePresentation(
        FingerprintWriter writer,
        WordTablePresentation? presentation,
        WordTable table)
    {
        writer.WriteBoolean(presentation is not null);
        if (presentation is null)
            return;
        writer.WriteBoolean(presentation.GridColumnWidthsTwips is not null);
        if (presentation.GridColumnWidthsTwips is { } widths)
        {
            // The column count is the largest cell count over all rows, with null rows or null
            // cell lists counted as 0, and DefaultIfEmpty gives 1 when there are no rows. For
            // example, rows of 3 and 2 cells require 3 widths; rows that all have 0 cells give Max
            // 0, which Math.Max raises to 1.
            var columnCount = table.Rows.Select(row => row?.Cells?.Count ?? 0).DefaultIfEmpty(1).Max();
            if (widths.Count != Math.Max(1, columnCount) || widths.Any(width => width <= 0))
                throw InvalidGraph("table grid widths do not match the positive table column count.");
            // The widths go through the shared collection helper, so they are count-prefixed like
            // every other list.
            WriteRequiredCollection(
                writer,
                widths,
                "table grid widths",
                (width, _) => writer.WriteInt32(width));
        }
        if (presentation.Layout is { } layout && !Enum.IsDefined(layout))
            throw InvalidGraph("table layout has an unknown value.");
        if (presentation.Alignment is { } alignment && !Enum.IsDefined(alignment))
            throw InvalidGraph("table alignment has an unknown value.");
        writer.WriteNullableEnum(presentation.Layout);
        writer.WriteNullableEnum(presentation.Alignment);
    }

    private static void WriteTableCellPresentation(
        FingerprintWriter writer,
        WordTableCellPresentation? presentation)
    {
        writer.WriteBoolean(presentation is not null);
        if (presentation is null)
            return;

        if (presentation.WidthTwips is <= 0)
            throw InvalidGraph("table-cell width is not positive.");
        // IsSixHex accepts either case, but the string is hashed as given, so "FFFFFF" and
        // "ffffff" produce different fingerprints.
        if (presentation.FillHex is not null && !IsSixHex(presentation.FillHex))
            throw InvalidGraph("table-cell fill is not a six-digit hexadecimal color.");
        writer.WriteNullableInt32(presentation.WidthTwips);
        writer.WriteNullableString(presentation.FillHex);
        writer.WriteBoolean(presentation.Margins is not null);
        if (presentation.Margins is { } margins)
        {
            // Zero margins are allowed; only negative ones are rejected.
            if (margins.TopTwips < 0 || margins.RightTwips < 0 || margins.BottomTwips < 0 || margins.LeftTwips < 0)
                throw InvalidGraph("table-cell margins contain a negative value.");
            writer.WriteInt32(margins.TopTwips);
            writer.WriteInt32(margins.RightTwips);
            writer.WriteInt32(margins.BottomTwips);
            writer.WriteInt32(margins.LeftTwips);
        }
        writer.WriteBoolean(presentation.Borders is not null);
        if (presentation.Borders is { } borders)
        {
            // The four sides use a fixed order, and each side gets its own presence byte through
            // WriteBorder.
            WriteBorder(writer, borders.Top);
            WriteBorder(writer, borders.Right);
            WriteBorder(writer, borders.Bottom);
            WriteBorder(writer, borders.Left);
        }
    }

    private static void WriteBorder(FingerprintWriter writer, WordBorder? border)
    {
        writer.WriteBoolean(border is not null);
        if (border is null)
            return;

        // The size is unsigned, so only 0 is rejected; spacing must lie between 0 and 1000
        // inclusive; a null color fails IsSixHex here before the required-string check is reached.
        if (border.SizeEighthPoints == 0 || border.SpacePoints is < 0 or > 1000 || !IsSixHex(border.ColorHex))
            throw InvalidGraph("a border has an invalid size, spacing, or color.");
        writer.WriteUInt32(border.SizeEighthPoints);
        writer.WriteRequiredString(border.ColorHex, "border color");
        writer.WriteInt32(border.SpacePoints);
    }

    /// <summary>
    /// True only for exactly six ASCII hex digits, for example "1F4e9A"; "#1F4E9A" fails on its
    /// length of 7.
    /// </summary>
    private static bool IsSixHex(string? value)
        => value is { Length: 6 } && value.All(character => character is
            (>= '0' and <= '9') or
            (>= 'a' and <= 'f') or
            (>= 'A' and <= 'F'));

    private static void WriteInlines(
        FingerprintWriter writer,
        IReadOnlyList<WordInline>? inlines,
        string fieldName)
    {
        // Inline tags are 1 for text, 2 for a hyperlink, 3 for a break, 4 for a tab and 5 for an
        // image, each written before that inline's fields.
        WriteRequiredCollection(writer, inlines, fieldName, (inline, index) =>
        {
            switch (inline)
            {
                case WordTextRun textRun:
                    writer.WriteByte(1);
                    writer.WriteRequiredString(textRun.Text, "text run text");
                    WriteStyle(writer, textRun.Style);
                    WriteAttributes(writer, textRun.PreservedAttributes, "run preserved attributes");
                    break;
                case WordHyperlink hyperlink:
                    writer.WriteByte(2);
                    writer.WriteRequiredString(hyperlink.Target, "hyperlink target");
                    // A hyperlink's child inlines recurse with the same tags and count prefix, so
                    // nested hyperlinks are hashed to any depth.
                    WriteInlines(writer, hyperlink.Inlines, "hyperlink inlines");
                    break;
                case WordBreak wordBreak:
                    writer.WriteByte(3);
                    writer.WriteEnum(wordBreak.Kind);
                    break;
                // A tab carries no data, so its tag byte alone records it.
                case WordTab:
                    writer.WriteByte(4);
                    break;
                case WordImage image:
                    writer.WriteByte(5);
                    // Image bytes are length-prefixed, and width and height are hashed as raw
                    // double bits rather than rounded values.
                    writer.WriteBytes(image.Content.Span);
                    writer.WriteRequiredString(image.ContentType, "image content type");
                    writer.WriteDouble(image.Width);
                    writer.WriteDouble(image.Height);
                    writer.WriteNullableString(image.Description);
                    break;
                case null:
                    throw InvalidGraph($"{fieldName}[{index}] is null.");
                default:
                    throw InvalidGraph($"{fieldName}[{index}] has unsupported inline type '{inline.GetType().FullName}'.");
            }
        });
    }

    private static void WriteStyle(FingerprintWriter writer, WordTextStyle? style)
    {
        // A style is required wherever this is called, both for text runs and for a document
        // default style whose presence bit is already set.
        if (style is null)
            throw InvalidGraph("A text run style is null.");

        // Tri-state flags use one byte each (0 null, 1 false, 2 true), followed by the enum and
        // then the length-prefixed strings.
        writer.WriteNullableBoolean(style.Bold);
        writer.WriteNullableBoolean(style.Italic);
        writer.WriteNullableBoolean(style.Underline);
        writer.WriteNullableBoolean(style.Strike);
        writer.WriteNullableEnum(style.VerticalScript);
        writer.WriteNullableString(style.FontFamily);
        writer.WriteNullableDouble(style.FontSizePoints);
        writer.WriteNullableString(style.ColorHex);
        writer.WriteNullableString(style.HighlightHex);
    }

    private static void WriteAttributes(
        FingerprintWriter writer,
        IReadOnlyList<WordOpenXmlAttribute>? attributes,
        string fieldName)
    {
        // Absent attributes write only a 0 byte; an empty list writes 1 followed by a count of 0,
        // so the two hash differently.
        writer.WriteBoolean(attributes is not null);
        if (attributes is null)
            return;

        WriteRequiredCollection(writer, attributes, fieldName, (attribute, index) =>
        {
            if (attribute is null)
                throw InvalidGraph($"{fieldName}[{index}] is null.");
            // All four parts are required strings, so a null prefix or namespace throws rather
            // than being hashed as empty.
            writer.WriteRequiredString(attribute.Prefix, "preserved attribute prefix");
            writer.WriteRequiredString(attribute.LocalName, "preserved attribute local name");
            writer.WriteRequiredString(attribute.NamespaceUri, "preserved attribute namespace");
            writer.WriteRequiredString(attribute.Value, "preserved attribute value");
        });
    }

    /// <summary>
    /// The shared list encoder throws on a null list, otherwise writes the count and then each
    /// element with its index, which callers use in error messages.
    /// </summary>
    private static void WriteRequiredCollection<T>(
        FingerprintWriter writer,
        IReadOnlyList<T>? values,
        string fieldName,
        Action<T, int> writeValue)
    {
        if (values is null)
            throw InvalidGraph($"{fieldName} is null.");

        // The count prefix keeps list boundaries unambiguous: [A, B] followed by [] hashes
        // differently from [A] followed by [B].
        writer.WriteInt32(values.Count);
        for (var index = 0; index < values.Count; index++)
            writeValue(values[index], index);
    }

    /// <summary>
    /// Every validation failure uses this type and prefix, so callers can catch
    /// InvalidDataException for any graph that cannot be fingerprinted.
    /// </summary>
    private static InvalidDataException InvalidGraph(string message)
        => new($"The Word graph cannot be fingerprinted safely because {message}");

    /// <summary>Writes bounded, big-endian fields that cannot be confused with adjacent values.</summary>
    private sealed class FingerprintWriter
    {
        /// <summary>
        /// This is the same hash instance the service creates and disposes; the writer only appends
        /// to it.
        /// </summary>
        private readonly IncrementalHash _hash;

        public FingerprintWriter(IncrementalHash hash)
        {
            _hash = hash;
        }

        public void WriteByte(byte value)
        {
            Span<byte> bytes = stackalloc byte[1];
            bytes[0] = value;
            _hash.AppendData(bytes);
        }

        public void WriteBoolean(bool value) => WriteByte(value ? (byte)1 : (byte)0);

        /// <summary>
        /// A nullable bool takes one byte with three distinct values instead of a presence byte
        /// plus a value.
        /// </summary>
        public void WriteNullableBoolean(bool? value)
            => WriteByte(value switch
            {
                null => 0,
                false => 1,
                true => 2,
            });

        /// <summary>
        /// Fixed four-byte big-endian encoding makes the stream independent of the machine's byte
        /// order.
        /// </summary>
        public void WriteInt32(int value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            _hash.AppendData(bytes);
        }

        /// <summary>
        /// Used for border sizes, which are unsigned, so values above Int32.MaxValue keep their
        /// full range.
        /// </summary>
        public void WriteUInt32(uint value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            _hash.AppendData(bytes);
        }

        public void WriteNullableInt32(int? value)
        {
            WriteBoolean(value.HasValue);
            if (value.HasValue)
                WriteInt32(value.Value);
        }

        /// <summary>
        /// Hashing the exact bit pattern means 0.0 and -0.0 give different fingerprints, and so can
        /// NaNs with different payloads.
        /// </summary>
        public void WriteDouble(double value)
        {
            Span<byte> bytes = stackalloc byte[sizeof(double)];
            BinaryPrimitives.WriteInt64BigEndian(bytes, BitConverter.DoubleToInt64Bits(value));
            _hash.AppendData(bytes);
        }

        public void WriteNullableDouble(double? value)
        {
            WriteBoolean(value.HasValue);
            if (value.HasValue)
                WriteDouble(value.Value);
        }

        /// <summary>
        /// The enum's underlying value is converted to Int32 and written as four big-endian bytes,
        /// so renaming a member keeps its hash while renumbering it does not.
        /// </summary>
        public void WriteEnum<TEnum>(TEnum value) where TEnum : struct, Enum
            => WriteInt32(Convert.ToInt32(value));

        public void WriteNullableEnum<TEnum>(TEnum? value) where TEnum : struct, Enum
        {
            WriteBoolean(value.HasValue);
            if (value.HasValue)
                WriteEnum(value.Value);
        }

        public void WriteRequiredString(string? value, string fieldName)
        {
            if (value is null)
                throw InvalidGraph($"{fieldName} is null.");

            // The prefix counts UTF-16 code units, not bytes, and the bytes that follow are always
            // exactly twice that count.
            WriteInt32(value.Length);

            // The UTF-16 code-unit length prevents prefix/suffix ambiguities. Chunking allocates a
            // fixed 512 bytes rather than expanding a caller-controlled string to a full byte array.
            Span<byte> chunk = stackalloc byte[512];
            // The loop handles up to 256 characters per pass; for example, a 600-character string
            // is hashed in passes of 256, 256 and 88, and the last pass slices the buffer to 176
            // bytes.
            var characterCount = 0;
            while (characterCount < value.Length)
            {
                var charsThisPass = Math.Min(value.Length - characterCount, chunk.Length / 2);
                var bytes = chunk[..(charsThisPass * 2)];
                for (var offset = 0; offset < charsThisPass; offset++)
                {
                    // Each code unit is written big-endian as it stands, so surrogate pairs are
                    // hashed as two units and no normalization is applied.
                    BinaryPrimitives.WriteUInt16BigEndian(
                        bytes.Slice(offset * 2, 2),
                        value[characterCount + offset]);
                }
                _hash.AppendData(bytes);
                characterCount += charsThisPass;
            }
        }

        public void WriteNullableString(string? value)
        {
            // A null string writes a single 0 byte, while an empty string writes 1 and then a
            // length of 0, so the two stay distinct.
            WriteBoolean(value is not null);
            if (value is not null)
                WriteRequiredString(value, "optional string");
        }

        public void WriteBytes(ReadOnlySpan<byte> value)
        {
            // The length prefix keeps the raw bytes from merging with the content type string that
            // follows them.
            WriteInt32(value.Length);
            _hash.AppendData(value);
        }
    }
}
