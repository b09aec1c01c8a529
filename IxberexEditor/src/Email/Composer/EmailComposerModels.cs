/*
 * Defines the composer's request, receipt, result and notice types, plus the string guards and an
 * HTML policy that check their values. The receipt constructor passes each optional string through
 * the matching guard, so a receipt can only hold values that passed those checks. HtmlBodyText
 * chains the plain body checks into the HTML policy. The HTML policy first runs cheap text scans
 * on the raw markup and only then parses it with AngleSharp and inspects every element and
 * attribute. Guards return the value, sometimes normalised, or throw an ArgumentException naming
 * the parameter.
 */
using System.Security.Cryptography;
using System.Text;
using MimeKit;


namespace Ixberex.Editor.Email.Composer;

#region Runtime host contract

/// <summary>Application-scoped composer request containing no view-model references.</summary>
public sealed record EmailComposerPopOutRequest(EmailDraftId DraftId, long Generation);

/// <summary>Request to discard a draft.</summary>
public sealed record EmailDraftDiscardRequest(
    EmailComposerOperationId OperationId,
    EmailDraftId DraftId,
    string Fingerprint,
    EmailDraftHostRevision ExpectedHostRevision);

/// <summary>Terminal state of a sent, scheduled, or discarded draft.</summary>
public sealed class EmailDraftTerminalReceipt
{
    /// <summary>
    /// Validates every argument before assigning, so a receipt is either fully valid or never
    /// constructed.
    /// </summary>
    public EmailDraftTerminalReceipt(
        EmailComposerOperationId operationId,
        EmailDraftId draftId,
        EmailDraftTerminalState terminalState,
        EmailComposerOperationCompletion completion,
        DateTimeOffset completedAtUtc,
        string? durableReceiptId = null,
        string? durableMessageId = null,
        DateTimeOffset? scheduledFor = null,
        string? message = null)
    {
        OperationId = operationId ?? throw new ArgumentNullException(nameof(operationId));
        DraftId = draftId ?? throw new ArgumentNullException(nameof(draftId));
        // Only the Sent, Scheduled and Discarded states are accepted; any other enum value throws.
        if (terminalState is not (EmailDraftTerminalState.Sent or EmailDraftTerminalState.Scheduled
            or EmailDraftTerminalState.Discarded))
            throw new ArgumentOutOfRangeException(nameof(terminalState));
        if (!Enum.IsDefined(completion))
            throw new ArgumentOutOfRangeException(nameof(completion));
        // A Completed receipt must carry a non-blank receipt ID. Other completion values may leave
        // it null.
        if (completion == EmailComposerOperationCompletion.Completed &&
            string.IsNullOrWhiteSpace(durableReceiptId))
            throw new ArgumentException("A completed terminal operation requires a durable receipt ID.");
        TerminalState = terminalState;
        Completion = completion;
        CompletedAtUtc = completedAtUtc;
        // A non-null receipt ID must also pass the opaque-token rules, up to 512 characters; the
        // same applies to the message ID below.
        DurableReceiptId = durableReceiptId is null
            ? null
            : EmailComposerGuard.Opaque(durableReceiptId, nameof(durableReceiptId), 512);
        DurableMessageId = durableMessageId is null
            ? null
            : EmailComposerGuard.Opaque(durableMessageId, nameof(durableMessageId), 512);
        ScheduledFor = scheduledFor;
        // The message may be empty, but HeaderText still rejects control characters, so a
        // multi-line message containing CR or LF throws.
        Message = message is null
            ? null
            : EmailComposerGuard.HeaderText(message, nameof(message), 4096, allowEmpty: true);
    }

    public EmailComposerOperationId OperationId { get; }
    public EmailDraftId DraftId { get; }
    public EmailDraftTerminalState TerminalState { get; }
    public EmailComposerOperationCompletion Completion { get; }
    public DateTimeOffset CompletedAtUtc { get; }
    public string? DurableReceiptId { get; }
    public string? DurableMessageId { get; }
    public DateTimeOffset? ScheduledFor { get; }
    public string? Message { get; }
}
#endregion

#region Bounded models and shared helpers

