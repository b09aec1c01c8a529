/*
 * Decides whether an HTML email body may be edited visually, returning false with a user-facing
 * reason at the first problem found. IsSafe checks in order: NUL characters; a source analysis
 * from HtmlDocumentService that must not be truncated or contain malformed tokens or error
 * diagnostics; an AngleSharp parse whose elements are checked one by one against size, depth,
 * element, attribute, link and CSS rules; and finally a raw-text check on explicit html, head and
 * body tags. Any exception other than OutOfMemoryException becomes a refusal, so a parse failure
 * never yields true.
 */
using AngleSharp;
using AngleSharp.Css;
using AngleSharp.Dom;
using AngleSharp.Html;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>
/// Fail-closed editability policy for text/html email bodies.
/// Compatible visual markup may be edited in WYSIWYG mode; active or resource-bearing markup remains source-only.
/// </summary>
internal static class EmailHtmlAuthoringPolicy
{
    /// <summary>
    /// Limits on the number of elements visited and on ancestor count; exceeding either stops the
    /// walk with a refusal.
    /// </summary>
    private const int MaxNodes = 100000;
    private const int MaxDepth = 256;

    /// <summary>
    /// Compared case-insensitively against each parsed element's LocalName, so any occurrence
    /// anywhere in the document refuses editing.
    /// </summary>
    private static readonly HashSet<string> ForbiddenElements = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "script", "iframe", "frame", "frameset", "object", "embed", "applet", "base", "link", "noscript", "template", "portal",
        "svg", "math", "audio", "video", "source", "track", "canvas", "img", "picture",
        "form", "input", "button", "select", "textarea", "option"
    };

    /// <summary>
    /// Refused on every element, in addition to on-prefixed handler names and the names tested
    /// inline in IsSafe.
    /// </summary>
    private static readonly HashSet<string> ResourceAttributes = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "src", "srcset", "xlink:href", "action", "formaction", "poster", "background", "longdesc", "manifest", "ping", "data"
    };

    /// <summary>
    /// Matched case-insensitively as substrings, after the broader character and word tests in
    /// ContainsDangerousCss.
    /// </summary>
    private static readonly string[] DangerousCssTokens = { "url(", "@import", "expression(", "behavior:", "-moz-binding", "javascript:", "vbscript:", "data:" };

    public static bool IsSafe(string html, out string reason)
    {
        System.ArgumentNullException.ThrowIfNull(html);
        // The reason stays empty only when the method returns true; every false path assigns a
        // message first.
        reason = string.Empty;

        if (html.IndexOf('\0') >= 0)
        {
            reason = "The HTML body contains a NUL character.";
            return false;
        }

        try
        {
            // Source-level ambiguity is rejected before parsing, because the parser repairs
            // malformed markup silently and the repaired DOM could differ from the stored bytes.
            var sourceAnalysis = HtmlDocumentService.AnalyzeSource(html);
            if (sourceAnalysis.SourceMap.IsTruncated
                || sourceAnalysis.SourceMap.Tokens.Any(token => token.IsMalformed)
                || sourceAnalysis.Diagnostics.Any(diagnostic => diagnostic.Severity == HtmlParseDiagnosticSeverity.Error))
            {
                reason = "The HTML source is structurally ambiguous and remains read-only.";
                return false;
            }

            // The document is disposed when the try block exits, including on the early returns
            // inside the loop.
            using var document = new HtmlParser().ParseDocument(html);
            var nodeCount = 0;
            foreach (var element in document.All)
            {
                // document.All yields elements only, so text and comment nodes do not count toward
                // MaxNodes.
                if (++nodeCount > MaxNodes || GetDepth(element) > MaxDepth)
                {
                    reason = "The HTML body exceeds the safe DOM complexity limit.";
                    return false;
                }

                if (ForbiddenElements.Contains(element.LocalName))
                {
                    reason = $"The HTML body contains resource-bearing or active <{element.LocalName}> markup.";
                    return false;
                }

                // A meta element is accepted only when it has neither http-equiv nor content, so
                // for example a charset-only meta passes.
                if (element.LocalName.Equals("meta", System.StringComparison.OrdinalIgnoreCase
                    ) && (element.HasAttribute("http-equiv") || element.HasAttribute("content")))
                {
                    reason = "Active HTTP-equivalent metadata is not editable in an email body.";
                    return false;
                }

                foreach (var attribute in element.Attributes)
                {
                    var name = attribute.Name;
                    // The prefix test refuses every attribute name starting with "on" in any case,
                    // such as onclick or ONLOAD.
                    if (name.StartsWith("on", System.StringComparison.OrdinalIgnoreCase)
                        || name is "srcdoc" or "nonce" or "integrity" or "contenteditable" or "autofocus"
                        || ResourceAttributes.Contains(name))
                    {
                        reason = $"The HTML body contains active or resource-bearing '{name}' markup.";
                        return false;
                    }

                    // An href is allowed only on a elements. The next check then limits its value
                    // to safe link forms.
                    if (name.Equals("href", System.StringComparison.OrdinalIgnoreCase) && !element.LocalName.Equals("a", System.StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "The HTML body contains an unsupported resource reference.";
                        return false;
                    }

                    if (name.Equals("href", System.StringComparison.OrdinalIgnoreCase) && !IsSafeLink(attribute.Value))
                    {
                        reason = "The HTML body contains an unsafe link scheme.";
                        return false;
                    }

                    if (name.Equals("style", System.StringComparison.OrdinalIgnoreCase) && ContainsDangerousCss(attribute.Value))
                    {
                        reason = "The HTML body contains resource-bearing or active inline CSS.";
                        return false;
                    }
                }

                // Text inside a style element goes through the same CSS test as inline style
                // attributes.
                if (element.LocalName.Equals("style", System.StringComparison.OrdinalIgnoreCase) && ContainsDangerousCss(element.TextContent))
                {
                    reason = "The HTML body contains resource-bearing or active CSS.";
                    return false;
                }
            }

            // Parser repair can infer omitted envelope boundaries. Refuse editing when explicit
            // html/head/body start tags are present without a matching end tag.
            if (!HasBalancedExplicitBoundary(html, "html") || !HasBalancedExplicitBoundary(html, "head") || !HasBalancedExplicitBoundary(html, "body"))
            {
                reason = "The HTML envelope is structurally ambiguous and remains read-only.";
                return false;
            }

            return true;
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            reason = "The HTML body could not be parsed into a safe, unambiguous DOM.";
            return false;
        }
    }

    /// <summary>
    /// Very broad test: any backslash, at sign, parenthesis or comment opener fails, so "color:
    /// rgb(0,0,0)" is refused because of its '('.
    /// </summary>
    private static bool ContainsDangerousCss(string css)
    {
        return css.Contains('\\')
            || css.Contains('@')
            || css.Contains('(')
            || css.Contains("/*", System.StringComparison.Ordinal)
            || css.Contains("url", System.StringComparison.OrdinalIgnoreCase)
            || css.Contains("image", System.StringComparison.OrdinalIgnoreCase)
            || css.Contains("src", System.StringComparison.OrdinalIgnoreCase)
            || DangerousCssTokens.Any(token => css.Contains(token, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Counts ancestor elements. The root html element has depth 0, and a div directly inside body
    /// has depth 2.
    /// </summary>
    private static int GetDepth(IElement element)
    {
        var depth = 0;
        for (IElement? current = element.ParentElement; current is not null; current = current.ParentElement)
        {
            depth++;
        }

        return depth;
    }

    /// <summary>
    /// True when no "&lt;name" text occurs. Otherwise it requires "&lt;/name" somewhere after the
    /// first occurrence; nesting and counts are not compared.
    /// </summary>
    private static bool HasBalancedExplicitBoundary(string html, string name)
    {
        var start = html.IndexOf("<" + name, StringComparison.OrdinalIgnoreCase);
        return start < 0 || html.IndexOf("</" + name, start, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Empty values and values starting with '#', '.' or '/' pass. A parsable absolute URI passes
    /// only with the http, https or mailto scheme, so "javascript:x" fails. Any other value passes
    /// only if it has no colon, so "page.html" passes.
    /// </summary>
    private static bool IsSafeLink(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0 || trimmed[0] is '#' or '.' or '/')
        {
            return true;
        }

        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            ? uri.Scheme is "http" or "https" or "mailto"
            : !trimmed.Contains(':', StringComparison.Ordinal);
    }
}
