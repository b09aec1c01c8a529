/*
 * Splits HTML text into a gap-free run of lexical tokens in one left-to-right pass: text,
 * comments, doctypes, processing instructions, declarations, start and end tags, and raw text,
 * each with a line and column taken from a private line map. Analyze drives the loop and passes
 * tag-shaped constructs to AddMarkupToken, which uses FindTagEnd to find the closing '>'. After a
 * raw-text start tag such as script, it switches to FindRawTextEnd. After lexing it reports NUL
 * characters, resolves the body content span, and counts newline styles, then bundles the results
 * into an HtmlSourceAnalysis. ValidateProjectionPreflight is a separate check that takes a
 * finished map with its source and throws when token count or nesting depth exceeds the limits.
 * Every diagnostic passes through AddDiagnostic, which caps how many are kept.
 */
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>
/// Splits HTML source into lexical spans for the preview projection.
/// The source text is only read; it is never modified.
/// </summary>
internal static class HtmlSourceAnalyzer
{
    /// <summary>
    /// Elements whose content is taken verbatim up to the matching end tag instead of being
    /// tokenized as markup. The ordinal comparison works because Analyze lowercases every tag name
    /// before the lookup.
    /// </summary>
    private static readonly HashSet<string> RawTextElementNames = new(StringComparer.Ordinal)
    {
        "iframe",
        "noembed",
        "noframes",
        "plaintext",
        "script",
        "style",
        "textarea",
        "title",
        "xmp"
    };

    /// <summary>
    /// Elements that are never pushed onto a nesting stack because they take no end tag. Both the
    /// depth preflight and ResolveBodyContent consult this set using the lowercased names stored on
    /// tokens.
    /// </summary>
    private static readonly HashSet<string> VoidElementNames = new(StringComparer.Ordinal)
    {
        "area",
        "base",
        "br",
        "col",
        "embed",
        "hr",
        "img",
        "input",
        "link",
        "meta",
        "param",
        "source",
        "track",
        "wbr"
    };

    /// <summary>
    /// Checks the token count and the maximum nesting depth directly from the
    /// lexical stream, before any visual projection is built.
    /// </summary>
    public static void ValidateProjectionPreflight(
        string source,
        HtmlSourceMap sourceMap,
        HtmlDocumentLimits limits)
    {
        // A truncated map does not cover the whole source, so no count taken from it would be
        // meaningful.
        if (sourceMap.IsTruncated)
        {
            throw new HtmlProjectionLimitException(
                "The HTML source map reached its token safety limit. Source mode remains fully available.");
        }

        // The token count is padded by four before the comparison. With MaxDomNodes 100, a map of
        // 97 tokens already fails (97 + 4 = 101), while 96 tokens pass.
        if (sourceMap.Tokens.Count + 4 > limits.MaxDomNodes)
        {
            throw new HtmlProjectionLimitException(
                $"The HTML source contains more than {limits.MaxDomNodes:N0} potential DOM nodes. " +
                "Source mode remains fully available.");
        }

        // Names of the currently open elements. Only well-formed start tags that are not void
        // elements and do not end in "/>" are pushed.
        List<string> elementStack = [];
        foreach (HtmlSourceToken token in sourceMap.Tokens)
        {
            if (token.Kind == HtmlSourceTokenKind.StartTag &&
                token.Name is not null &&
                !token.IsMalformed &&
                !VoidElementNames.Contains(token.Name) &&
                !IsSelfClosing(source, token.Span))
            {
                elementStack.Add(token.Name);
                // Depth is padded by three. With MaxDomDepth 10, opening the eighth nested element
                // throws (8 + 3 = 11 > 10).
                if (elementStack.Count + 3 > limits.MaxDomDepth)
                {
                    throw new HtmlProjectionLimitException(
                        $"The HTML source exceeds the {limits.MaxDomDepth:N0}-level visual " +
                        "projection depth limit. Source mode remains fully available.");
                }
            }
            else if (token.Kind == HtmlSourceTokenKind.EndTag && token.Name is not null)
            {
                // An end tag closes the most recent open element of the same name and everything
                // opened after it. For example, [div, p, span] followed by </p> leaves [div]. An
                // end tag with no open match is ignored.
                int matchIndex = elementStack.FindLastIndex(
                    element => element == token.Name);
                if (matchIndex >= 0)
                {
                    elementStack.RemoveRange(matchIndex, elementStack.Count - matchIndex);
                }
            }
        }
    }