/// <summary>
/// Argument checks shared by the composer models. Each method either returns the value, possibly
/// normalised, or throws with the caller's parameter name.
/// </summary>
internal static class EmailComposerGuard
{
    /// <summary>
    /// Throws on ill-formed UTF-16, such as an unpaired surrogate. It is used only to count bytes,
    /// never to produce output.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Checks run in a fixed order: null, well-formed Unicode, emptiness (unless allowEmpty),
    /// length in UTF-16 code units, then characters. For example, "Re: hi\r\n" fails because CR and
    /// LF are control characters. The bidirectional formatting marks, embeddings, overrides and
    /// isolates listed below are rejected as well.
    /// </summary>
    public static string HeaderText(string value, string parameterName, int maximumCharacters,
        bool allowEmpty = false)
    {
        ArgumentNullException.ThrowIfNull(value, parameterName);
        EnsureUnicode(value, parameterName);
        if (!allowEmpty && string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("The value cannot be empty.", parameterName);
        if (value.Length > maximumCharacters)
            throw new ArgumentOutOfRangeException(parameterName,
                $"The value exceeds {maximumCharacters:N0} characters.");
        if (value.Any(static character => char.IsControl(character) || character == '\uFFFD' ||
            character is '\u061C' or '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or
            (>= '\u2066' and <= '\u2069')))
            throw new ArgumentException(
                "Header-like values cannot contain control or bidirectional-override characters.",
                parameterName);
        return value;
    }

    /// <summary>
    /// Unlike HeaderText, this has no emptiness check, so an empty or whitespace-only body is
    /// accepted. Tab, LF and CR are the only control characters allowed.
    /// </summary>
    public static string BodyText(string value, string parameterName, int maximumCharacters)
    {
        ArgumentNullException.ThrowIfNull(value, parameterName);
        EnsureUnicode(value, parameterName);
        if (value.Length > maximumCharacters)
            throw new ArgumentOutOfRangeException(parameterName,
                $"The value exceeds {maximumCharacters:N0} characters.");
        if (value.Any(static character => (char.IsControl(character) &&
            character is not ('\t' or '\n' or '\r')) || character == '\uFFFD'))
            throw new ArgumentException(
                "Body text cannot contain NUL, replacement, or non-whitespace control characters.",
                parameterName);
        return value;
    }

    public static string MailboxAddress(string value, string parameterName)
    {
        var candidate = HeaderText(value, parameterName, 4096).Trim();
        var parsed = MimeKit.MailboxAddress.TryParse(candidate, out var mailbox) ? mailbox : null;
        var at = parsed is null ? -1 : parsed.Address.LastIndexOf('@');
        if (candidate.Contains('<') || candidate.Contains('>') || parsed is null ||
            string.IsNullOrWhiteSpace(parsed.Address) || at <= 0 ||
            at >= parsed.Address.Length - 1)
            throw new ArgumentException("The address must be one complete mailbox address without a display name.",
                parameterName);
        return parsed.Address;
    }

    /// <summary>
    /// BodyText runs first, so the HTML policy only sees well-formed text within the length limit.
    /// The policy's reason becomes the exception message.
    /// </summary>
    public static string HtmlBodyText(string value, string parameterName, int maximumCharacters)
    {
        var body = BodyText(value, parameterName, maximumCharacters);
        if (!EmailComposerHtmlPolicy.IsSafe(body, out var reason))
            throw new ArgumentException(reason, parameterName);
        return body;
    }

    /// <summary>
    /// Accepts only ASCII letters, digits and "-._~", up to maximumLength characters. Null, empty
    /// and whitespace-only values throw.
    /// </summary>
    public static string Opaque(string value, string parameterName, int maximumLength)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (value.Length > maximumLength || value.Any(static character =>
            !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_' or '~')))
            throw new ArgumentException(
                "Opaque tokens must use only ASCII letters, digits, dot, dash, underscore, or tilde.",
                parameterName);
        return value;
    }

    /// <summary>
    /// Comparing with Path.GetFileName also rejects anything the current platform treats as a path
    /// separator, beyond the explicit '/' and '\' checks.
    /// </summary>
    public static string FileName(string value, string parameterName)
    {
        var candidate = HeaderText(value, parameterName, 512);
        if (candidate is "." or ".." || candidate.Contains('/') || candidate.Contains('\\') ||
            !string.Equals(Path.GetFileName(candidate), candidate, StringComparison.Ordinal))
            throw new ArgumentException("Attachment names must be display names, not filesystem paths.",
                parameterName);
        return candidate;
    }

    /// <summary>
    /// Requires exactly one '/' with text on both sides: "text/" and "/html" fail, and so does
    /// "a/b/c". Spaces and ';' are not allowed, so parameters such as charset are rejected.
    /// "Text/HTML" is returned as "text/html".
    /// </summary>
    public static string ContentType(string value, string parameterName)
    {
        var candidate = HeaderText(value, parameterName, 256);
        var slash = candidate.IndexOf('/');
        if (slash <= 0 || slash == candidate.Length - 1 || candidate.Count(static character => character == '/') != 1
            || candidate.Any(static character => !char.IsAsciiLetterOrDigit(character) &&
                character is not ('!' or '#' or '$' or '&' or '+' or '-' or '.' or '/' or '^' or '_')))
            throw new ArgumentException("The attachment content type must be one safe type/subtype token.",
                parameterName);
        return candidate.ToLowerInvariant();
    }

    /// <summary>
    /// Null stays null; any other value, including an empty string, goes through the full digest
    /// check.
    /// </summary>
    public static string? OptionalSha256(string? value, string parameterName)
    {
        return value is null ? null : Sha256(value, parameterName);
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both cases. The result is uppercased, so two normalised digests can
    /// be compared with ordinal equality.
    /// </summary>
    public static string Sha256(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (value.Length != 64 || !value.All(Uri.IsHexDigit))
            throw new ArgumentException("The value must be a 64-character SHA-256 hex digest.",
                parameterName);
        return value.ToUpperInvariant();
    }

    /// <summary>
    /// 18 random bytes encode to exactly 24 Base64 characters with no padding. A prefix of "draft"
    /// therefore yields "draft_" followed by 24 characters, and the result passes the Opaque check.
    /// </summary>
    public static string CreateOpaqueId(string prefix)
    {
        Span<byte> buffer = stackalloc byte[18];
        RandomNumberGenerator.Fill(buffer);
        return prefix + "_" + ToBase64Url(buffer);
    }

    /// <summary>
    /// Standard Base64 with padding removed and '+' and '/' swapped for '-' and '_'. Two bytes
    /// produce four characters, one of them '=', which leaves three.
    /// </summary>
    public static string ToBase64Url(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static bool IsBase64UrlCharacter(char character)
        => char.IsAsciiLetterOrDigit(character) || character is '-' or '_';

    /// <summary>
    /// Only the exception matters here; the byte count itself is discarded.
    /// </summary>
    public static void EnsureUnicode(string value, string parameterName)
    {
        try
        {
            StrictUtf8.GetByteCount(value);
        }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException("The value contains ill-formed Unicode.", parameterName, exception);
        }
    }
}
#endregion

#region Independent HTML safety policy

/// <summary>
/// Decides whether an HTML email body contains only passive markup. Each rejection returns false
/// with a user-facing reason rather than throwing.
/// </summary>
internal static class EmailComposerHtmlPolicy
{
    /// <summary>
    /// Element names are matched case-insensitively. Any single match rejects the whole body.
    /// </summary>
    private static readonly HashSet<string> ForbiddenElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "iframe", "frame", "frameset", "object", "embed", "applet", "base", "link",
        "noscript", "template", "portal", "svg", "math", "audio", "video", "source", "track",
        "canvas", "img", "picture", "form", "input", "button", "select", "textarea", "option"
    };

    /// <summary>
    /// Any attribute in this set rejects the body, whatever its value.
    /// </summary>
    private static readonly HashSet<string> ResourceAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "src", "srcset", "xlink:href", "action", "formaction", "poster", "background", "longdesc",
        "manifest", "ping", "data"
    };

    private static readonly string[] DangerousCssTokens =
    [
        "url(", "@import", "expression(", "behavior:", "-moz-binding", "javascript:", "vbscript:",
        "data:"
    ];

    /// <summary>
    /// Parsed elements counted across the whole document, including html, head and body elements
    /// the parser adds itself.
    /// </summary>
    private const int MaximumNodes = 100000;
    private const int MaximumDepth = 256;

    /// <summary>
    /// Rejects in three stages: NUL characters, then the raw-text structure scans, then the parsed
    /// DOM. The reason parameter is always assigned, and is empty only when the method returns
    /// true.
    /// </summary>
    public static bool IsSafe(string html, out string reason)
    {
        ArgumentNullException.ThrowIfNull(html);
        reason = string.Empty;
        if (html.IndexOf('\0') >= 0)
        {
            reason = "The HTML body contains a NUL character.";
            return false;
        }
        // These scans work on the raw text before AngleSharp can repair it. Markup the parser
        // would silently fix, such as an unterminated comment or a stray '<', is therefore refused
        // rather than reinterpreted.
        if (!HasBalancedExplicitBoundary(html, "html") || !HasBalancedExplicitBoundary(html, "head") ||
            !HasBalancedExplicitBoundary(html, "body") || !HasBalancedComments(html) ||
            !HasSafeLexicalStructure(html))
        {
            reason = "The HTML envelope is structurally ambiguous and remains read-only.";
            return false;
        }
        try
        {
            var parser = new AngleSharp.Html.Parser.HtmlParser();
            using var document = parser.ParseDocument(html);
            var count = 0;
            // document.All yields every element in document order, so the count and depth limits
            // are checked before any per-element rule.
            foreach (var element in document.All)
            {
                // GetDepth walks up to the root for each element, so the limit is enforced per
                // element rather than tracked during traversal.
                if (++count > MaximumNodes || GetDepth(element) > MaximumDepth)
                {
                    reason = "The HTML body exceeds the safe DOM complexity limit.";
                    return false;
                }
                if (ForbiddenElements.Contains(element.LocalName))
                {
                    reason = "The HTML body contains resource-bearing or active <" + element.LocalName + "> markup.";
                    return false;
                }
                // A meta element is allowed only if it has neither http-equiv nor content, so a
                // charset-only meta passes.
                if (element.LocalName.Equals("meta", StringComparison.OrdinalIgnoreCase) &&
                    (element.HasAttribute("http-equiv") || element.HasAttribute("content")))
                {
                    reason = "Active HTTP-equivalent metadata is not editable in an email body.";
                    return false;
                }
                foreach (var attribute in element.Attributes)
                {
                    // Any attribute name beginning with "on" is treated as an event handler, as
                    // are the listed names.
                    var eventHandler = attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                        attribute.Name is "srcdoc" or "nonce" or "integrity" or "contenteditable" or "autofocus";
                    if (eventHandler || ResourceAttributes.Contains(attribute.Name))
                    {
                        reason = "The HTML body contains active or resource-bearing '" + attribute.Name + "' markup.";
                        return false;
                    }
                    // href is allowed only on a elements, and even there the link must pass
                    // IsSafeLink.
                    if (attribute.Name.Equals("href", StringComparison.OrdinalIgnoreCase) &&
                        !element.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "The HTML body contains an unsupported resource reference.";
                        return false;
                    }
                    if (attribute.Name.Equals("href", StringComparison.OrdinalIgnoreCase) &&
                        !IsSafeLink(attribute.Value))
                    {
                        reason = "The HTML body contains an unsafe link scheme.";
                        return false;
                    }
                    if (attribute.Name.Equals("style", StringComparison.OrdinalIgnoreCase) &&
                        ContainsDangerousCss(attribute.Value))
                    {
                        reason = "The HTML body contains resource-bearing or active inline CSS.";
                        return false;
                    }
                }
                // A style element's text goes through the same CSS filter as inline style
                // attributes.
                if (element.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase) &&
                    ContainsDangerousCss(element.TextContent))
                {
                    reason = "The HTML body contains resource-bearing or active CSS.";
                    return false;
                }
            }
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            reason = "The HTML body could not be parsed into a safe, unambiguous DOM.";
            return false;
        }
    }

