/*
 * Turns a parsed HTML document into a display projection for a visual editor, and later turns
 * edited body HTML back into markup that can be saved. In display mode, SanitizeCore removes
 * listed elements, event and URL attributes and rejected CSS. It also moves accepted link targets,
 * image sources and form actions into data-ixberex- attributes stamped with the session token, and
 * disables form controls. In persistence mode, TrySanitizeVisualEdit reparses the edited body and
 * runs SanitizeCore with a catalog, which copies marker values back only on elements whose owner
 * matches that catalog's token and then strips every data-ixberex- attribute.
 * ClassifyVisualEditSafety allows saving only when a persistence round trip of the projected body
 * reproduces the exact source text between the body tags. A successful SanitizeCore hands its new
 * resource catalog to the returned projection; on failure it disposes the catalog itself.
 */
using System.Runtime.CompilerServices;

using AngleSharp.Dom;

using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

using CalleVia.Models;

namespace CalleVia.Html;

/// <summary>Sanitizes an owned HTML DOM for a display-only editor.</summary>
internal sealed class HtmlEditorSanitizer
{
    /// <summary>
    /// Size limits. The style sheet limit is 1,048,576 characters and the rule limit counts '{'
    /// characters. The node count is checked twice: once by the raw tag scan, once on the parsed
    /// element list. The depth of 256 applies to the parsed tree.
    /// </summary>
    private const int MaxStyleSheetCharacters = 1_048_576;
    private const int MaxStyleRuleCount = 20_000;
    private const int MaxVisualNodeCount = 100_000;
    private const int MaxVisualDepth = 256;