    /// <summary>
    /// Produces a deterministic lexical partition of the source together with
    /// its newline profile and diagnostics.
    /// </summary>
#pragma warning disable CA1502 // The explicit lexer preserves byte-level malformed-markup ownership.
    public static HtmlSourceAnalysis Analyze(string source, HtmlDocumentLimits limits)
#pragma warning restore CA1502
    {
        List<HtmlParseDiagnostic> diagnostics = [];
        List<HtmlSourceToken> tokens = [];
        // Built once up front so each span can get its 1-based line and column by binary search
        // instead of rescanning the text.
        HtmlLineMap lineMap = new(source);
        bool truncated = false;
        // Non-null while the lexer is inside a raw-text element. It holds that element's name so
        // the next iteration searches only for its closing tag.
        string? rawTextElement = null;

        int index = 0;

        // An over-long source only adds a warning anchored at offset 0. Lexing still runs over the
        // full text.
        if (source.Length > limits.MaxDomCharacters)
        {
            AddDiagnostic(
                diagnostics,
                limits,
                "HTML_DOM_PROJECTION_LIMIT",
                $"This HTML source has {source.Length:N0} characters, above the " +
                $"{limits.MaxDomCharacters:N0}-character visual projection limit. Source mode remains fully available.",
                HtmlParseDiagnosticSeverity.Warning,
                lineMap.CreateSpan(0, 0));
        }

        while (index < source.Length)
        {
            // The cap is checked before each token is emitted, so at most MaxSourceTokens tokens
            // exist. The rest of the source gets no tokens, and the truncated flag later makes
            // ResolveBodyContent return no body span.
            if (tokens.Count >= limits.MaxSourceTokens)
            {
                truncated = true;
                AddDiagnostic(
                    diagnostics,
                    limits,
                    "HTML_SOURCE_MAP_LIMIT",
                    "The HTML source map reached its safety limit. Source editing remains " +
                    "exact, but visual editing is disabled past this point.",
                    HtmlParseDiagnosticSeverity.Warning,
                    lineMap.CreateSpan(index, 0));
                break;
            }

            if (rawTextElement is not null)
            {
                // In raw-text mode, everything up to the matching end tag becomes one RawText
                // token tagged with the element name. The end tag itself is lexed as an ordinary
                // EndTag on the next iteration.
                int rawTextEnd = FindRawTextEnd(source, rawTextElement, index);
                if (rawTextEnd < 0)
                {
                    // No terminator was found, so the rest of the source is raw text. This is
                    // always the case for plaintext.
                    tokens.Add(new HtmlSourceToken(
                        HtmlSourceTokenKind.RawText,
                        lineMap.CreateSpan(index, source.Length - index),
                        rawTextElement));
                    index = source.Length;
                    break;
                }

                // Skips an empty RawText token when the end tag follows at once, as in
                // "<script></script>". Clearing rawTextElement still lets the loop move on.
                if (rawTextEnd > index)
                {
                    tokens.Add(new HtmlSourceToken(
                        HtmlSourceTokenKind.RawText,
                        lineMap.CreateSpan(index, rawTextEnd - index),
                        rawTextElement));
                }

                index = rawTextEnd;
                rawTextElement = null;
                continue;
            }

            // A text run extends to the next '<' or to the end of the source.
            if (source[index] != '<')
            {
                int next = source.IndexOf('<', index);
                if (next < 0)
                {
                    next = source.Length;
                }

                tokens.Add(new HtmlSourceToken(
                    HtmlSourceTokenKind.Text,
                    lineMap.CreateSpan(index, next - index)));
                index = next;
                continue;
            }

            // The search for "-->" begins after the four opening characters, so "<!-->" is not
            // closed by its own dashes. An unterminated comment absorbs the rest of the source.
            if (source.AsSpan(index).StartsWith("<!--", StringComparison.Ordinal))
            {
                int end = source.IndexOf(
                    "-->",
                    index + 4,
                    StringComparison.Ordinal);
                bool malformed = end < 0;
                int length = malformed ? source.Length - index : end + 3 - index;
                HtmlSourceSpan commentSpan = lineMap.CreateSpan(index, length);
                tokens.Add(new HtmlSourceToken(
                    HtmlSourceTokenKind.Comment,
                    commentSpan,
                    IsMalformed: malformed));
                if (malformed)
                {
                    AddDiagnostic(
                        diagnostics,
                        limits,
                        "HTML_COMMENT_UNTERMINATED",
                        "The HTML comment is not terminated. AngleSharp will recover it for preview; source text remains unchanged.",
                        HtmlParseDiagnosticSeverity.Warning,
                        commentSpan);
                }

                index += length;
                continue;
            }

            // Doctype is matched case-insensitively and tested before the general "<!" branch,
            // which would otherwise label it a Declaration.
            if (source.AsSpan(index).StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase))
            {
                index = AddMarkupToken(
                    source,
                    index,
                    HtmlSourceTokenKind.Doctype,
                    name: null,
                    tokens,
                    diagnostics,
                    limits,
                    lineMap);
                continue;
            }

            // Uses the same pattern as comments: the token ends at the first "?>", or runs to the
            // end of the source and is flagged malformed.
            if (source.AsSpan(index).StartsWith("<?", StringComparison.Ordinal))
            {
                int end = source.IndexOf("?>", index + 2, StringComparison.Ordinal);
                bool malformed = end < 0;
                int length = malformed ? source.Length - index : end + 2 - index;
                HtmlSourceSpan instructionSpan = lineMap.CreateSpan(index, length);
                tokens.Add(new HtmlSourceToken(
                    HtmlSourceTokenKind.ProcessingInstruction,
                    instructionSpan,
                    IsMalformed: malformed));
                if (malformed)
                {
                    AddDiagnostic(
                        diagnostics,
                        limits,
                        "HTML_PROCESSING_INSTRUCTION_UNTERMINATED",
                        "The processing instruction is not terminated.",
                        HtmlParseDiagnosticSeverity.Warning,
                        instructionSpan);
                }

                index += length;
                continue;
            }

            if (source.AsSpan(index).StartsWith("<!", StringComparison.Ordinal))
            {
                index = AddMarkupToken(
                    source,
                    index,
                    HtmlSourceTokenKind.Declaration,
                    null,
                    tokens,
                    diagnostics,
                    limits,
                    lineMap);
                continue;
            }

            // Whitespace between "</" and the name is skipped only for end tags. For a start tag
            // the name must begin right after '<'.
            bool endTag = index + 1 < source.Length && source[index + 1] == '/';
            int nameStart = index + (endTag ? 2 : 1);
            while (endTag && nameStart < source.Length && char.IsWhiteSpace(source[nameStart]))
            {
                nameStart++;
            }

            int nameEnd = nameStart;
            while (nameEnd < source.Length && IsTagNameCharacter(source[nameEnd]))
            {
                nameEnd++;
            }

            // A '<' not followed by a name character, such as "< b" or "<>", becomes a
            // one-character malformed Text token. Lexing then resumes at the next character.
            if (nameEnd == nameStart)
            {
                tokens.Add(new HtmlSourceToken(
                    HtmlSourceTokenKind.Text,
                    lineMap.CreateSpan(index, 1),
                    IsMalformed: true));
                index++;
                continue;
            }

            // Lowercasing makes the set lookups and the end-tag matching in later passes
            // insensitive to the source's case.
            string elementName = source[nameStart..nameEnd].ToLowerInvariant();
            int tokenCountBefore = tokens.Count;
            index = AddMarkupToken(
                source,
                index,
                endTag ? HtmlSourceTokenKind.EndTag : HtmlSourceTokenKind.StartTag,
                elementName,
                tokens,
                diagnostics,
                limits,
                lineMap);
            // Raw-text mode starts only after a well-formed raw-text start tag that does not end
            // in "/>". For example, after "<script/>" the markup that follows is lexed normally.
            if (!endTag &&
                tokenCountBefore < tokens.Count &&
                !tokens[^1].IsMalformed &&
                RawTextElementNames.Contains(elementName) &&
                !IsSelfClosing(source, tokens[^1].Span))
            {
                rawTextElement = elementName;
            }
        }

