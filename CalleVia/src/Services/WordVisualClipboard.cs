/*
 * Builds and reads clipboard data for a RichTextBox editor. Copy always packages the selection's
 * plain text as Unicode text. When the selection also converts to Markdown within the size cap, it
 * adds a custom Markdown format and a rendered flavor. Paste first requires non-empty, XML-valid
 * plain text. It then tries to rebuild the Markdown as a FlowDocument through the conversion
 * services and splice it in, and otherwise overwrites the selection with the plain text. Clipboard
 * access failures (ExternalException) come back as false instead of propagating.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using CalleVia.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CalleVia.Services;

/// <summary>
/// Creates independent visual-Markdown copy formats without replacing or mutating ordinary text clipboards.
/// Paste is confined to the Word editor's existing typed RichText transaction path.
/// </summary>
internal static class WordVisualClipboard
{
    /// <summary>
    /// A cap of 262144 characters (256 × 1024) applied separately to the copied plain text and to
    /// the Markdown on copy and paste; anything larger falls back to plain text alone.
    /// </summary>
    private const int MaximumClipboardLength = 262144;

    internal static DataObject CreateCopy(RichTextBox editor)
    {
        var selection = editor.Selection;
        var plainText = selection.Text;
        // When the selection reaches the document's last insertion position, the text is re-read
        // only up to that position, so the copied text stops where the caret can last stand.
        if (selection.End.CompareTo(editor.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)) >= 0)
        {
            plainText = new TextRange(selection.Start, editor.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)).Text;
        }
        var data = new DataObject(DataFormats.UnicodeText, plainText);
        // An empty selection or oversized text yields a data object carrying only Unicode text.
        if (selection.IsEmpty || plainText.Length > MaximumClipboardLength) return data;
        try
        {
            if (MarkdownVisualDocumentService.TryGetSelectionMarkdown(selection, true) is { } markdown)
            {
                var markdownLength = markdown.Length;
                if (markdownLength > 0 && markdownLength <= MaximumClipboardLength)
                {
                    // Because autoConvert is false, the Markdown is offered only under this custom
                    // format name and not converted into other formats.
                    data.SetData("CalleVia.Markdown", markdown, autoConvert: false);
                    VisualClipboardText.AddRenderedFlavor(data, plainText, markdown);
                }
            }
        }
        catch (NotSupportedException)
        {
            // Escape/order limits fail closed here; native Copy still provides the ordinary character-safe text.
        }
        return data;
    }

    /// <summary>
    /// Returns false, leaving the clipboard untouched, for an empty selection, for empty readable
    /// text or when the clipboard throws; copy: true asks the system to keep the data after the
    /// application exits.
    /// </summary>
    internal static bool Copy(RichTextBox editor)
    {
        if (editor.Selection.IsEmpty) return false;
        try
        {
            var data = CreateCopy(editor);
            var plainText = VisualClipboardText.Read(data, preferRendered: true);
            if (plainText is not { Length: > 0 }) return false;
            Clipboard.SetDataObject(data, copy: true);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    internal static bool CanPaste()
    {
        try { return Clipboard.ContainsText(TextDataFormat.UnicodeText); }
        catch (ExternalException) { return false; }
    }

    internal static bool Paste(RichTextBox editor)
    {
        try
        {
            var data = Clipboard.GetDataObject();
            return data is not null && Paste(editor, data);
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    internal static bool Paste(RichTextBox editor, IDataObject data)
    {
        // The typed TryGetData below needs ITypedDataObject, so other data objects, like read-only
        // or disabled editors, return false with the selection unchanged.
        if (editor.IsReadOnly || !editor.IsEnabled || data is not ITypedDataObject typedData) return false;
        var plainText = VisualClipboardText.Read(data, preferRendered: true);
        if (plainText is not { Length: > 0 }) return false;
        // Plain text with characters XML cannot hold is refused outright, even when Markdown is
        // present.
        try { System.Xml.XmlConvert.VerifyXmlChars(plainText); }
        catch (System.Xml.XmlException) { return false; }
        // A failed fragment build or insertion falls through to plain-text replacement, so true
        // does not mean formatting was kept.
        if (typedData.TryGetData("CalleVia.Markdown", false, out string markdown)
            && markdown.Length is > 0 and <= MaximumClipboardLength)
        {
            var fragment = TryCreateWordFragment(markdown);
            if (fragment is not null && TryInsertFragment(editor, fragment)) return true;
        }
        editor.Selection.Text = plainText;
        return true;
    }

    /// <summary>
    /// Runs Markdown through a conversion graph and a Word graph into a FlowDocument; a parse
    /// warning, an empty graph or any listed exception yields null, so partial conversions are
    /// never inserted.
    /// </summary>
    private static FlowDocument? TryCreateWordFragment(string markdown)
    {
        try
        {
            System.Xml.XmlConvert.VerifyXmlChars(markdown);
            var parsed = DocumentConversionSource.FromMarkdown(markdown, default);
            if (parsed.Warning is not null || parsed.Graph.IsEmpty) return null;
            var wordGraph = DocumentConversionOutput.ToWordGraph(parsed.Graph, default);
            return new WordDocumentService(null).CreateFlowDocument(wordGraph);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException or System.Xml.XmlException)
        {
            return null;
        }
    }

    private static bool TryInsertFragment(RichTextBox editor, FlowDocument source)
    {
        var selection = editor.Selection;
        var targetDocument = editor.Document;
        var paragraph = selection.Start.Paragraph;
        // True when the selection spans the whole document, from its first to its last insertion
        // position, so every top-level block is replaced.
        bool selectsCompleteSupportedBlocks = !selection.IsEmpty
            && selection.Start.CompareTo(targetDocument.ContentStart.GetInsertionPosition(LogicalDirection.Forward)) <= 0
            && selection.End.CompareTo(targetDocument.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)) >= 0;
        // True when the selection covers one top-level paragraph from its first to last insertion
        // position without passing its end, so only that paragraph is replaced.
        bool selectsWholeParagraph = paragraph?.Parent == targetDocument
            && selection.Start.CompareTo(paragraph.ContentStart.GetInsertionPosition(LogicalDirection.Forward)) <= 0
            && selection.End.CompareTo(paragraph.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)) >= 0
            && selection.End.CompareTo(paragraph.ElementEnd) <= 0;
        // An empty fragment returns false so the caller pastes plain text instead.
        if (source.Blocks.FirstBlock is null) return false;

        if (selectsCompleteSupportedBlocks || selectsWholeParagraph)
        {
            var targetBlocks = selectsCompleteSupportedBlocks
                ? targetDocument.Blocks.ToArray()
                : new[] { paragraph! };
            var pastedBlocks = source.Blocks.ToArray();
            editor.ApplyTemplate();
            // The change block groups the inserts and removals below into a single editor change.
            using var change = editor.DeclareChangeBlock();
            // Each block is detached from the source first, then placed before the first old
            // block, keeping pasted order. For example, target [A,B] and pasted [X,Y] become
            // X,Y,A,B, then X,Y after the removal loop.
            foreach (var block in pastedBlocks)
            {
                source.Blocks.Remove(block);
                targetDocument.Blocks.InsertBefore(targetBlocks[0], block);
            }
            foreach (var block in targetBlocks) targetDocument.Blocks.Remove(block);
            // The caret lands at the end of the last pasted block.
            editor.CaretPosition = pastedBlocks[^1].ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
            return true;
        }
        // Partial selections are handled by inline insertion instead of block replacement.
        return VisualClipboardText.TryInsertInlines(editor, source);
    }
}
