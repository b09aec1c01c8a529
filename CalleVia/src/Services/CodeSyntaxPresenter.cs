/*
 * Turns a code block into WPF text runs coloured by theme brushes. GetFenceInfo builds the
 * language hint from a fence. AppendRuns passes that hint and the code to CodeSyntaxHighlighter,
 * then emits one Run per highlighted span plus plain Runs for the gaps between them. GetBrushKey
 * names the theme resource that each span kind is bound to.
 */
using System.Windows.Documents;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace CalleVia.Services;

/// <summary>Maps bounded preview syntax spans to theme resources without input-driven resource creation.</summary>
internal static class CodeSyntaxPresenter
{
    internal static string? GetFenceInfo(CodeBlock codeBlock)
    {
        // Indented code blocks have no fence info, so they get null and no language hint.
        if (codeBlock is not FencedCodeBlock fenced)
            return null;
        var info = fenced.Info?.Trim();
        var arguments = fenced.Arguments?.Trim();
        // Info and arguments are joined with one space, so info "python" with arguments "title=x"
        // gives "python title=x". Arguments alone are returned as they are, and neither gives
        // null.
        if (string.IsNullOrEmpty(info))
            return string.IsNullOrEmpty(arguments) ? null : arguments;

        return string.IsNullOrEmpty(arguments) ? info : info + " " + arguments;
    }

    internal static void AppendRuns(InlineCollection destination, string code, string? info)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(code);
        var spans = CodeSyntaxHighlighter.Highlight(code, info);
        // With no spans, the whole code becomes one uncoloured Run.
        if (spans.Count == 0)
        {
            destination.Add(new Run(code));
            return;
        }

        var cursor = 0;
        foreach (var span in spans)
        {
            // Spans are expected in ascending order without overlap. A span that starts before the
            // cursor, is empty, or runs past the end of the code is skipped; since the cursor does
            // not move, its text is still emitted later as part of a plain gap or trailing run.
            if (span.Start < cursor || span.Start < 0 || span.Length <= 0 ||
                span.Start > code.Length || span.Length > code.Length - span.Start)
                continue;
            if (span.Start > cursor)
                destination.Add(new Run(code[cursor..span.Start]));

            var run = new Run(code.Substring(span.Start, span.Length));
            // A resource reference, not a fixed brush, so the colour is looked up in the active
            // theme's resources.
            run.SetResourceReference(TextElement.ForegroundProperty, GetBrushKey(span.Kind));
            destination.Add(run);
            // For code "int x" with one Keyword span at 0 of length 3, this yields a
            // keyword-coloured "int" followed by " x" as a plain trailing run.
            cursor = span.Start + span.Length;
        }

        if (cursor < code.Length)
            destination.Add(new Run(code[cursor..]));
    }

    /// <summary>
    /// Unknown kinds fall back to the ordinary code foreground brush.
    /// </summary>
    internal static string GetBrushKey(CodeSyntaxTokenKind kind) => kind switch
    {
        CodeSyntaxTokenKind.Keyword => "SyntaxKeywordBrush",
        CodeSyntaxTokenKind.Type => "SyntaxTypeBrush",
        CodeSyntaxTokenKind.String => "SyntaxStringBrush",
        CodeSyntaxTokenKind.Number => "SyntaxNumberBrush",
        CodeSyntaxTokenKind.Comment => "SyntaxCommentBrush",
        CodeSyntaxTokenKind.Function => "SyntaxFunctionBrush",
        CodeSyntaxTokenKind.Operator => "SyntaxOperatorBrush",
        CodeSyntaxTokenKind.Property => "SyntaxPropertyBrush",
        CodeSyntaxTokenKind.ImportKeyword => "SyntaxImportKeywordBrush",
        CodeSyntaxTokenKind.Decorator => "SyntaxDecoratorBrush",
        CodeSyntaxTokenKind.FunctionDefinition => "SyntaxFunctionDefinitionBrush",
        CodeSyntaxTokenKind.Parameter => "SyntaxParameterBrush",
        CodeSyntaxTokenKind.SelfParameter => "SyntaxSelfParameterBrush",
        CodeSyntaxTokenKind.KeywordArgument => "SyntaxKeywordArgumentBrush",
        CodeSyntaxTokenKind.DocComment => "SyntaxDocCommentBrush",
        CodeSyntaxTokenKind.OwnershipKeyword => "SyntaxOwnershipKeywordBrush",
        CodeSyntaxTokenKind.StorageKeyword => "SyntaxStorageKeywordBrush",
        CodeSyntaxTokenKind.TechKeyword => "SyntaxTechKeywordBrush",
        _ => "CodeForegroundBrush"
    };
}