        // A literal NUL is reported as a warning only; the source itself
        // remains byte-preserving.
        for (int i = source.IndexOf('\0'); i >= 0; i = source.IndexOf('\0', i + 1))
        {
            // Each NUL occurrence gets its own one-character warning, subject to the diagnostics
            // cap.
            AddDiagnostic(
                diagnostics,
                limits,
                "HTML_NULL_CHARACTER",
                "The source contains a null character. AngleSharp replaces it for preview; source mode preserves it.",
                HtmlParseDiagnosticSeverity.Warning,
                lineMap.CreateSpan(i, 1));
        }

        (HtmlSourceSpan? bodyContentSpan, bool wrapsWholeDocument) = ResolveBodyContent(
            source,
            tokens,
            lineMap,
            diagnostics,
            limits,
            truncated);

        // Each branch above advances index by exactly the length of the token it adds, so the
        // tokens tile the source without gaps or overlaps up to the truncation point.
        HtmlSourceMap sourceMap = new(
            tokens,
            source.Length,
            truncated,
            bodyContentSpan,
            wrapsWholeDocument);
        // Newlines are counted over the whole source, even when the token map was truncated.
        HtmlNewlineProfile newlines = AnalyzeNewlines(source);

        return new HtmlSourceAnalysis(
            sourceMap,
            newlines,
            diagnostics.ToArray());
    }

    /// <summary>
    /// Emits one token from start through the next unquoted '&gt;' and returns the offset just past
    /// it. With no closing '&gt;', the token runs to the end of the source and is flagged
    /// malformed, and the returned offset ends the main loop.
    /// </summary>
    private static int AddMarkupToken(
        string source,
        int start,
        HtmlSourceTokenKind kind,
        string? name,
        ICollection<HtmlSourceToken> tokens,
        ICollection<HtmlParseDiagnostic> diagnostics,
        HtmlDocumentLimits limits,
        HtmlLineMap lineMap)
    {
        // The search starts after the '<' so the opening bracket is not examined.
        int tagEnd = FindTagEnd(source, start + 1);
        bool malformed = tagEnd < 0;
        int length = malformed ? source.Length - start : tagEnd + 1 - start;
        HtmlSourceSpan span = lineMap.CreateSpan(start, length);

        tokens.Add(new HtmlSourceToken(kind, span, name, malformed));
        if (malformed)
        {
            AddDiagnostic(
                diagnostics,
                limits,
                "HTML_TAG_UNTERMINATED",
                "A markup construct is not terminated. AngleSharp will recover it for preview; source text remains unchanged.",
                HtmlParseDiagnosticSeverity.Warning,
                span);
        }

        return start + length;
    }

    /// <summary>
    /// Finds the closing right angle bracket outside attribute quotes.
    /// </summary>
    private static int FindTagEnd(string source, int start)
    {
        // '\0' means "outside quotes". A quote opens only outside quotes and closes only on the
        // same character, so in title="a>b" the inner '>' does not end the tag. A lone apostrophe
        // keeps the scan going past later '>' characters until another apostrophe appears.
        char quote = '\0';
        for (int i = start; i < source.Length; i++)
        {
            char value = source[i];
            if (quote != '\0')
            {
                if (value == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            if (value == '"' || value == '\'')
            {
                quote = value;
            }
            else if (value == '>')
            {
                return i;
            }
        }

        return -1;
    }

    private static bool IsSelfClosing(string source, HtmlSourceSpan span)
    {
        // Every caller checks IsMalformed first, so the span ends with '>'. Starting two
        // characters before the end and skipping whitespace finds the character before it. For
        // example, "<br />" yields '/', so the method returns true.
        int index = span.End - 2;
        while (index >= span.Start && char.IsWhiteSpace(source[index]))
        {
            index--;
        }

        return index >= span.Start && source[index] == '/';
    }

    private static int FindRawTextEnd(string source, string elementName, int start)
    {
        // A plaintext element never ends, so the rest of the source is always raw text.
        if (elementName == "plaintext")
        {
            return -1;
        }

        string terminator = "</" + elementName;
        int search = start;
        while (search < source.Length)
        {
            // A candidate counts only when "</name" is followed by whitespace, '/', '>' or the end
            // of the source, compared without case. For example, "</scripts" is skipped and the
            // search continues after it.
            int candidate = source.IndexOf(terminator, search, StringComparison.OrdinalIgnoreCase);
            if (candidate < 0)
            {
                return -1;
            }

            int nameEnd = candidate + terminator.Length;
            bool boundary = nameEnd >= source.Length ||
                char.IsWhiteSpace(source[nameEnd]) ||
                source[nameEnd] == '/' ||
                source[nameEnd] == '>';
            if (boundary)
            {
                return candidate;
            }

            search = nameEnd;
        }

        return -1;
    }

    private static bool IsTagNameCharacter(char value)
    {
        // Only ASCII letters and digits plus '-', '.', ':' and '_' are accepted, so a non-ASCII
        // letter after '<' makes the '<' plain text.
        return char.IsAsciiLetterOrDigit(value) || value is '-' or '.' or ':' or '_';
    }

    /// <summary>
    /// Resolves the span between the single top-level body start and end tags.
    /// Returns null with <see langword="false" /> when the map was truncated or
    /// the body boundary is ambiguous. Returns the whole source with
    /// <see langword="true" /> when no document shell is present.
    /// </summary>
    private static (HtmlSourceSpan? BodyContentSpan, bool WrapsWholeDocument) ResolveBodyContent(
        string source,
        IReadOnlyList<HtmlSourceToken> tokens,
        HtmlLineMap lineMap,
        ICollection<HtmlParseDiagnostic> diagnostics,
        HtmlDocumentLimits limits,
        bool truncated)
    {
        // A truncated map may be missing the real body tags, so no boundary is reported.
        if (truncated)
        {
            return (null, false);
        }

        List<HtmlSourceToken> bodyStarts = [];
        List<HtmlSourceToken> bodyEnds = [];
        List<string> elementStack = [];
        // Body tags nested inside template, svg or math content are not treated as document
        // boundaries. These counters track that nesting.
        int templateDepth = 0;
        int foreignContentDepth = 0;
        bool hasRecognizedDocumentShell = false;
        bool boundaryHasMalformedStructure = false;

        foreach (HtmlSourceToken token in tokens)
        {
            if (token.Kind == HtmlSourceTokenKind.Doctype &&
                templateDepth == 0 &&
                foreignContentDepth == 0)
            {
                hasRecognizedDocumentShell = true;
                continue;
            }

            if (token.Kind == HtmlSourceTokenKind.StartTag && token.Name is not null)
            {
                bool topLevel = templateDepth == 0 && foreignContentDepth == 0;
                if (topLevel &&
                    (token.Name == "html" || token.Name == "head"))
                {
                    hasRecognizedDocumentShell = true;
                }

                if (topLevel && token.Name == "body")
                {
                    hasRecognizedDocumentShell = true;
                    // A body start is accepted only when every open element is html; an empty
                    // stack also qualifies. In "<html><head></head><body>" the stack is [html], so
                    // it is accepted; "<div><body>" marks the boundary as ambiguous.
                    bool wrappedInHtmlOnly = elementStack.All(element => element == "html");
                    if (!token.IsMalformed && wrappedInHtmlOnly)
                    {
                        bodyStarts.Add(token);
                    }
                    else
                    {
                        boundaryHasMalformedStructure = true;
                    }
                }

                if (!token.IsMalformed &&
                    !VoidElementNames.Contains(token.Name) &&
                    !IsSelfClosing(source, token.Span))
                {
                    elementStack.Add(token.Name);
                }

                // Template nesting is not counted inside foreign content, and svg or math is not
                // counted inside a template. Each counter therefore only tracks the context that
                // was entered first.
                if (token.Name == "template" && foreignContentDepth == 0)
                {
                    templateDepth++;
                }
                else if (token.Name is "svg" or "math" && templateDepth == 0)
                {
                    foreignContentDepth++;
                }

                continue;
            }

            if (token.Kind == HtmlSourceTokenKind.EndTag && token.Name is not null)
            {
                string endName = token.Name;
                if (templateDepth == 0 && foreignContentDepth == 0 && endName == "body")
                {
                    hasRecognizedDocumentShell = true;
                    if (!token.IsMalformed)
                    {
                        bodyEnds.Add(token);
                    }
                    else
                    {
                        boundaryHasMalformedStructure = true;
                    }
                }

                // The counters are decremented only when positive, so stray end tags cannot drive
                // them negative.
                if (endName == "template" && foreignContentDepth == 0 && templateDepth > 0)
                {
                    templateDepth--;
                }
                else if (endName is "svg" or "math" && templateDepth == 0 && foreignContentDepth > 0)
                {
                    foreignContentDepth--;
                }

                int matching = elementStack.FindLastIndex(
                    element => element == endName);
                if (matching >= 0)
                {
                    elementStack.RemoveRange(matching, elementStack.Count - matching);
                }
            }
        }

        // Success needs exactly one well-formed body start and one body end in order. The returned
        // span covers the content between them, excluding both tags. For example, "<body>x</body>"
        // at offset 0 gives start 6 and length 1.
        if (!boundaryHasMalformedStructure &&
            bodyStarts.Count == 1 &&
            bodyEnds.Count == 1 &&
            bodyStarts[0].Span.End <= bodyEnds[0].Span.Start)
        {
            return (
                lineMap.CreateSpan(
                    bodyStarts[0].Span.End,
                    bodyEnds[0].Span.Start - bodyStarts[0].Span.End),
                false);
        }

        // With no top-level doctype, html, head or body tag, the whole source is treated as body
        // content and reported as wrapping the whole document.
        if (bodyStarts.Count == 0 &&
            bodyEnds.Count == 0 &&
            !boundaryHasMalformedStructure &&
            !hasRecognizedDocumentShell)
        {
            return (lineMap.CreateSpan(0, source.Length), true);
        }

        // Every other case ends here with a warning and no span, for example two body starts, a
        // body start without an end, or a document shell with no body tags.
        AddDiagnostic(
            diagnostics,
            limits,
            "HTML_BODY_BOUNDARY_AMBIGUOUS",
            "The document body boundary is ambiguous. Source editing remains " +
            "available; visual body replacement is disabled to protect " +
            "surrounding markup.",
            HtmlParseDiagnosticSeverity.Warning,
            lineMap.CreateSpan(0, 0));
        return (null, false);
    }

    private static HtmlNewlineProfile AnalyzeNewlines(string source)
    {
        int crLf = 0;
        int lineFeed = 0;
        int carriageReturn = 0;

        for (int i = 0; i < source.Length; i++)
        {
            if (source[i] == '\r')
            {
                // A CRLF pair is counted once, and its LF is skipped so it is not also counted as
                // a bare LF. For example, "a\r\nb\nc" gives crLf 1 and lineFeed 1, so the kind is
                // Mixed.
                if (i + 1 < source.Length && source[i + 1] == '\n')
                {
                    crLf++;
                    i++;
                }
                else
                {
                    carriageReturn++;
                }
            }
            else if (source[i] == '\n')
            {
                lineFeed++;
            }
        }

        int distinctKinds = (crLf > 0 ? 1 : 0) + (lineFeed > 0 ? 1 : 0) + (carriageReturn > 0 ? 1 : 0);
        HtmlNewlineKind kind = distinctKinds switch
        {
            0 => HtmlNewlineKind.None,
            1 when crLf > 0 => HtmlNewlineKind.CrLf,
            1 when lineFeed > 0 => HtmlNewlineKind.LineFeed,
            1 => HtmlNewlineKind.CarriageReturn,
            _ => HtmlNewlineKind.Mixed
        };
        return new HtmlNewlineProfile(kind, crLf, lineFeed, carriageReturn);
    }

    private static void AddDiagnostic(
        ICollection<HtmlParseDiagnostic> diagnostics,
        HtmlDocumentLimits limits,
        string code,
        string message,
        HtmlParseDiagnosticSeverity severity,
        HtmlSourceSpan span)
    {
        // Diagnostics beyond MaxDiagnostics are dropped without notice; the first ones are kept in
        // order.
        if (diagnostics.Count < limits.MaxDiagnostics)
        {
            diagnostics.Add(new HtmlParseDiagnostic(code, message, severity, span));
        }
    }

    private sealed class HtmlLineMap
    {
        private readonly int[] _starts;

        public HtmlLineMap(string source)
        {
            List<int> starts = [0];
            for (int i = 0; i < source.Length; i++)
            {
                // CR, LF and CRLF each end one line. A CRLF pair is one break, so the next line
                // starts after the LF. The rule matches AnalyzeNewlines.
                if (source[i] == '\r')
                {
                    if (i + 1 < source.Length && source[i + 1] == '\n')
                    {
                        i++;
                    }

                    starts.Add(i + 1);
                }
                else if (source[i] == '\n')
                {
                    starts.Add(i + 1);
                }
            }

            _starts = [.. starts];
        }

        public HtmlSourceSpan CreateSpan(int start, int length)
        {
            int exact = Array.BinarySearch(_starts, start);
            int lineIndex = exact >= 0 ? exact : ~exact - 1;
            return new HtmlSourceSpan(
                start,
                length,
                lineIndex + 1,
                start - _starts[lineIndex] + 1);
        }
    }
}
