/*
 * Decides whether an HTML source is an empty skeleton and, if it is, adds a default typography
 * style block to it, creating any missing head, body, html or doctype wrapper. An empty skeleton
 * holds nothing but whitespace, comments, one HTML doctype, the html, head, body and title
 * elements, and a few metadata tags. TryApply first has TryClassifyBlankSkeleton walk the source
 * map tokens, checking nesting with a stack and recording the structural tokens in a
 * BlankSkeleton; TryAcceptStartTag and TryReadAttributes vet each start tag. TryApply then picks a
 * newline style and either builds a canonical document, inserts markup at recorded token offsets,
 * or wraps the content in new head and body markup. A false result leaves the source unchanged.
 */
using System.Text;
using CalleVia.Models;

namespace CalleVia.Services;

internal static class HtmlDefaultTypographyPolicy
{
    /// <summary>
    /// This element goes just before an existing closing head tag, or inside a head that this class
    /// generates.
    /// </summary>
    private const string DefaultTypographyStyle =
        "<style id=\"ixberex-default-typography\">body { font-family: \"Segoe UI Variable Text\", \"Segoe UI\", sans-serif; font-size: 16px; line-height: 1.6; }</style>";

    /// <summary>
    /// Ordinal matching works here because TryReadAttributes lowercases every attribute name before
    /// these sets are consulted.
    /// </summary>
    private static readonly HashSet<string> HtmlAttributes = new(StringComparer.Ordinal) { "dir", "lang", "xmlns" };
    private static readonly HashSet<string> MetaAttributes = new(StringComparer.Ordinal) { "charset", "content", "http-equiv", "name" };
    /// <summary>
    /// Matched case-insensitively against the trimmed value of a meta name attribute, not against
    /// attribute names.
    /// </summary>
    private static readonly HashSet<string> BenignNamedMetadata = new(StringComparer.OrdinalIgnoreCase)
    {
        "application-name", "author", "description", "generator", "keywords", "viewport"
    };

    public static bool TryApply(
        string source,
        HtmlSourceEncoding encoding,
        HtmlSourceAnalysis analysis,
        out string styledSource)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(encoding);
        ArgumentNullException.ThrowIfNull(analysis);

        // Set before any check, so every false return hands back the input untouched.
        styledSource = source;
        if (!TryClassifyBlankSkeleton(source, analysis.SourceMap, out var skeleton))
        {
            return false;
        }

        // A charset found by encoding detection counts as well, so no second charset meta is
        // generated for it.
        skeleton.HasCharsetMetadata |= encoding.DeclarationKind is
            HtmlEncodingDeclarationKind.MetaHttpEquiv or HtmlEncodingDeclarationKind.MetaCharset;

        var newline = SelectNewline(source, analysis.Newlines);
        // A UTF-8 charset meta is added only when the detected code page is UTF-8 and no charset
        // metadata exists yet.
        var includeUtf8Charset = encoding.CodePage == Encoding.UTF8.CodePage
            && !skeleton.HasCharsetMetadata;
        // Empty or whitespace-only input is replaced wholesale by the canonical document rather
        // than patched.
        if (string.IsNullOrWhiteSpace(source))
        {
            styledSource = HtmlDefaultTypography.CreateCanonicalDocumentSource(newline, includeUtf8Charset);
            return true;
        }

        // With no newlines in the input, inserted markup stays on one line so the output keeps the
        // source's single-line shape.
        var separator = analysis.Newlines.Kind == HtmlNewlineKind.None ? string.Empty : newline;
        var insertions = new List<SourceInsertion>(2);
        // A closing head tag exists, so only the style is inserted, directly before it.
        if (skeleton.HeadEnd is not null)
        {
            insertions.Add(new SourceInsertion(
                skeleton.HeadEnd.Span.Start,
                DefaultTypographyStyle));
            // No body element: an empty body goes before the closing html tag, or is appended at
            // the end when there is none.
            if (skeleton.BodyStart is null)
            {
                var bodyMarkup = "<body></body>" + separator;
                if (skeleton.HtmlEnd is not null)
                {
                    insertions.Add(new SourceInsertion(skeleton.HtmlEnd.Span.Start, bodyMarkup));
                }
                else
                {
                    // Example: "<head></head>" with no newlines becomes the head with the style
                    // inside it, then "\r\n<body></body>", because SelectNewline falls back to
                    // CRLF and AppendWithBoundary adds it after the non-whitespace '>'.
                    styledSource = AppendWithBoundary(
                        ApplyInsertions(source, insertions),
                        "<body></body>",
                        newline);
                    return true;
                }
            }

            styledSource = ApplyInsertions(source, insertions);
            return true;
        }

