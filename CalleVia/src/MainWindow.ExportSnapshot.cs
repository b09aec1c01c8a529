/*
 * Builds an export snapshot for one session, holding a save action for each format the session can
 * write natively, plus a portable source for converting to other formats. Markdown and plain text
 * come from the session text, retained Markdown or parked views in other formats. Word, HTML and
 * PDF come from the first editor of each controller type, with the active editor checked first.
 * The save actions capture values taken while the snapshot is built, and they run only when given
 * a path. Three exception types met while getting the portable source mark conversion unavailable
 * instead of escaping.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixberex.Documents;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

public partial class MainWindow
{
    private enum ConflictChoice { Cancel, SaveCopy, Overwrite }
    private enum UnsavedChoice { Cancel, Discard, Save }
    private enum WordSaveRiskChoice { Cancel, ChooseLocation }
    private async Task<MultiFormatExportSnapshot> BuildExportSnapshotAsync(DocumentSession session)
    {
        var editorState = GetEditorState(session);
        // Without a recorded format memory there are no parked views and no stored portable
        // source.
        var memory = _formatMemories.ContainsKey(session.Id) ? GetCurrentFormatMemory(session, editorState) : null;
        // Views in the session's own format are skipped, because the live editor already stands
        // for that format.
        var parkedViews = memory?.Views.Values.Where(view =>
                                 view.Identity.Text.Format != session.Format)
                                 .ToArray()
                          ?? Array.Empty<ParkedDocumentFormat>();
        // The active editor goes first, so the controller lookups below prefer it over a parked
        // editor of the same type.
        var standardEditors = parkedViews
                              .Select(view => view.Editor)
                              .Prepend(editorState)
                              .ToArray();
        var retainedMarkdown = GetRetainedMarkdown(session);
        var markdownView = parkedViews.FirstOrDefault(view =>
            view.Identity.Text.Format == DocumentFormat.Markdown);
        var plainView = parkedViews.FirstOrDefault(view =>
            view.Identity.Text.Format == DocumentFormat.PlainText);
        // The session text is used when editing Markdown. Otherwise the first non-null of retained
        // Markdown, the parked Markdown content or the parked plain view's map turned into
        // Markdown is used.
        var markdown = session.Format == DocumentFormat.Markdown
            ? session.Markdown
            : retainedMarkdown ??
              markdownView?.Identity.Text.Content ??
              plainView?.Editor.TextView?.Map.ToMarkdown();
        var plain = session.Format == DocumentFormat.PlainText
            ? session.Markdown
            : plainView?.Identity.Text.Content;
        var snapshot = new MultiFormatExportSnapshot(markdown);
        var codePage = session.EncodingCodePage;
        var bom = session.HasByteOrderMark;
        if (markdown is not null)
        {
            // With retained Markdown, the active editor's parked text is the origin; otherwise the
            // parked Markdown text or the plain view's parked text is. The Markdown is passed as
            // the last argument only when that origin has checked canonical Markdown.
            var richOrigin = retainedMarkdown is null
                ? markdownView?.Identity.Text ?? plainView?.Editor.TextView?.Parked
                : editorState.TextView?.Parked;
            snapshot.AddNative(
                DocumentFormat.Markdown,
                path => SaveTextWithEncodingAsync(path, markdown, codePage, bom,
                    DocumentSaveCharacterSafety.PreserveLossless, false,
                    richOrigin?.CheckedCanonicalMarkdown is not null ? markdown : null));
        }

        if (plain is not null)
        {
            snapshot.AddNative(DocumentFormat.PlainText, path =>
                SaveTextWithEncodingAsync(path, plain, codePage, bom));
        }
        else if (markdown is not null)
        {
            snapshot.AddNative(DocumentFormat.PlainText, path =>
                SaveTextWithEncodingAsync(path,
                    GetMarkdownPlainText(markdown), codePage, bom));
        }

        var word = standardEditors
                   .Select(state => state.Controller)
                   .OfType<WordDocumentEditorController>()
                   .FirstOrDefault();
        if (word is not null)
        {
            var opened = word.TypedWorkspace.Document;
            // The editor's document graph is built here and shared by whichever Word save action
            // is added below.
            var wordGraph = _wordDocumentService.CreateGraph(word.VisualEditor.Document);
            if (opened.Compatibility.CanSaveLosslessly)
            {
                snapshot.AddNative(DocumentFormat.WordOpenXml, async path =>
                {
                    await _wordDocumentService.SaveAsync(
                        opened, wordGraph, path);
                });
            }
            else
            {
                // A document that can't be saved losslessly is written as a new normalized copy,
                // with a note on which formatting carries over.
                snapshot.AddNative(DocumentFormat.WordOpenXml, async path =>
                {
                    await _wordDocumentService.SaveNewAsync(
                        WordDocumentService.NormalizeForSaveCopy(wordGraph), path);
                }, "The Word copy uses the supported paragraph, table and character formatting from the editor.");
            }
        }

        var html = standardEditors
                   .Select(state => state.Controller)
                   .OfType<HtmlDocumentEditorController>()
                   .FirstOrDefault();
        if (html is not null)
        {
            // The HTML save uses the encoding from this snapshot rather than the session's code
            // page and byte order mark.
            var native = html.TypedWorkspace.CreateSaveSnapshot();
            snapshot.AddNative(DocumentFormat.Html, path =>
                SaveTextWithEncodingAsync(path, native.SourceToSave,
                    native.Encoding.CodePage, native.Encoding.HasByteOrderMark));
        }

        var pdf = standardEditors
                  .Select(state => state.Controller)
                  .OfType<PdfDocumentEditorController>()
                  .FirstOrDefault();
        if (pdf is not null)
        {
            var workspace = pdf.TypedWorkspace;
            var edits = pdf.Editor.CreateEditGraph();
            snapshot.AddNative(DocumentFormat.Pdf, async path =>
            {
                var result = await workspace.Service.SaveCopyAsync(
                    workspace.Document, edits, path, CancellationToken.None);
                // Only the written file is needed, so the document opened by the copy save is
                // disposed.
                await result.OpenedDocument.DisposeAsync();
            });
            // Any active content flag other than Attachments marks the PDF as unavailable, with a
            // reason; attachments alone leave it available.
            if ((workspace.Document.ActiveContent & ~PdfActiveContent.Attachments) != 0)
            {
                snapshot.Unavailable[DocumentFormat.Pdf] =
                    "Active content prevents saving a PDF copy.";
            }
        }
        try
        {
            // A portable source from memory comes first. Without one, the Markdown is parsed on
            // the thread pool, else a clean PDF's generated content is used, else the controller
            // is captured.
            var portable = memory?.Portable;
            if (portable is null)
            {
                if (markdown is not null)
                {
                    portable = await Task.Run(() => DocumentConversionSource.FromMarkdown(markdown));
                }
                else if (editorState.Controller is PdfDocumentEditorController { IsDirty: false } &&
                         editorState.GeneratedPdfContent is { } generated)
                {
                    portable = new DocumentConversionSource(generated, null);
                }
                else
                {
                    portable = await DocumentConversionSource.CaptureAsync(
                        editorState.Controller, session.Markdown, CancellationToken.None);
                }
            }
            snapshot.UsePortableSource(portable);
        }
        catch (Exception exception) when (exception is NotSupportedException or InvalidDataException or ArgumentException)
        {
            snapshot.SetConversionUnavailable(exception.Message);
        }

        return snapshot;
    }
}