    private static bool ContainsDangerousCss(string css)
    {
        return css.Contains('\\') || css.Contains('@') || css.Contains('(') ||
            css.Contains("/*", StringComparison.Ordinal) ||
            css.Contains("url", StringComparison.OrdinalIgnoreCase) ||
            css.Contains("image", StringComparison.OrdinalIgnoreCase) ||
            css.Contains("src", StringComparison.OrdinalIgnoreCase) ||
            DangerousCssTokens.Any(token => css.Contains(token, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// The root html element has depth 0, body has 1, and a paragraph directly inside body has 2.
    /// </summary>
    private static int GetDepth(AngleSharp.Dom.IElement element)
    {
        var depth = 0;
        for (var parent = element.ParentElement; parent is not null; parent = parent.ParentElement)
            depth++;
        return depth;
    }
    /// <summary>
    /// Finds the first "&lt;name" case-insensitively and requires some "&lt;/name" after it. If the
    /// tag is absent it returns true; "&lt;body&gt;&lt;p&gt;x&lt;/p&gt;" alone returns false.
    /// </summary>
    private static bool HasBalancedExplicitBoundary(string html, string name)
    {
        var start = html.IndexOf("<" + name, StringComparison.OrdinalIgnoreCase);
        return start < 0 || html.IndexOf("</" + name, start,
            StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Each closing search starts four characters past the opener, so "&lt;!--&gt;" counts as
    /// unterminated and returns false.
    /// </summary>
    private static bool HasBalancedComments(string html)
    {
        var position = 0;
        while ((position = html.IndexOf("<!--", position, StringComparison.Ordinal)) >= 0)
        {
            var end = html.IndexOf("-->", position + 4, StringComparison.Ordinal);
            if (end < 0)
                return false;
            position = end + 3;
        }
        return true;
    }

    /// <summary>
    /// Scans each '&lt;' in turn. Comments and the DOCTYPE declaration are skipped. "&lt;?",
    /// "&lt;![", and a '&lt;' as the final character are rejected, and every other tag must end
    /// with '&gt;' outside quotes.
    /// </summary>
    private static bool HasSafeLexicalStructure(string html)
    {
        for (var position = 0; position < html.Length; position++)
        {
            if (html[position] != '<')
                continue;
            if (html.AsSpan(position).StartsWith("<!--".AsSpan(), StringComparison.Ordinal))
            {
                var end = html.IndexOf("-->", position + 4, StringComparison.Ordinal);
                if (end < 0)
                    return false;
                // Points at the last '-' of "-->", so the loop's increment resumes just after the
                // comment.
                position = end + 2;
                continue;
            }
            if (position + 1 >= html.Length || html[position + 1] == '?' ||
                html.AsSpan(position).StartsWith("<![".AsSpan(), StringComparison.Ordinal))
                return false;
            var nameStart = position + 1;
            if (html[nameStart] == '/')
                nameStart++;
            else if (html[nameStart] == '!')
            {
                // The only "<!" form allowed besides comments is a DOCTYPE, whose end is the next
                // '>' after the keyword.
                if (!html.AsSpan(position).StartsWith("<!DOCTYPE".AsSpan(),
                    StringComparison.OrdinalIgnoreCase))
                    return false;
                var declarationEnd = html.IndexOf('>', nameStart + "!DOCTYPE".Length);
                if (declarationEnd < 0)
                    return false;
                position = declarationEnd;
                continue;
            }
            // After "<" or "</" a name must start with an ASCII letter, ':' or '_'. Text such as
            // "1 < 2" is therefore rejected and must be written with "&lt;".
            if (nameStart >= html.Length || !char.IsAsciiLetter(html[nameStart]) &&
                html[nameStart] is not (':' or '_'))
                return false;
            // Quote tracking lets a quoted attribute value contain '>' without ending the tag.
            // Inside quotes, any character is skipped.
            var quote = '\0';
            var closed = false;
            for (var index = nameStart; index < html.Length; index++)
            {
                var character = html[index];
                if (quote != '\0')
                {
                    if (character == quote)
                        quote = '\0';
                    continue;
                }
                if (character is '"' or '\'')
                    quote = character;
                else if (character == '>')
                {
                    position = index;
                    closed = true;
                    break;
                }
                else if (character == '<')
                    return false;
            }
            // Reaching the end of the input inside a tag or an open quote fails the check.
            if (!closed || quote != '\0')
                return false;
        }
        return true;
    }
    /// <summary>
    /// Empty values, fragments and values starting with '.' or '/' are accepted before any URI
    /// parsing. Otherwise an absolute URI must use http, https or mailto, so "javascript:x" and
    /// "foo:bar" fail. A non-absolute value passes only if it has no colon, as with "page.html".
    /// </summary>
    private static bool IsSafeLink(string value)
    {
        var candidate = value.Trim();
        if (candidate.Length == 0 || candidate[0] is '#' or '.' or '/')
            return true;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            return !candidate.Contains(':', StringComparison.Ordinal);
        return uri.Scheme is "http" or "https" or "mailto";
    }
}
#endregion

#region Host adaptation

/// <summary>Bounded, UI-bindable result surface.</summary>
public sealed class EmailComposerActionResult
{
    /// <summary>
    /// A blank message becomes null, and other messages are trimmed. A null issue list becomes an
    /// empty array, so bindings never see null.
    /// </summary>
    private EmailComposerActionResult(EmailComposerActionStatus status, string? message,
        IReadOnlyList<EmailDeliveryIssue>? validationIssues, EmailDraftTerminalReceipt? terminalReceipt)
    {
        Status = status;
        Message = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        ValidationIssues = validationIssues ?? Array.Empty<EmailDeliveryIssue>();
        TerminalReceipt = terminalReceipt;
    }
    public EmailComposerActionStatus Status { get; }
    public string? Message { get; }
    public IReadOnlyList<EmailDeliveryIssue> ValidationIssues { get; }
    public EmailDraftTerminalReceipt? TerminalReceipt { get; }
    /// <summary>
    /// Only Completed counts as success; ConfirmationRequired, Busy and the other statuses do not.
    /// </summary>
    public bool Succeeded => Status == EmailComposerActionStatus.Completed;

    public static EmailComposerActionResult Completed(string? message = null,
        EmailDraftTerminalReceipt? receipt = null)
        => new(EmailComposerActionStatus.Completed, message, null, receipt);
    public static EmailComposerActionResult Confirmation(string message)
        => new(EmailComposerActionStatus.ConfirmationRequired, message, null, null);
    /// <summary>
    /// This is the only factory that sets validation issues; all others leave the list empty.
    /// </summary>
    public static EmailComposerActionResult Validation(IReadOnlyList<EmailDeliveryIssue> issues,
        string? message = null) => new(EmailComposerActionStatus.ValidationFailed, message, issues, null);
    public static EmailComposerActionResult Busy(string message)
        => new(EmailComposerActionStatus.Busy, message, null, null);
    public static EmailComposerActionResult Unavailable(string message)
        => new(EmailComposerActionStatus.Unavailable, message, null, null);
    public static EmailComposerActionResult Canceled(string message)
        => new(EmailComposerActionStatus.Canceled, message, null, null);
    /// <summary>
    /// Failed, like Completed, can carry a terminal receipt; the remaining factories never do.
    /// </summary>
    public static EmailComposerActionResult Failed(string message, EmailDraftTerminalReceipt? receipt = null)
        => new(EmailComposerActionStatus.Failed, message, null, receipt);
}

/// <summary>
/// Carries a status message for a draft together with a generation number. Draft ID and message
/// must be non-null; status and generation are stored unchecked.
/// </summary>
public sealed class EmailComposerSessionNoticeEventArgs : EventArgs
{
    public EmailComposerSessionNoticeEventArgs(EmailDraftId draftId, long generation,
        EmailComposerActionStatus status, string message)
    {
        DraftId = draftId ?? throw new ArgumentNullException(nameof(draftId));
        Generation = generation;
        Status = status;
        Message = message ?? throw new ArgumentNullException(nameof(message));
    }

    public EmailDraftId DraftId { get; }
    public long Generation { get; }
    public EmailComposerActionStatus Status { get; }
    public string Message { get; }
}
#endregion
