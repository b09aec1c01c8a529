/*
 * Builds a new draft email from compose options. It fills a working-copy state and checks the
 * headers, body sizes and HTML against the document service's limits and authoring policy. It then
 * writes a MimeMessage with a plain and an HTML alternative to CRLF bytes. Those bytes are
 * reopened through the document service, so the returned workspace wraps the parsed document
 * rather than the in-memory message. A failed check throws before anything is written.
 */
using System.Text;
using CalleVia.Models;
using MimeKit;
using MimeKit.Utils;

namespace CalleVia.Services;

/// <summary>
/// Inputs for a new draft: blank address fields add no addresses, a null HtmlBody gets a default
/// page, a null Date means the current time and a null MessageId gets a generated one.
/// </summary>
public sealed record EmailComposeOptions(
    string Subject = "",
    string From = "",
    string To = "",
    string Cc = "",
    string Bcc = "",
    string ReplyTo = "",
    string PlainTextBody = "",
    string? HtmlBody = null,
    DateTimeOffset? Date = null,
    string? MessageId = null);

public sealed class EmlComposeService
{
    private readonly EmlDocumentService _documents;
    /// <summary>
    /// A null document service throws at construction, so every later call can use it without
    /// checks.
    /// </summary>
    public EmlComposeService(EmlDocumentService documents) => _documents = documents ?? throw new ArgumentNullException(nameof(documents));

    public async Task<EmlDocumentWorkspace> CreateAsync(EmailComposeOptions? options = null, CancellationToken cancellationToken = default)
    {
        // A null options object means every field takes its default, giving an empty draft with
        // the default HTML page.
        options ??= new();
        // Only a null HtmlBody takes the template; an empty string is kept as an empty HTML part.
        var state = new EmailDocumentWorkingCopyState(options.Subject, options.From, options.To, options.Cc, options.Bcc, options.ReplyTo, options.PlainTextBody,
            options.HtmlBody ??
                "<!DOCTYPE html>\r\n" +
                "<html>\r\n" +
                "<head>\r\n" +
                "  <meta charset=\"utf-8\">\r\n" +
                "  <style id=\"ixberex-default-typography\">body { font-family: \"Segoe UI Variable Text\", \"Segoe UI\", sans-serif; font-size: 16px; line-height: 1.6; }</style>\r\n" +
                "</head>\r\n" +
                "<body></body>\r\n" +
                "</html>\r\n");
        // Each enum value is paired with its field; any value not matched explicitly is checked
        // against ReplyTo.
        foreach (EmailMutableHeader header in Enum.GetValues<EmailMutableHeader>())
            EmailMutationValidator.ValidateHeaderValue(header, header switch { EmailMutableHeader.Subject => state.Subject, EmailMutableHeader.From => state.From, EmailMutableHeader.To => state.To, EmailMutableHeader.Cc => state.Cc, EmailMutableHeader.Bcc => state.Bcc, _ => state.ReplyTo }, _documents.Limits);
        EmailMutationValidator.ValidateBodyBudgets(state, _documents.Limits);
        // The policy also runs on the default template, so that template must itself pass.
        if (!EmailHtmlAuthoringPolicy.IsSafe(state.HtmlBody, out string reason)) throw new EmlValidationException("UnsafeHtmlBody", reason);
        string messageId = CreateMessageId(options.MessageId);
        var message = new MimeMessage
        {
            Date = options.Date ?? DateTimeOffset.Now,
            MessageId = messageId,
            Subject = state.Subject
        };
        AddAddresses(message.From, state.From);
        AddAddresses(message.To, state.To);
        AddAddresses(message.Cc, state.Cc);
        AddAddresses(message.Bcc, state.Bcc);
        AddAddresses(message.ReplyTo, state.ReplyTo);
        // With no sender, the From header is removed so the written draft has no From header at
        // all.
        if (string.IsNullOrWhiteSpace(state.From)) message.Headers.RemoveAll(HeaderId.From);
        message.Headers.Add("X-Unsent", "1");
        var body = new MultipartAlternative();
        var plain = new TextPart("plain");
        plain.SetText(new UTF8Encoding(false), state.PlainTextBody);
        // Base64 keeps the encoded lines short and 7-bit whatever characters the text holds.
        plain.ContentTransferEncoding = ContentEncoding.Base64;
        var html = new TextPart("html");
        html.SetText(new UTF8Encoding(false), state.HtmlBody);
        html.ContentTransferEncoding = ContentEncoding.Base64;
        body.Add(plain);
        body.Add(html);
        message.Body = body;
        FormatOptions format = FormatOptions.Default.Clone();
        // CRLF line endings, with EnsureNewLine so the output ends in a line break.
        format.NewLineFormat = NewLineFormat.Dos;
        format.EnsureNewLine = true;
        using var output = new MemoryStream();
        await message.WriteToAsync(format, output, cancellationToken).ConfigureAwait(false);
        // The document service gets a copy of the serialized bytes, and the workspace is built
        // from what it returns.
        var created = await _documents.OpenBytesAsync(output.ToArray(), cancellationToken).ConfigureAwait(false);
        return new EmlDocumentWorkspace(created, _documents.Limits);
    }

    private static void AddAddresses(InternetAddressList target, string value)
    {
        // A blank value leaves the list untouched; a non-blank value that fails to parse throws
        // out of CreateAsync.
        if (!string.IsNullOrWhiteSpace(value))
            target.AddRange(InternetAddressList.Parse(value));
    }

    private static string CreateMessageId(string? value)
    {
        // Blank input gets a generated ID under ixberex.invalid; otherwise a value of 999 or more
        // characters, or one with a forbidden header character, is rejected before parsing.
        if (string.IsNullOrWhiteSpace(value)) return MimeUtils.GenerateMessageId("ixberex.invalid");
        if (value.Length > 998 || EmailEditCapabilityClassifier.ContainsForbiddenHeaderCharacter(value))
            throw new EmlValidationException("InvalidMessageId", "The draft Message-ID is malformed or exceeds the RFC line limit.");
        // A null parse result and a ParseException both end in the same InvalidMessageId error.
        try { return MimeUtils.ParseMessageId(value) ?? throw new EmlValidationException("InvalidMessageId", "The draft Message-ID is not valid RFC syntax."); }
        catch (ParseException) { throw new EmlValidationException("InvalidMessageId", "The draft Message-ID is not valid RFC syntax."); }
    }
}