    /// <summary>
    /// Matched against LocalName; each match is removed from the document together with its whole
    /// subtree. The meta elements that IsBenignMetadata accepts are also removed, but they are not
    /// counted or reported.
    /// </summary>
    private static readonly HashSet<string> RemovedElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "iframe", "frame", "frameset", "object", "embed", "applet", "base", "link", "meta",
        "noscript", "template", "portal", "svg", "math", "audio", "video", "source", "track", "canvas",
    };

    /// <summary>
    /// Any attribute named here is removed unless one of the element-specific branches in
    /// SanitizeCore keeps, moves or restores it.
    /// </summary>
    private static readonly HashSet<string> UrlAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "src", "srcset", "href", "xlink:href", "action", "formaction", "poster", "background",
        "cite", "longdesc", "manifest", "ping",
    };

    /// <summary>
    /// Matched as case-insensitive substrings, both on raw CSS and on CSS after escape decoding, so
    /// a single hit rejects the whole style value or sheet.
    /// </summary>
    private static readonly string[] DangerousCssTokens =
    [
        "url(", "@import", "expression(", "behavior:", "-moz-binding", "javascript:", "vbscript:", "data:",
    ];

    /// <summary>
    /// Only these attributes of the html and body elements are copied into the projection; all
    /// others on those two elements are dropped from it.
    /// </summary>
    private static readonly HashSet<string> ProjectedRootAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "class", "id", "style", "dir", "lang", "title",
    };

    private static readonly HashSet<string> BenignMetadataNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "description", "author", "keywords", "generator", "application-name", "viewport",
    };

    /// <summary>
    /// Used only by the raw depth scan, so that these tags, which never get a closing tag, do not
    /// raise the depth count.
    /// </summary>
    private static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param",
        "source", "track", "wbr",
    };

    /// <summary>
    /// Passed to every catalog this instance creates, so all sanitizations share the budget object
    /// that the constructor picks.
    /// </summary>
    private readonly HtmlResourceBudgetCoordinator _resourceBudget;

    public HtmlEditorSanitizer(HtmlResourceBudgetCoordinator? resourceBudget = null)
        => _resourceBudget = resourceBudget ?? HtmlResourceBudgetCoordinator.Shared;

    /// <summary>
    /// Display-mode entry point: with no persistence catalog, markers are written and values are
    /// moved out of live attributes. The returned projection holds the newly created resource
    /// catalog, which this method does not dispose.
    /// </summary>
    public HtmlSanitizedProjection Sanitize(
        IHtmlDocument document,
        Uri? documentUri,
        string sessionToken,
        CancellationToken cancellationToken = default,
        HtmlEditorResourceCatalog? reusableResources = null)
        => SanitizeCore(document,
            documentUri,
            sessionToken,
            persistenceCatalog: null,
            reusableResources,
            cancellationToken);


    /// <summary>
    /// Decides whether visual edits can be saved. It compares the exact source text between the
    /// body tags with the result of sanitizing projection.BodyHtml in persistence mode, and sets
    /// CanPersistVisualEdits only when the two strings are equal ordinal.
    /// </summary>
    public HtmlSanitizedProjection ClassifyVisualEditSafety(
        HtmlSanitizedProjection projection,
        string source,
        HtmlSourceMap sourceMap)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sourceMap);

        // Persistence trust is decided from the bounded, immutable source snapshot. Touched bytes and
        // an open session can never create exactness or safety after capture.
        HtmlSourceSpan? bodyContentSpan = null;
        // The exact body counts only when the source map was not truncated and the body content
        // span lies inside the source string; otherwise exactBody stays null and the later checks
        // refuse.
        var exactBodyAvailable = !sourceMap.IsTruncated &&
            sourceMap.TryGetBodyContentSpan(out bodyContentSpan) &&
            bodyContentSpan!.Start >= 0 &&
            bodyContentSpan.End <= source.Length;
        // Starts as the given projection and is replaced only when outer comments or whitespace
        // are trimmed from its body.
        var reconstructed = projection;
        string? exactBody = null;
        if (exactBodyAvailable)
        {
            exactBody = source[bodyContentSpan!.Start..bodyContentSpan.End];
        }

        var roundTripBody = string.Empty;
        // Uses the same 524,288-character limit as TrySanitizeVisualEdit. The projection's own
        // catalog serves as the persistence catalog, so markers owned by that catalog's session
        // token are restored during the round trip.
        var roundTripAllowed = exactBodyAvailable &&
            reconstructed.BodyHtml.Length <= 512 * 1024 &&
            !reconstructed.HasRenderingOrBehaviorLoss &&
            TrySanitizeVisualEdit(reconstructed.BodyHtml, reconstructed.Resources, out roundTripBody);

        // A mismatch may come only from comments or whitespace that ended up inside the body
        // instead of around it. The body is trimmed when the source proves this, then the round
        // trip is run again on the trimmed body.
        if (roundTripAllowed && !string.Equals(exactBody, roundTripBody, StringComparison.Ordinal))
        {
            reconstructed = RemoveParserReparentedOuterTrivia(reconstructed, exactBody!, roundTripBody, source, sourceMap, bodyContentSpan!);
            roundTripAllowed = TrySanitizeVisualEdit(reconstructed.BodyHtml, reconstructed.Resources, out roundTripBody);
        }

        if (!roundTripAllowed || !string.Equals(exactBody, roundTripBody, StringComparison.Ordinal))
        {
            var refusal = "Visual editing is read-only for this HTML structure. Use Source mode to preserve every untouched byte.";
            // Distinct keeps the refusal text from appearing twice when the incoming warnings
            // already contain it.
            var refusalWarnings = reconstructed.Warnings
                .Concat([refusal])
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            return reconstructed with { Warnings = refusalWarnings, CanPersistVisualEdits = false, VisualEditRefusalReason = refusal };
        }

        return reconstructed with { CanPersistVisualEdits = true, VisualEditRefusalReason = null };
    }


    /// <summary>
    /// Removes leading and trailing comments and whitespace from BodyHtml when the round trip
    /// differs from the exact body only by them, and the source shows that same text just outside
    /// the body tags. For example, exactBody "&lt;p&gt;x&lt;/p&gt;" and roundTripBody
    /// "&lt;!--c--&gt;\n&lt;p&gt;x&lt;/p&gt;\n" give prefix "&lt;!--c--&gt;\n" and suffix "\n". Any
    /// failed check returns the projection unchanged.
    /// </summary>
    private static HtmlSanitizedProjection RemoveParserReparentedOuterTrivia(
        HtmlSanitizedProjection projection,
        string exactBody,
        string? roundTripBody,
        string source,
        HtmlSourceMap sourceMap,
        HtmlSourceSpan bodyContentSpan)
    {
        if (projection.HasRenderingOrBehaviorLoss || string.Equals(roundTripBody, exactBody, StringComparison.Ordinal))
        {
            return projection;
        }

        // Takes the first ordinal occurrence of the exact body inside the round trip; anything
        // before it is the prefix and anything after it is the suffix.
        var startIndex = roundTripBody?.IndexOf(exactBody, StringComparison.Ordinal) ?? -1;
        if (startIndex < 0)
        {
            return projection;
        }

        var prefix = roundTripBody![..startIndex];
        var suffix = roundTripBody[(startIndex + exactBody.Length)..];
        // The trim is applied to projection.BodyHtml, not to the round trip, so BodyHtml must
        // begin and end with the same prefix and suffix. Both pieces must contain only whitespace
        // and complete comments.
        if ((prefix.Length == 0 && suffix.Length == 0) ||
            !IsInertOuterTrivia(prefix) || !IsInertOuterTrivia(suffix) ||
            !projection.BodyHtml.StartsWith(prefix, StringComparison.Ordinal) ||
            !projection.BodyHtml.EndsWith(suffix, StringComparison.Ordinal))
        {
            return projection;
        }

        if (prefix.Length > 0)
        {
            // The body start tag must end exactly where the body content span starts; the token
            // before it marks the start of the gap whose text the prefix may match.
            var bodyStart = sourceMap.Tokens.FirstOrDefault(token => token.Kind == HtmlSourceTokenKind.StartTag &&
                string.Equals(token.Name, "body", StringComparison.OrdinalIgnoreCase) &&
                token.Span.End == bodyContentSpan.Start);
            var beforeTag = bodyStart is null
                ? null
                : sourceMap.Tokens.LastOrDefault(token => token.Span.End <= bodyStart.Span.Start);
            if (bodyStart is null || beforeTag is null)
            {
                return projection;
            }
            var gapBefore = source[beforeTag.Span.End..bodyStart.Span.Start];
            // The second candidate is the run of comment tokens, whitespace-only text tokens and
            // gaps just before the body tag, which can reach further back than the single
            // untokenized gap.
            var actualTail = GetContiguousOuterTriviaTail(source, sourceMap.Tokens, bodyStart.Span.Start);
            if (!MatchesOuterTriviaCandidate(prefix, gapBefore) &&
                !MatchesOuterTriviaCandidate(prefix, actualTail))
            {
                return projection;
            }
        }

        // The body end tag must start exactly where the content span ends. The last html end tag
        // after it, if there is one, bounds the text that may account for the suffix.
        var bodyEnd = sourceMap.Tokens.FirstOrDefault(token => token.Kind == HtmlSourceTokenKind.EndTag &&
            string.Equals(token.Name, "body", StringComparison.OrdinalIgnoreCase) &&
            token.Span.Start == bodyContentSpan.End);
        var htmlEnd = sourceMap.Tokens.LastOrDefault(token => token.Kind == HtmlSourceTokenKind.EndTag &&
            string.Equals(token.Name, "html", StringComparison.OrdinalIgnoreCase) &&
            token.Span.Start >= bodyContentSpan.End);
        // Refuses when there is no matching body end tag, when a span runs past the source, or
        // when the html end tag starts before the body end tag finishes.
        if (bodyEnd is null || bodyEnd.Span.End > source.Length || (htmlEnd is not null && (bodyEnd.Span.End > htmlEnd.Span.Start || htmlEnd.Span.End > source.Length)))
        {
            return projection;
        }

        if (suffix.Length > 0)
        {
            // The suffix may match the text between the body and html end tags (or up to the end
            // of the source when no html end tag exists), the text after the html end tag, or both
            // joined without the html end tag itself.
            var actualGapAfter = htmlEnd is null ? source[bodyEnd.Span.End..] : source[bodyEnd.Span.End..htmlEnd.Span.Start];
            var documentTail = htmlEnd is null ? string.Empty : source[htmlEnd.Span.End..];
            if (!MatchesOuterTriviaCandidate(suffix, actualGapAfter) &&
                !MatchesOuterTriviaCandidate(suffix, documentTail) &&
                !MatchesOuterTriviaCandidate(suffix, actualGapAfter + documentTail))
            {
                return projection;
            }
        }

        // For example, with a prefix of 9 characters, a suffix of 1 and a BodyHtml of 18
        // characters, the kept range is [9..17].
        var projectedBody = projection.BodyHtml[prefix.Length..(projection.BodyHtml.Length - suffix.Length)];
        return projection with { BodyHtml = projectedBody };
    }

    /// <summary>
    /// Converts CRLF pairs first, then lone CRs, so "a\r\nb\rc" becomes "a\nb\nc". This matches the
    /// newline normalization the HTML parser applies to its input, so source text and parsed output
    /// can be compared.
    /// </summary>
    private static string NormalizeHtmlNewlines(string value)
        => value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    /// <summary>
    /// The source candidate must itself be only whitespace and comments, and both sides are
    /// compared only after newline normalization.
    /// </summary>
    private static bool MatchesOuterTriviaCandidate(string relocated, string candidate)
        => IsInertOuterTrivia(candidate) && string.Equals(NormalizeHtmlNewlines(candidate), NormalizeHtmlNewlines(relocated), StringComparison.Ordinal);

    /// <summary>
    /// Walks the tokens from last to first and moves start back over each comment token, or each
    /// whitespace-only text token, when the gap between it and start is also whitespace or
    /// comments. It stops at the first token that breaks this. Tokens ending after the current
    /// start, such as the body tag itself, are skipped. The result is empty when nothing precedes
    /// the boundary this way.
    /// </summary>
    private static string GetContiguousOuterTriviaTail(
        string source,
        IReadOnlyList<HtmlSourceToken> tokens,
        int boundary)
    {
        var start = boundary;
        for (var index = tokens.Count - 1; index >= 0; index--)
        {
            var token = tokens[index];
            if (token.Span.End > start)
            {
                continue;
            }
            var gap = source[token.Span.End..start];
            if (!IsInertOuterTrivia(gap))
            {
                break;
            }
            var tokenText = source.Substring(token.Span.Start, token.Span.Length);
            if (token.Kind != HtmlSourceTokenKind.Comment &&
                (token.Kind != HtmlSourceTokenKind.Text || !tokenText.AsSpan().IsWhiteSpace()))
            {
                break;
            }
            start = token.Span.Start;
        }

        return source[start..boundary];
    }

    /// <summary>
    /// Returns true for the empty string and for any mix of whitespace and complete "&lt;!-- ...
    /// --&gt;" comments. For example, " &lt;!--a--&gt;\n" is accepted, while "&lt;!--a" and "x" are
    /// not. The "--&gt;" search starts after the four opening characters, so "&lt;!--&gt;" on its
    /// own is rejected.
    /// </summary>
    private static bool IsInertOuterTrivia(string value)
    {
        var offset = 0;
        while (offset < value.Length)
        {
            if (char.IsWhiteSpace(value[offset]))
            {
                offset++;
                continue;
            }

            if (!value.AsSpan(offset).StartsWith("<!--".AsSpan(), StringComparison.Ordinal))
            {
                return false;
            }
            var end = value.IndexOf("-->", offset + 4, StringComparison.Ordinal);
            if (end < 0)
            {
                return false;
            }
            offset = end + 3;
        }

        return true;
    }


    /// <summary>
    /// Sanitizes edited body HTML for saving, restoring approved original values and removing
    /// private session markers.
    /// </summary>
    public bool TrySanitizeVisualEdit(string bodyHtml, HtmlEditorResourceCatalog currentResources, out string sanitizedBodyHtml)
    {
        // A null catalog throws, but a null body only returns false. The out value is set to empty
        // before any check, so every early false leaves it empty.
        ArgumentNullException.ThrowIfNull(currentResources);
        sanitizedBodyHtml = string.Empty;
        if (bodyHtml is null || bodyHtml.Length > 512 * 1024)
        {
            return false;
        }

        try
        {
            // A cheap text scan runs before parsing, so input with too many tags, too much nesting
            // or a tag with no closing '>' is rejected without building a DOM.
            if (!HasSafeVisualComplexity(bodyHtml))
            {
                return false;
            }

            var parser = new HtmlParser(new HtmlParserOptions { IsEmbedded = false, IsKeepingSourceReferences = false, IsStrictMode = false });
            // The fragment is wrapped in a full document so that the parser places it inside body,
            // which is what SanitizeCore reads back through Body.InnerHtml.
            var parsed = parser.ParseDocument("<!doctype html><html><head></head><body>" + bodyHtml + "</body></html>");
            // Parsed limits: at most 100,000 elements and a node depth of 256. Depth counts from
            // the document node, so body content starts at depth 3.
            if (parsed.All.Length > MaxVisualNodeCount || GetMaximumDepth(parsed) > MaxVisualDepth)
            {
                return false;
            }

            // The "persistence" token only satisfies SanitizeCore's non-empty check and names the
            // throwaway catalog; restore decisions compare owner markers with
            // currentResources.SessionToken.
            var sanitized = SanitizeCore(parsed, documentUri: null, sessionToken: "persistence", persistenceCatalog: currentResources, reusableResources: null, cancellationToken: CancellationToken.None);
            try
            {
                sanitizedBodyHtml = sanitized.BodyHtml;
                return true;
            }
            finally
            {
                // The catalog that SanitizeCore created for this pass is disposed here, so only
                // the body string leaves this method.
                sanitized.Resources.Dispose();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Makes one pass over a snapshot of all elements to handle element removal, markers and
    /// attributes. Head style blocks are then merged into one CSS string and removed, and body
    /// style blocks are checked in place. persistenceCatalog selects the mode: null means display,
    /// non-null means saving.
    /// </summary>
    private HtmlSanitizedProjection SanitizeCore(
        IHtmlDocument document,
        Uri? documentUri,
        string sessionToken,
        HtmlEditorResourceCatalog? persistenceCatalog,
        HtmlEditorResourceCatalog? reusableResources,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionToken);

        var warnings = new List<string>();
        // A new catalog is created on every call; it is disposed in the finally block unless the
        // projection takes it over.
        var resources = new HtmlEditorResourceCatalog(sessionToken, documentUri, _resourceBudget, reusableResources);
        var adoptedSuccessfully = false;
        try
        {
            var removedElementCount = 0;
            var removedAttributeCount = 0;
            var blockedResourceCount = 0;
            var removedStyleCount = 0;
            var changed = false;
            // The snapshot lets elements be removed during the loop. Elements inside an already
            // removed subtree are still visited, but changes to them no longer reach the document.
            var elements = document.All.ToArray();
            var iteration = 0;
            foreach (var element in elements)
            {
                // Cancellation is checked on the first element and then on every 256th, since
                // iteration & 0xFF is zero for 0, 256, 512 and so on.
                if ((iteration++ & 0xFF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                if (RemovedElements.Contains(element.LocalName))
                {
                    // Benign meta elements are still removed from the document, but they neither
                    // count as blocked nor set changed.
                    var benignMetadata = IsBenignMetadata(element);
                    changed |= !benignMetadata;
                    element.Remove();
                    if (!benignMetadata)
                    {
                        removedElementCount++;
                    }
                    continue;
                }

                var persistenceMode = persistenceCatalog is not null;
                if (!persistenceMode)
                {
                    // Display mode deletes any data-ixberex- attributes already in the input, so
                    // the only markers left are the ones this pass writes with the current session
                    // token.
                    foreach (var attribute in element.Attributes.Where(attribute => attribute.Name.StartsWith("data-ixberex-", StringComparison.OrdinalIgnoreCase)).ToArray())
                    {
                        element.RemoveAttribute(attribute.Name);
                        removedAttributeCount++;
                        changed = true;
                    }
                }

                // Markers are restored only when the element's owner value equals the catalog's
                // token exactly. Elements with another token or no owner keep their markers until
                // the final strip, and their stored values are lost.
                var restoreOwnedMarkers = persistenceMode &&
                    string.Equals(element.GetAttribute("data-ixberex-owner"), persistenceCatalog!.SessionToken, StringComparison.Ordinal);
                var restoredImageSource = false;
                // The href is restored before the attribute snapshot below is taken, so the
                // restored value then goes through the anchor href check like any other href.
                if (restoreOwnedMarkers && element.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase))
                {
                    var displayHref = element.GetAttribute("data-ixberex-href");
                    if (displayHref is not null && IsSafeDisplayLink(displayHref))
                    {
                        element.SetAttribute("href", displayHref);
                        element.RemoveAttribute("data-ixberex-href");
                    }
                }

                // restoredImageSource lets the img src branch below keep this restored value
                // instead of blocking it.
                if (restoreOwnedMarkers && element.LocalName.Equals("img", StringComparison.OrdinalIgnoreCase))
                {
                    var originalSource = element.GetAttribute("data-ixberex-original-src");
                    if (originalSource is not null && IsSafePersistedResourceSource(originalSource))
                    {
                        element.SetAttribute("src", originalSource);
                        element.RemoveAttribute("data-ixberex-original-src");
                        element.RemoveAttribute("data-ixberex-blocked-resource");
                        restoredImageSource = true;
                    }
                }

                // The action is restored only when IsSafePersistedResourceSource accepts it, but
                // the form markers and aria-disabled are removed either way.
                if (restoreOwnedMarkers && element.LocalName.Equals("form", StringComparison.OrdinalIgnoreCase))
                {
                    var originalAction = element.GetAttribute("data-ixberex-original-action");
                    if (originalAction is not null && IsSafePersistedResourceSource(originalAction))
                    {
                        element.SetAttribute("action", originalAction);
                    }
                    element.RemoveAttribute("data-ixberex-original-action");
                    element.RemoveAttribute("data-ixberex-inert-form");
                    element.RemoveAttribute("aria-disabled");
                }

                // Display mode adds this marker only to controls that were not already disabled.
                // Removing disabled here therefore puts back the original state, while controls
                // that started disabled stay disabled.
                if (restoreOwnedMarkers && element.HasAttribute("data-ixberex-disabled-control"))
                {
                    element.RemoveAttribute("data-ixberex-disabled-control");
                    element.RemoveAttribute("disabled");
                    element.RemoveAttribute("aria-disabled");
                }

                if (element.LocalName.Equals("form", StringComparison.OrdinalIgnoreCase) && !persistenceMode)
                {
                    element.SetAttribute("data-ixberex-owner", resources.SessionToken);
                    element.SetAttribute("data-ixberex-inert-form", "");
                    element.SetAttribute("aria-disabled", "true");
                }

                // The "is ... or ..." pattern binds tighter than &&, so the mode and disabled
                // checks apply to all five element names.
                if (element.LocalName is "input" or "button" or "select" or "textarea" or "option" &&
                    !persistenceMode && !element.HasAttribute("disabled"))
                {
                    element.SetAttribute("data-ixberex-owner", resources.SessionToken);
                    element.SetAttribute("data-ixberex-disabled-control", "");
                    element.SetAttribute("disabled", string.Empty);
                    element.SetAttribute("aria-disabled", "true");
                }

                // The snapshot is taken after the markers were added above. Those added names,
                // such as data-ixberex-owner and aria-disabled, are neither removal names nor URL
                // attributes, so they pass through unchanged.
                foreach (var attribute in element.Attributes.ToArray())
                {
                    var name = attribute.Name;
                    // Any attribute name starting with "on" is removed, whatever follows.
                    if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("srcdoc", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("nonce", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("integrity", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("contenteditable", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("autofocus", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("target", StringComparison.OrdinalIgnoreCase))
                    {
                        element.RemoveAttribute(name);
                        removedAttributeCount++;
                        changed = true;
                        continue;
                    }

                    if (name.Equals("style", StringComparison.OrdinalIgnoreCase))
                    {
                        // A rejected inline style removes the whole attribute; an accepted one is
                        // rewritten only when trimming changed it.
                        if (!TrySanitizeInlineStyle(attribute.Value, out var sanitizedStyle))
                        {
                            element.RemoveAttribute(name);
                            removedAttributeCount++;
                            changed = true;
                        }
                        else if (!string.Equals(sanitizedStyle, attribute.Value, StringComparison.Ordinal)) element.SetAttribute(name, sanitizedStyle);
                        continue;
                    }

                    // Attributes that are neither removal names, style nor URL attributes are kept
                    // as they are.
                    if (!UrlAttributes.Contains(name))
                    {
                        continue;
                    }

                    // The img src checks run in order. A catalog mapping back to an original
                    // source wins first. Then, in persistence mode, a raster data URI or a src
                    // restored from the marker is kept. Then, in display mode, the catalog's proxy
                    // path is used. Anything else is blocked.
                    if (element.LocalName.Equals("img", StringComparison.OrdinalIgnoreCase) && name.Equals("src", StringComparison.OrdinalIgnoreCase))
                    {
                        // In persistence mode, a value that the catalog maps back, such as a proxy
                        // path it issued, is replaced by the original source it returns.
                        if (persistenceCatalog?.TryRestoreOriginalSource(attribute.Value, out var restoredSource) == true)
                        {
                            element.SetAttribute("src", restoredSource);
                            continue;
                        }

                        if (persistenceCatalog is not null &&
                            HtmlEditorResourceCatalog.IsSafeRasterDataUri(attribute.Value))
                        {
                            continue;
                        }

                        if (persistenceCatalog is not null && restoredImageSource)
                        {
                            continue;
                        }

                        if (persistenceCatalog is null && resources.TryRewriteImageSource(attribute.Value, out var proxyPath))
                        {
                            element.SetAttribute("src", proxyPath);
                            continue;
                        }
                        // A blocked src that IsSafePersistedResourceSource accepts is kept in a
                        // marker so a later save can restore it. In persistence mode, the final
                        // strip removes these markers, so the src is simply dropped.
                        if (IsSafePersistedResourceSource(attribute.Value))
                        {
                            element.SetAttribute("data-ixberex-owner", resources.SessionToken);
                            element.SetAttribute("data-ixberex-original-src", attribute.Value);
                        }
                        element.RemoveAttribute(name);
                        element.SetAttribute("data-ixberex-blocked-resource", "");
                        blockedResourceCount++;
                        changed = true;
                        continue;
                    }

                    // An href accepted by IsSafeDisplayLink is moved into a marker in display
                    // mode, so the displayed link has no href; in persistence mode the href stays.
                    // A rejected href falls through and is removed.
                    if (element.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase) && name.Equals("href", StringComparison.OrdinalIgnoreCase) &&
                        IsSafeDisplayLink(attribute.Value))
                    {
                        if (!persistenceMode)
                        {
                            element.SetAttribute("data-ixberex-owner", resources.SessionToken);
                            element.SetAttribute("data-ixberex-href", attribute.Value);
                            element.RemoveAttribute("href");
                        }
                        continue;
                    }

                    if (!persistenceMode && element.LocalName.Equals("form", StringComparison.OrdinalIgnoreCase) && name.Equals("action", StringComparison.OrdinalIgnoreCase) &&
                        IsSafePersistedResourceSource(attribute.Value))
                    {
                        element.SetAttribute("data-ixberex-owner", resources.SessionToken);
                        element.SetAttribute("data-ixberex-original-action", attribute.Value);
                        element.RemoveAttribute("action");
                        continue;
                    }

                    // When saving, an action survives only on a form owned by this catalog's
                    // session and only when IsSafePersistedResourceSource accepts it; otherwise
                    // the removal below drops it.
                    if (persistenceMode && restoreOwnedMarkers && element.LocalName.Equals("form", StringComparison.OrdinalIgnoreCase) && name.Equals("action", StringComparison.OrdinalIgnoreCase) &&
                        IsSafePersistedResourceSource(attribute.Value))
                    {
                        continue;
                    }

                    // Any remaining URL attribute is removed here, for example srcset, ping, href
                    // on anything other than an anchor, or an href that IsSafeDisplayLink
                    // rejected.
                    element.RemoveAttribute(name);
                    removedAttributeCount++;
                    changed = true;
                }

                if (persistenceMode)
                {
                    // Never persist renderer or session state. After copying approved values above, every
                    // private restore marker must disappear before the document can be saved.
                    foreach (var privateAttribute in element.Attributes.Where(attribute => attribute.Name.StartsWith("data-ixberex-", StringComparison.OrdinalIgnoreCase)).ToArray())
                    {
                        element.RemoveAttribute(privateAttribute.Name);
                    }
                }
            }

            // Only style elements inside head are merged into the projection's CSS string. Each is
            // checked separately, so one rejected sheet does not drop the others.
            var styleElements = document.Head?.QuerySelectorAll("style").ToArray() ?? Array.Empty<IElement>();
            var sheets = new List<string>();
            foreach (var styleElement in styleElements)
            {
                if (TrySanitizeStyleSheet(styleElement.TextContent, out var sanitized))
                {
                    sheets.Add(sanitized);
                }
                else
                {
                    removedStyleCount++;
                    changed = true;
                }
            }
            var combinedTrustedCss = string.Join(Environment.NewLine, sheets);
            // Head style elements are removed whether or not their text was accepted; accepted
            // text survives only in combinedTrustedCss.
            foreach (var styleElement in styleElements)
            {
                styleElement.Remove();
            }

            // Body style elements stay in place so their position in the body is kept. An accepted
            // sheet comes back unchanged, so its text is reassigned as it was.
            var bodyStyles = document.Body?.QuerySelectorAll("style").ToArray() ?? Array.Empty<IElement>();
            foreach (var styleElement in bodyStyles)
            {
                if (TrySanitizeStyleSheet(styleElement.TextContent, out var sanitized))
                {
                    styleElement.TextContent = sanitized;
                }
                else
                {
                    styleElement.Remove();
                    // A rejected body style block counts both as a blocked element and as a
                    // blocked style block, so it appears in two warnings.
                    removedElementCount++;
                    removedStyleCount++;
                    changed = true;
                }
            }

            // A warning is added only for a count above zero, so a document with nothing blocked
            // produces no warnings.
            if (removedElementCount > 0) warnings.Add($"Blocked {removedElementCount} active HTML element(s) in Visual mode.");
            if (removedAttributeCount > 0) warnings.Add($"Blocked {removedAttributeCount} active HTML attribute(s) in Visual mode.");
            if (blockedResourceCount > 0) warnings.Add($"Blocked {blockedResourceCount} remote or unsafe resource(s) in Visual mode.");
            if (removedStyleCount > 0) warnings.Add($"Blocked {removedStyleCount} active or oversized style block(s) in Visual mode.");

            var projection = new HtmlSanitizedProjection(
                document.Title ?? string.Empty,
                document.Body?.InnerHtml ?? string.Empty,
                combinedTrustedCss,
                GetProjectedRootAttributes(document.DocumentElement),
                GetProjectedRootAttributes(document.Body),
                resources,
                warnings.AsReadOnly(),
                changed);
            // From here on the projection owns the catalog, and the finally block leaves it open.
            adoptedSuccessfully = true;
            return projection;
        }
        finally
        {
            if (!adoptedSuccessfully)
            {
                resources.Dispose();
            }
        }
    }

    /// <summary>
    /// On success the trimmed value is returned, so " color:red " becomes "color:red" and the
    /// caller rewrites the attribute.
    /// </summary>
    private static bool TrySanitizeInlineStyle(string value, out string sanitized)
    {
        var candidate = value.Trim();
        sanitized = candidate;
        // This is a blacklist substring check. An empty style or any listed token, including
        // user-modify and tokens spelled with CSS escapes, drops the whole attribute rather than
        // only the declaration.
        if (candidate.Length == 0 || DangerousCssTokens.Any(token => candidate.Contains(token, StringComparison.OrdinalIgnoreCase)) || candidate.Contains("user-modify", StringComparison.OrdinalIgnoreCase) || HasEscapedDangerousCss(candidate))
        {
            sanitized = string.Empty;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rejects whitespace-only text, more than 1,048,576 characters, more than 20,000 '{'
    /// characters, or any listed token. Unlike the inline check, accepted text is returned without
    /// trimming.
    /// </summary>
    private static bool TrySanitizeStyleSheet(string value, out string sanitized)
    {
        sanitized = value;
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaxStyleSheetCharacters ||
            value.Count(character => character == '{') > MaxStyleRuleCount ||
            DangerousCssTokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
            value.Contains("user-modify", StringComparison.OrdinalIgnoreCase) ||
            HasEscapedDangerousCss(value))
        {
            sanitized = string.Empty;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Resolves CSS escape sequences and checks the result against the same blocked tokens.
    /// </summary>
    private static bool HasEscapedDangerousCss(string value)
    {
        // Text with no backslash has no escapes, so the plain token check already made by the
        // caller is enough.
        if (!value.Contains('\\'))
        {
            return false;
        }
        var decoded = DecodeCssEscapes(value);
        return DangerousCssTokens.Any(token => decoded.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
            decoded.Contains("user-modify", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decodes CSS escapes. A backslash followed by up to six hex digits becomes that code point,
    /// and one following whitespace character (or a CRLF pair) is consumed. Any other escaped
    /// character stands for itself. For example, "\75 rl(" decodes to "url(" and "\(" to "(". A
    /// trailing backslash is kept.
    /// </summary>
    private static string DecodeCssEscapes(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (character != '\\' || index + 1 >= value.Length)
            {
                builder.Append(character);
                continue;
            }
            var start = index + 1;
            var end = start;
            while (end < value.Length && end - start < 6 && char.IsAsciiHexDigit(value[end])) end++;
            // A backslash that is not followed by a hex digit escapes the next character
            // literally, and the loop skips past that character.
            if (end == start)
            {
                builder.Append(value[start]);
                index = start;
                continue;
            }
            var codePoint = Convert.ToInt32(value.Substring(start, end - start), 16);
            // Zero, surrogate values and values above 0x10FFFF all decode to U+FFFD, as CSS
            // decoding does.
            builder.Append(codePoint is > 0 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF)
                ? char.ConvertFromUtf32(codePoint)
                : "\uFFFD");
            // One whitespace character after a hex escape belongs to the escape.
            if (end < value.Length && value[end] == '\r' && end + 1 < value.Length && value[end + 1] == '\n') end += 2;
            else if (end < value.Length && char.IsWhiteSpace(value[end])) end++;
            // The loop's own increment then moves the index to end, the first character after the
            // escape.
            index = end - 1;
        }
        return builder.ToString();
    }

    /// <summary>
    /// A missing html or body element gives an empty dictionary; lookups in the result ignore case.
    /// </summary>
    private static IReadOnlyDictionary<string, string> GetProjectedRootAttributes(IElement? element) =>
        element?.Attributes
            .Where(attribute => ProjectedRootAttributes.Contains(attribute.Name))
            .ToDictionary(attribute => attribute.Name, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase)
        ?? new Dictionary<string, string>();

    /// <summary>
    /// Scans the raw text for tags that start with a letter, counting both opening and closing
    /// tags. Comments and declarations are skipped only at their '&lt;', so tag-like text inside
    /// them is still counted. For example, "&lt;p&gt;&lt;br&gt;&lt;b&gt;x&lt;/b&gt;&lt;/p&gt;"
    /// gives 5 tags and a maximum depth of 2. A tag with no closing '&gt;' rejects the input.
    /// </summary>
    private static bool HasSafeVisualComplexity(string source)
    {
        var nodeCount = 0;
        var depth = 0;
        var maximumDepth = 0;
        for (var index = 0; index < source.Length; index++)
        {
            if (source[index] != '<')
            {
                continue;
            }
            var position = index + 1;
            var closing = position < source.Length && source[position] == '/';
            if (closing) position++;
            if (position >= source.Length || source[position] == '!' || source[position] == '?' || !char.IsAsciiLetter(source[position]))
            {
                continue;
            }
            var nameStart = position;
            while (position < source.Length && (char.IsAsciiLetterOrDigit(source[position]) || source[position] is '-' or ':')) position++;
            var name = source[nameStart..position];
            var tagEnd = FindTagEnd(source, position);
            if (tagEnd < 0)
            {
                return false;
            }
            nodeCount++;
            if (nodeCount > MaxVisualNodeCount) return false;
            if (closing)
            {
                // Depth never goes below zero, so extra closing tags cannot offset later nesting.
                depth = Math.Max(0, depth - 1);
            }
            else if (!VoidElements.Contains(name) && !source.AsSpan(index, tagEnd - index).TrimEnd().EndsWith("/"))
            {
                depth++;
                maximumDepth = Math.Max(maximumDepth, depth);
                // This raw limit of 512 is looser than MaxVisualDepth; the parsed tree is checked
                // against 256 afterwards.
                if (maximumDepth > 512) return false;
            }
            // Continuing from the '>' makes the loop resume right after the tag, so attribute text
            // is not scanned for tags.
            index = tagEnd;
        }
        return true;
    }

    /// <summary>
    /// Returns the index of the first '&gt;' outside single or double quotes, or -1. For example,
    /// in &lt;a title="x&gt;y"&gt; the '&gt;' inside the quotes is skipped.
    /// </summary>
    private static int FindTagEnd(string source, int start)
    {
        var quote = '\0';
        for (var index = start; index < source.Length; index++)
        {
            var character = source[index];
            if (quote != '\0')
            {
                if (character == quote) quote = '\0';
            }
            else if (character is '"' or '\'') quote = character;
            else if (character == '>') return index;
        }
        return -1;
    }

    /// <summary>
    /// Uses an explicit stack instead of recursion, so very deep trees cannot overflow the call
    /// stack. Every node type counts, text included. The search stops as soon as the depth passes
    /// 256.
    /// </summary>
    private static int GetMaximumDepth(IDocument document)
    {
        var maximumDepth = 0;
        var stack = new Stack<(INode Node, int Depth)>();
        stack.Push((document, 0));
        while (stack.Count > 0)
        {
            var (node, depth) = stack.Pop();
            maximumDepth = Math.Max(maximumDepth, depth);
            if (maximumDepth > MaxVisualDepth) return maximumDepth;
            foreach (var child in node.ChildNodes) stack.Push((child, depth + 1));
        }
        return maximumDepth;
    }

    /// <summary>
    /// Accepts fragment links and links that do not parse as absolute URIs, except those starting
    /// with "//". Absolute links pass only with the http, https or mailto scheme; Uri reports the
    /// scheme in lower case, so "HTTP:" also passes.
    /// </summary>
    private static bool IsSafeDisplayLink(string value)
    {
        var candidate = value.Trim();
        if (candidate.StartsWith('#'))
        {
            return true;
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var absolute))
        {
            return !candidate.StartsWith("//", StringComparison.Ordinal);
        }

        return absolute.Scheme is "http" or "https" or "mailto";
    }

    /// <summary>
    /// Accepts three kinds of meta element: one with only a charset attribute; one with only
    /// http-equiv="content-type" and a content value containing "charset="; or one whose name is in
    /// BenignMetadataNames and which has only name and content attributes. For example, &lt;meta
    /// charset="utf-8" id="x"&gt; is rejected because it has two attributes.
    /// </summary>
    private static bool IsBenignMetadata(IElement element)
    {
        if (!element.LocalName.Equals("meta", StringComparison.OrdinalIgnoreCase)) return false;
        if (element.HasAttribute("charset")) return element.Attributes.Length == 1;
        var equiv = element.GetAttribute("http-equiv");
        if (!string.IsNullOrWhiteSpace(equiv))
        {
            return equiv.Equals("content-type", StringComparison.OrdinalIgnoreCase) &&
                element.Attributes.All(attribute => attribute.Name.Equals("http-equiv", StringComparison.OrdinalIgnoreCase) || attribute.Name.Equals("content", StringComparison.OrdinalIgnoreCase)) &&
                (element.GetAttribute("content")?.Contains("charset=", StringComparison.OrdinalIgnoreCase) ?? false);
        }
        var name = element.GetAttribute("name");
        return !string.IsNullOrWhiteSpace(name) && BenignMetadataNames.Contains(name.Trim()) &&
            element.HasAttribute("content") && element.Attributes.All(attribute => attribute.Name.Equals("name", StringComparison.OrdinalIgnoreCase) || attribute.Name.Equals("content", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rejects empty and "//"-prefixed values, accepts any value that does not parse as an absolute
    /// URI, and accepts absolute URIs with the http, https or file scheme. It decides which image
    /// sources and form actions are stored in markers and later restored.
    /// </summary>
    private static bool IsSafePersistedResourceSource(string value)
    {
        var candidate = value.Trim();
        if (candidate.Length == 0 || candidate.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var absolute))
        {
            return true;
        }

        return absolute.Scheme is "http" or "https" or "file";
    }
}
