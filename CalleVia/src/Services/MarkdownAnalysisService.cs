/*
 * Parses Markdown with Markdig into a syntax tree and derives a heading outline and text
 * statistics from it. Analyze parses once and hands the same document to BuildOutline, which walks
 * nested blocks in document order and keeps headings with visible text, and to BuildStatistics,
 * which flattens block and inline content into plain text for word counting. Character and line
 * counts come from the raw input, not the flattened text. AnalyzePlainText skips parsing and
 * counts words over the whole string.
 */
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using CalleVia.Models;

namespace CalleVia.Services;

public sealed class MarkdownAnalysisService
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    /// <summary>
    /// A word is a run of letters, marks or digits, optionally joined by a single straight or curly
    /// apostrophe or hyphen followed by more of them; "don't" and "well-known" are one word each,
    /// while "a--b" yields two.
    /// </summary>
    private static readonly Regex WordPattern = new(
        @"[\p{L}\p{M}\p{N}]+(?:['’\-][\p{L}\p{M}\p{N}]+)*",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private const int WordsPerMinute = 200;

    public MarkdownAnalysisResult Analyze(string markdown)
    {
        // Null input is treated as empty, giving an empty outline and zero counts.
        markdown ??= string.Empty;
        var document = Markdown.Parse(markdown, Pipeline);
        var outline = BuildOutline(document);
        var statistics = BuildStatistics(markdown, document);
        return new MarkdownAnalysisResult(outline, statistics);
    }

    public IReadOnlyList<DocumentOutlineItem> GetOutline(string markdown) => Analyze(markdown).Outline;

    /// <summary>
    /// No Markdown stripping happens here, so syntax characters count as text; the outline is
    /// always empty.
    /// </summary>
    internal static MarkdownAnalysisResult AnalyzePlainText(string text)
    {
        var wordCount = WordPattern.Count(text);
        var statistics = new DocumentStatistics(
            wordCount,
            text.Length,
            CountLines(text),
            (int)Math.Ceiling(wordCount / (double)WordsPerMinute));
        return new MarkdownAnalysisResult([], statistics);
    }

    public DocumentStatistics GetStatistics(string markdown) => Analyze(markdown).Statistics;

    private static IReadOnlyList<DocumentOutlineItem> BuildOutline(MarkdownDocument document)
    {
        var items = new List<DocumentOutlineItem>();
        VisitBlocks(document, block =>
        {
            // Only headings that have parsed inline content pass; level is the heading level.
            if (block is not HeadingBlock { Inline: { } content, Level: var level } heading)
            {
                return;
            }

            var text = NormalizeWhitespace(GetInlineText(content));
            if (text.Length == 0)
            {
                return;
            }

            // Markdig block lines are zero-based, so one is added.
            items.Add(new DocumentOutlineItem(text, level, heading.Line + 1));
        });
        return items;
    }

    private static DocumentStatistics BuildStatistics(string markdown, MarkdownDocument document)
    {
        var textBuilder = new StringBuilder(markdown.Length);
        AppendBlockText(document, textBuilder);

        var stripped = textBuilder.ToString();
        var wordCount = WordPattern.Matches(stripped).Count;
        // For example, 201 words gives 1.005, rounded up to 2 minutes.
        var readingMinutes = wordCount == 0 ? 0 : (int)Math.Ceiling(wordCount / (double)WordsPerMinute);
        // Length and line count use the raw Markdown, including its syntax.
        return new DocumentStatistics(wordCount, markdown.Length, CountLines(markdown), readingMinutes);
    }

    /// <summary>
    /// Pre-order: each parent is visited before its children, which keeps outline entries in
    /// document order.
    /// </summary>
    private static void VisitBlocks(ContainerBlock container, Action<Block> visitor)
    {
        foreach (var child in container)
        {
            visitor(child);
            if (child is ContainerBlock childContainer)
            {
                VisitBlocks(childContainer, visitor);
            }
        }
    }

    private static void AppendBlockText(Block block, StringBuilder destination)
    {
        switch (block)
        {
            case HtmlBlock:
                return;
            // This case must precede the LeafBlock case because a code block is a leaf block; its
            // raw lines are kept so code counts toward words.
            case CodeBlock code:
                AppendSeparated(destination, code.Lines.ToString());
                return;
            case LeafBlock leaf when leaf.Inline is not null:
                var builder = new StringBuilder();
                AppendInlineText(leaf.Inline!, builder);
                // Each leaf is flattened separately and then separated, so text from adjacent
                // blocks never merges into one word.
                AppendSeparated(destination, builder.ToString());
                return;
            case ContainerBlock container:
                foreach (var child in container)
                {
                    AppendBlockText(child, destination);
                }

                return;
        }
    }

    private static string GetInlineText(ContainerInline? container)
    {
        if (container is null)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        AppendInlineText(container, builder);
        return builder.ToString();
    }

    private static void AppendInlineText(ContainerInline container, StringBuilder destination)
    {
        for (var inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    destination.Append(literal.Content.ToString());
                    break;
                case CodeInline codeInline:
                    destination.Append(codeInline.Content);
                    break;
                case HtmlEntityInline entity:
                    destination.Append(entity.Transcoded.ToString());
                    break;
                // The URL text itself is counted, split into words wherever the pattern breaks on
                // punctuation.
                case AutolinkInline link:
                    destination.Append(link.Url);
                    break;
                // Replaced by a space so words on either side of a break stay separate.
                case LineBreakInline:
                    destination.Append(' ');
                    break;
                case HtmlInline:
                case TaskList:
                    continue;
                // Emphasis, links and other containers are walked for their child text; a link
                // contributes its label, not its target.
                case ContainerInline nested:
                    AppendInlineText(nested, destination);
                    break;
            }
        }
    }

    /// <summary>
    /// Whitespace-only values are dropped; otherwise a space is added before when needed and after,
    /// so "foo " then "bar" becomes "foo bar ".
    /// </summary>
    private static void AppendSeparated(StringBuilder destination, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (destination.Length > 0 && !char.IsWhiteSpace(destination[^1]))
        {
            destination.Append(' ');
        }

        destination.Append(value);
        destination.Append(' ');
    }

    /// <summary>
    /// A null separator splits on any whitespace, so "  A\tB " becomes "A B".
    /// </summary>
    private static string NormalizeWhitespace(string value) =>
        string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// CRLF, lone CR and lone LF each count as one break; "a\r\nb\n" counts 3 lines, the trailing
    /// newline starting an empty one.
    /// </summary>
    private static int CountLines(string text)
    {
        if (text.Length == 0)
        {
            return 0;
        }

        var lines = 1;
        for (var index = 0; index < text.Length; index++)
        {
            switch (text[index])
            {
                case '\r':
                    lines++;
                    if (index + 1 < text.Length && text[index + 1] == '\n')
                    {
                        index++;
                    }

                    break;
                case '\n':
                    lines++;
                    break;
            }
        }

        return lines;
    }
}