        // The classifier rejects any element left open, so a missing closing head tag here means
        // there is no head element at all, and a whole one is built.
        var head = CreateHeadMarkup(newline, separator, includeUtf8Charset);
        // Body present without head: the new head goes immediately before the opening body tag.
        if (skeleton.BodyStart is not null)
        {
            insertions.Add(new SourceInsertion(skeleton.BodyStart.Span.Start, head + separator));
            styledSource = ApplyInsertions(source, insertions);
            return true;
        }

        // Only an html element, without head or body: head and an empty body are placed before its
        // closing tag.
        if (skeleton.HtmlEnd is not null)
        {
            insertions.Add(new SourceInsertion(
                skeleton.HtmlEnd.Span.Start,
                head + separator + "<body></body>" + separator));
            styledSource = ApplyInsertions(source, insertions);
            return true;
        }

        // No head, body or closing html tag, and unclosed elements are rejected, so there is no
        // html element either; what remains is doctype, title, meta, comments and whitespace,
        // which become head content.
        styledSource = WrapMetadataPrelude(source, skeleton.Doctype, newline, includeUtf8Charset);
        return true;
    }

    private static bool TryClassifyBlankSkeleton(
        string source,
        HtmlSourceMap sourceMap,
        out BlankSkeleton skeleton)
    {
        // A fresh skeleton is filled in as tokens are accepted; on a false return its contents are
        // ignored.
        skeleton = new BlankSkeleton();
        // A truncated token list does not cover the whole source, so nothing can be proven blank.
        if (sourceMap.IsTruncated)
        {
            return false;
        }

        // Holds the names of currently open elements; every end tag must match the innermost one.
        var openElements = new Stack<string>();
        var sawBody = false;
        var sawStructuralElement = false;
        var htmlCount = 0;
        var headCount = 0;
        var bodyCount = 0;
        var titleCount = 0;
        var doctypeCount = 0;
        foreach (var token in sourceMap.Tokens)
        {
            // Any malformed token makes the whole document ineligible.
            if (token.IsMalformed)
            {
                return false;
            }

            switch (token.Kind)
            {
                case HtmlSourceTokenKind.Text:
                    // Any visible character outside tags means real content, so the document is
                    // not blank.
                    if (!source.AsSpan(token.Span.Start, token.Span.Length).IsWhiteSpace())
                    {
                        return false;
                    }
                    break;
                case HtmlSourceTokenKind.RawText:
                    // Raw text is allowed only as the content of title, and only when it is
                    // whitespace, so "<title></title>" passes but a named title does not.
                    if (!string.Equals(token.Name, "title", StringComparison.Ordinal)
                        || !source.AsSpan(token.Span.Start, token.Span.Length).IsWhiteSpace())
                    {
                        return false;
                    }
                    break;
                case HtmlSourceTokenKind.Doctype:
                    doctypeCount++;
                    // At most one doctype, placed before any element, and it must be exactly the
                    // HTML doctype.
                    if (doctypeCount != 1
                        || openElements.Count != 0
                        || sawStructuralElement
                        || !IsHtmlDoctype(source.AsSpan(token.Span.Start, token.Span.Length)))
                    {
                        return false;
                    }

                    skeleton.Doctype = token;
                    break;
                case HtmlSourceTokenKind.StartTag:
                    if (!TryAcceptStartTag(
                            source,
                            token,
                            openElements,
                            ref sawBody,
                            ref sawStructuralElement,
                            ref htmlCount,
                            ref headCount,
                            ref bodyCount,
                            ref titleCount,
                            skeleton))
                    {
                        return false;
                    }

                    break;
                case HtmlSourceTokenKind.EndTag:
                    // Meta is never pushed on the stack, so a closing meta tag can't match and is
                    // rejected here explicitly; mismatched or stray end tags also fail.
                    if (token.Name is null
                        || token.Name is "meta"
                        || openElements.Count == 0
                        || !string.Equals(openElements.Peek(), token.Name, StringComparison.Ordinal))
                    {
                        return false;
                    }

                    openElements.Pop();
                    // End-tag positions are recorded because TryApply uses their start offsets as
                    // insertion points.
                    if (token.Name == "html")
                    {
                        skeleton.HtmlEnd = token;
                    }
                    else if (token.Name == "head")
                    {
                        skeleton.HeadEnd = token;
                    }
                    else if (token.Name == "body")
                    {
                        skeleton.BodyEnd = token;
                    }
                    break;
                // Comments may appear anywhere and are left in place.
                case HtmlSourceTokenKind.Comment:
                    break;
                default:
                    return false;
            }
        }

        // Every opened element must be closed by the end; for example "<html><head></head>" fails.
        return openElements.Count == 0;
    }

    private static bool TryAcceptStartTag(
        string source,
        HtmlSourceToken token,
        Stack<string> openElements,
        ref bool sawBody,
        ref bool sawStructuralElement,
        ref int htmlCount,
        ref int headCount,
        ref int bodyCount,
        ref int titleCount,
        BlankSkeleton skeleton)
    {
        // Only these five tag names are allowed, and the tag's attributes must parse completely.
        if (token.Name is not ("html" or "head" or "body" or "meta" or "title")
            || !TryReadAttributes(source, token, out var attributes, out var selfClosing))
        {
            return false;
        }

        // The innermost open element, or null at top level.
        var parent = openElements.Count == 0 ? null : openElements.Peek();
        switch (token.Name)
        {
            case "html":
                // Html: once only, not self-closing, at top level, before any other structural
                // element, and with only dir, lang or xmlns.
                if (++htmlCount != 1 || selfClosing || parent is not null || sawStructuralElement
                    || !AttributesAreAllowed(attributes, HtmlAttributes))
                {
                    return false;
                }

                skeleton.HtmlStart = token;
                sawStructuralElement = true;
                openElements.Push("html");
                return true;

            case "head":
                // Head: once only, before body, at top level or directly in html; once html has
                // appeared, head at top level after it has closed is refused. No attributes are
                // allowed.
                if (++headCount != 1 || selfClosing || sawBody || parent is not (null or "html")
                    || (htmlCount > 0 && parent != "html") || attributes.Count != 0)
                {
                    return false;
                }

                skeleton.HeadStart = token;
                sawStructuralElement = true;
                openElements.Push("head");
                return true;

            case "body":
                // Body follows the same placement rules as head but need not come after one; no
                // attributes are allowed.
                if (++bodyCount != 1 || selfClosing || parent is not (null or "html")
                    || (htmlCount > 0 && parent != "html") || attributes.Count != 0)
                {
                    return false;
                }

                skeleton.BodyStart = token;
                sawBody = true;
                sawStructuralElement = true;
                openElements.Push("body");
                return true;

            case "title":
                // Title: once only, before body, and never at top level once html has appeared. It
                // is pushed so its matching end tag pops it.
                if (++titleCount != 1 || selfClosing || sawBody || parent is not (null or "html" or "head")
                    || (htmlCount > 0 && parent is null) || attributes.Count != 0)
                {
                    return false;
                }

                openElements.Push("title");
                return true;

            case "meta":
                // A self-closing flag from the attribute parser must be backed by a '/' just
                // before the closing '>'.
                if (selfClosing && !SourceUsesExplicitSelfClosingSyntax(source, token))
                {
                    return false;
                }

                // Meta is a void element, so it is not pushed; it must sit in head, in html, or at
                // top level before any html element.
                if (sawBody
                    || parent is not (null or "html" or "head")
                    || (htmlCount > 0 && parent is null)
                    || !AttributesAreAllowed(attributes, MetaAttributes))
                {
                    return false;
                }

                if (attributes.ContainsKey("charset"))
                {
                    // A charset meta must carry nothing else, for example "<meta charset=utf-8>".
                    if (attributes.Count != 1)
                    {
                        return false;
                    }

                    skeleton.HasCharsetMetadata = true;
                    return true;
                }

                if (attributes.TryGetValue("http-equiv", out var httpEquiv))
                {
                    // Only a Content-Type declaration whose content names a charset is accepted,
                    // such as http-equiv="Content-Type" content="text/html; charset=utf-8"; every
                    // other http-equiv fails.
                    if (string.Equals(httpEquiv, "content-type", StringComparison.OrdinalIgnoreCase)
                        && attributes.Keys.All(name => name is "http-equiv" or "content")
                        && attributes.TryGetValue("content", out var contentType)
                        && contentType?.Contains("charset=", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        skeleton.HasCharsetMetadata = true;
                        return true;
                    }

                    return false;
                }

                if (attributes.TryGetValue("name", out var name))
                {
                    // Needs an allowlisted name plus content and nothing more, for example
                    // name="viewport" content="width=device-width"; a bare name attribute has a
                    // null value and fails.
                    return name is not null
                        && BenignNamedMetadata.Contains(name.Trim())
                        && attributes.ContainsKey("content")
                        && attributes.Keys.All(key => key is "name" or "content");
                }

                // A meta tag with only content, or with none of charset, http-equiv or name, is
                // not accepted.
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// True for an empty attribute set, since All holds vacuously.
    /// </summary>
    private static bool AttributesAreAllowed(
        IReadOnlyDictionary<string, string?> attributes,
        IReadOnlySet<string> allowed) => attributes.Keys.All(allowed.Contains);

    /// <summary>
    /// Parses one start tag's text into lowercased attribute names and raw values, with no entity
    /// decoding and a null value for an attribute given without '='. It returns true only when a
    /// closing '&gt;' is reached.
    /// </summary>
    private static bool TryReadAttributes(
        string source,
        HtmlSourceToken token,
        out Dictionary<string, string?> attributes,
        out bool selfClosing)
    {
        attributes = new Dictionary<string, string?>(StringComparer.Ordinal);
        selfClosing = false;
        var tokenSource = source.AsSpan(token.Span.Start, token.Span.Length);
        // Index 0 is the '<', so scanning starts just after it and then skips the tag name.
        var position = 1;
        while (position < tokenSource.Length && char.IsWhiteSpace(tokenSource[position]))
        {
            position++;
        }

        if (position < tokenSource.Length && tokenSource[position] == '/')
        {
            position++;
        }

        while (position < tokenSource.Length && char.IsWhiteSpace(tokenSource[position]))
        {
            position++;
        }

        while (position < tokenSource.Length && IsNameCharacter(tokenSource[position]))
        {
            position++;
        }

        while (position < tokenSource.Length)
        {
            while (position < tokenSource.Length && char.IsWhiteSpace(tokenSource[position]))
            {
                position++;
            }

            // Reaching '>' completes the tag; running off the end without one is a failure.
            if (position >= tokenSource.Length || tokenSource[position] == '>')
            {
                return position < tokenSource.Length;
            }

            // A '/' is accepted only as the self-closing marker right before '>'; "a/b" elsewhere
            // rejects the tag.
            if (tokenSource[position] == '/')
            {
                position++;
                while (position < tokenSource.Length && char.IsWhiteSpace(tokenSource[position]))
                {
                    position++;
                }

                if (position >= tokenSource.Length || tokenSource[position] != '>')
                {
                    return false;
                }

                selfClosing = true;
                return true;
            }

            var nameStart = position;
            while (position < tokenSource.Length && IsAttributeNameCharacter(tokenSource[position]))
            {
                position++;
            }

            if (position == nameStart)
            {
                return false;
            }

            // Lowercasing lets the ordinal allowlists and duplicate check treat "Charset" and
            // "charset" as one name.
            var name = tokenSource[nameStart..position].ToString().ToLowerInvariant();
            while (position < tokenSource.Length && char.IsWhiteSpace(tokenSource[position]))
            {
                position++;
            }

            string? value = null;
            if (position < tokenSource.Length && tokenSource[position] == '=')
            {
                position++;
                while (position < tokenSource.Length && char.IsWhiteSpace(tokenSource[position]))
                {
                    position++;
                }

                if (position >= tokenSource.Length)
                {
                    return false;
                }

                // A quoted value runs to the matching quote and must be closed before the token
                // ends.
                if (tokenSource[position] is '"' or '\'')
                {
                    var quote = tokenSource[position++];
                    var valueStart = position;
                    while (position < tokenSource.Length && tokenSource[position] != quote)
                    {
                        position++;
                    }

                    if (position >= tokenSource.Length)
                    {
                        return false;
                    }

                    value = tokenSource[valueStart..position].ToString();
                    position++;
                }
                else
                {
                    var valueStart = position;
                    // An unquoted value stops at whitespace, '/' or '>', so content=a/b ends at
                    // "a" and the following '/' then fails the tag.
                    while (position < tokenSource.Length
                        && !char.IsWhiteSpace(tokenSource[position])
                        && tokenSource[position] is not '/' and not '>')
                    {
                        position++;
                    }

                    if (position == valueStart)
                    {
                        return false;
                    }

                    value = tokenSource[valueStart..position].ToString();
                }
            }

            // A repeated attribute name, compared after lowercasing, rejects the tag.
            if (!attributes.TryAdd(name, value))
            {
                return false;
            }
        }

        // Only reached when the tag name runs to the end of the token, which means the tag has no
        // '>'.
        return false;
    }

    private static bool SourceUsesExplicitSelfClosingSyntax(string source, HtmlSourceToken token)
    {
        var tokenSource = source.AsSpan(token.Span.Start, token.Span.Length);
        // Starts one character before the end to skip the final '>' and then walks back over
        // whitespace, so "<meta charset=utf-8 />" counts.
        var position = tokenSource.Length - 2;
        while (position >= 0 && char.IsWhiteSpace(tokenSource[position]))
        {
            position--;
        }

        return position >= 0 && tokenSource[position] == '/';
    }

    private static bool IsHtmlDoctype(ReadOnlySpan<char> source)
    {
        // Whitespace inside the brackets is trimmed; the keyword and "html" must be separated by
        // whitespace and nothing may follow.
        if (source.Length < 3 || source[0] != '<' || source[^1] != '>')
        {
            return false;
        }

        var body = source[1..^1].Trim();
        // Example: "<!DOCTYPE html>" passes, while "<!doctypehtml>" and a doctype carrying a
        // public identifier fail.
        if (!body.StartsWith("!doctype".AsSpan(), StringComparison.OrdinalIgnoreCase)
            || body.Length == "!doctype".Length
            || !char.IsWhiteSpace(body["!doctype".Length]))
        {
            return false;
        }

        body = body["!doctype".Length..].Trim();
        return body.Equals("html".AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only used to step past the tag name, which stops at the first character outside this ASCII
    /// set.
    /// </summary>
    private static bool IsNameCharacter(char value) =>
        char.IsAsciiLetterOrDigit(value) || value is '-' or '.' or ':' or '_';

    /// <summary>
    /// Attribute names may contain anything except whitespace, NUL, quotes, '/', '&lt;', '=' and
    /// '&gt;'.
    /// </summary>
    private static bool IsAttributeNameCharacter(char value) =>
        !char.IsWhiteSpace(value) && value is not '\0' and not '"' and not '\'' and not '/' and not '<' and not '=' and not '>';

    private static string CreateHeadMarkup(string newline, string separator, bool includeUtf8Charset)
    {
        // Without a separator the head is a single line; otherwise each child sits on its own
        // line, indented by two spaces.
        if (separator.Length == 0)
        {
            return "<head>"
                + (includeUtf8Charset ? "<meta charset=\"utf-8\">" : string.Empty)
                + DefaultTypographyStyle
                + "</head>";
        }

        return string.Concat(
            "<head>",
            newline,
            includeUtf8Charset ? "  <meta charset=\"utf-8\">" + newline : string.Empty,
            "  ",
            DefaultTypographyStyle,
            newline,
            "</head>");
    }

    private static string SelectNewline(string source, HtmlNewlineProfile profile)
    {
        // Chooses the newline kind that appears most often; the maximum stays zero when the source
        // has no newlines.
        var maximum = Math.Max(
            profile.CrLfCount,
            Math.Max(profile.LineFeedCount, profile.CarriageReturnCount));
        var matchingKinds = (profile.CrLfCount == maximum && maximum > 0 ? 1 : 0)
            + (profile.LineFeedCount == maximum && maximum > 0 ? 1 : 0)
            + (profile.CarriageReturnCount == maximum && maximum > 0 ? 1 : 0);
        // Exactly one kind leads, for example CrLf 4, LineFeed 1, CarriageReturn 0 gives "\r\n".
        if (matchingKinds == 1)
        {
            return profile.CrLfCount == maximum
                ? "\r\n"
                : profile.LineFeedCount == maximum ? "\n" : "\r";
        }

        // On a tie, or with no counts, the first newline actually found in the source decides.
        for (var i = 0; i < source.Length; i++)
        {
            if (source[i] == '\r')
            {
                return i + 1 < source.Length && source[i + 1] == '\n' ? "\r\n" : "\r";
            }

            if (source[i] == '\n')
            {
                return "\n";
            }
        }

        // No newline in the source: the profile's kind decides, with CRLF for any other kind.
        return profile.Kind switch
        {
            HtmlNewlineKind.LineFeed => "\n",
            HtmlNewlineKind.CarriageReturn => "\r",
            _ => "\r\n",
        };
    }

    private static string ApplyInsertions(string source, IEnumerable<SourceInsertion> insertions)
    {
        var builder = new StringBuilder(source);
        // Inserting from the highest offset down keeps the lower offsets valid, since each insert
        // shifts only the text after it.
        foreach (var insertion in insertions.OrderByDescending(item => item.Index))
        {
            builder.Insert(insertion.Index, insertion.Text);
        }

        return builder.ToString();
    }

    private static string AppendWithBoundary(string source, string suffix, string newline)
    {
        if (source.Length == 0)
        {
            return suffix;
        }

        // A newline is added only when the source does not already end in whitespace.
        var boundary = char.IsWhiteSpace(source[^1]) ? string.Empty : newline;
        return source + boundary + suffix;
    }

    private static string WrapMetadataPrelude(
        string source,
        HtmlSourceToken? doctype,
        string newline,
        bool includeUtf8Charset)
    {
        // The original source becomes head content: generated openers go before it, and the style,
        // an empty body and all closers go after it.
        var charsetMarkup = includeUtf8Charset ? "  <meta charset=\"utf-8\">" + newline : string.Empty;
        var suffix = (source.Length > 0 && !char.IsWhiteSpace(source[^1]) ? newline : string.Empty)
            + "  " + DefaultTypographyStyle + newline
            + "</head>" + newline
            + "<body></body>" + newline
            + "</html>" + newline;
        if (doctype is null)
        {
            return string.Concat(
                "<!DOCTYPE html>",
                newline,
                "<html>",
                newline,
                "<head>",
                newline,
                charsetMarkup,
                source,
                suffix);
        }

        // An existing doctype is kept, and the new html and head openers follow right after its
        // end offset.
        var insertionPoint = doctype.Span.End;
        return string.Concat(
            source[..insertionPoint],
            newline,
            "<html>",
            newline,
            "<head>",
            newline,
            charsetMarkup,
            source[insertionPoint..],
            suffix);
    }

    /// <summary>
    /// Records the structural tokens found during classification and whether charset metadata is
    /// present.
    /// </summary>
    private sealed class BlankSkeleton
    {
        public HtmlSourceToken? Doctype { get; set; }
        public HtmlSourceToken? HtmlStart { get; set; }
        public HtmlSourceToken? HtmlEnd { get; set; }
        public HtmlSourceToken? HeadStart { get; set; }
        public HtmlSourceToken? HeadEnd { get; set; }
        public HtmlSourceToken? BodyStart { get; set; }
        public HtmlSourceToken? BodyEnd { get; set; }
        public bool HasCharsetMetadata { get; set; }
    }

    /// <summary>
    /// Index is an offset into the unmodified source, not into the partly edited text.
    /// </summary>
    private sealed record SourceInsertion(int Index, string Text);
}
