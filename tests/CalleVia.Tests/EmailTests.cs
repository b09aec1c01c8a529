/*
 * Opens, edits and saves .eml files in a temporary folder. One EmlDocumentService is shared by the
 * format adapter, the save service and the compose service. Opening must decode headers, bodies,
 * attachments and signatures into the workspace's Graph, and must set the save disposition from
 * what it found. Saving must write back only the parts that were edited. A save is refused when
 * consent is missing or the file changed on disk, and an open is refused over the size limit.
 */
using System.Text;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Tests;

public sealed class EmailTests : IDisposable
{
    /// <summary>
    /// Kept as its own constant so that saved files can be checked to contain this part unchanged.
    /// </summary>
    private const string Attachment =
        "--XX\r\nContent-Type: application/octet-stream; name=data.bin\r\nContent-Disposition: attachment; filename=data.bin\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\nAAECAwQ=\r\n";

    /// <summary>
    /// A mixed message holding an alternative part (plain, then html) followed by the attachment
    /// part. The subject is an encoded word, and it decodes to the value asserted below.
    /// </summary>
    private const string Multipart =
        "From: Ana <ana@example.com>\r\nTo: Bo <bo@example.com>, cy@example.com\r\nSubject: Quarterly =?utf-8?q?r=C3=A9sum=C3=A9?=\r\n" +
        "Date: Tue, 01 Dec 2026 10:00:00 +0100\r\nMessage-ID: <m1@example.com>\r\nMIME-Version: 1.0\r\n" +
        "Content-Type: multipart/mixed; boundary=XX\r\n\r\n--XX\r\nContent-Type: multipart/alternative; boundary=YY\r\n\r\n" +
        "--YY\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nHello plain\r\n" +
        "--YY\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body><p>Hello html</p></body></html>\r\n--YY--\r\n\r\n" +
        Attachment + "--XX--\r\n";

    private readonly string _folder = Directory.CreateTempSubdirectory("callevia-email-").FullName;
    /// <summary>
    /// Shared by every service in the tests, and its Limits are read by the size test.
    /// </summary>
    private readonly EmlDocumentService _documents = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// WriteAllTextAsync writes UTF-8 with no byte order mark. The adapter's result is cast to
    /// reach Graph and the edit methods.
    /// </summary>
    private async Task<EmlDocumentWorkspace> OpenAsync(string name, string content)
    {
        string path = Path.Combine(_folder, name);
        await File.WriteAllTextAsync(path, content);
        return (EmlDocumentWorkspace)await new EmlDocumentFormatAdapter(_documents).OpenAsync(path);
    }

    [Fact]
    public async Task MultipartMessageOpensWithHeadersBodiesAndAttachments()
    {
        var email = await OpenAsync("a.eml", Multipart);
        var graph = email.Graph;

        Assert.Equal("Quarterly résumé", graph.Subject);
        Assert.Equal("Ana <ana@example.com>", Assert.Single(graph.From).DisplayText);
        Assert.Equal(["bo@example.com", "cy@example.com"], graph.To.Select(address => address.Address));
        Assert.Equal("m1@example.com", graph.MessageId);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(1)), graph.Date);
        Assert.Equal("Hello plain", graph.PlainTextBody!.Text);
        Assert.Equal("<html><body><p>Hello html</p></body></html>", graph.HtmlBody!.Text);
        var attachment = Assert.Single(graph.Attachments);
        // The decoded size of 5 comes from the base64 body, not from the encoded length.
        Assert.Equal(("data.bin", "application/octet-stream", 5L), (attachment.FileName, attachment.ContentType, attachment.DecodedSize!.Value));
        // An unsigned message can be saved in place.
        Assert.Equal(EmailSaveDisposition.NativeSave, email.EditCapabilities.SaveDisposition);
        Assert.False(email.Graph.Security.HasAnySignature);
    }

    [Fact]
    public async Task SignedMessageOpensProtectedAndRefusesEdits()
    {
        var email = await OpenAsync("signed.eml",
            "From: ana@example.com\r\nSubject: Signed\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=sha-256; boundary=SS\r\n\r\n" +
            "--SS\r\nContent-Type: text/plain\r\n\r\nSigned text\r\n--SS\r\nContent-Type: application/pkcs7-signature; name=smime.p7s\r\n" +
            "Content-Transfer-Encoding: base64\r\n\r\nAAEC\r\n--SS--\r\n");

        // The signature part is detected but not checked, hence PresentUnverified.
        Assert.Equal(EmailSignatureState.PresentUnverified, email.Graph.Security.SmimeSignature);
        // A signed message cannot be saved, and header edits throw.
        Assert.Equal(EmailSaveDisposition.Refused, email.EditCapabilities.SaveDisposition);
        Assert.Equal("Signed text", email.Graph.PlainTextBody!.Text);
        Assert.Throws<EmlMutationNotSupportedException>(() => email.SetHeader(EmailMutableHeader.Subject, "Changed"));
    }

    [Fact]
    public async Task EditedSubjectAndBodySaveInPlaceAndUntouchedPartsKeepTheirBytes()
    {
        var email = await OpenAsync("edit.eml", Multipart);
        string path = email.SourcePath!;
        email.SetHeader(EmailMutableHeader.Subject, "Revised plan");
        email.SetBody(EmailBodyKind.PlainText, "New plain text with ünïcode");

        var result = await new EmlSaveService(_documents).SaveAsync(email, path);

        // A published save clears the dirty flag.
        Assert.True(result.Published);
        Assert.False(email.IsDirty);
        var reopened = (EmlDocumentWorkspace)await new EmlDocumentFormatAdapter(_documents).OpenAsync(path);
        Assert.Equal("Revised plan", reopened.Graph.Subject);
        Assert.Equal("New plain text with ünïcode", reopened.Graph.PlainTextBody!.Text);
        Assert.Equal("<html><body><p>Hello html</p></body></html>", reopened.Graph.HtmlBody!.Text);
        // The file is read as UTF-8 because the new body contains non-ASCII text.
        string saved = Encoding.UTF8.GetString(await File.ReadAllBytesAsync(path));
        // The attachment part and the untouched address headers must keep their exact bytes.
        Assert.Contains(Attachment, saved);
        Assert.Contains("From: Ana <ana@example.com>\r\nTo: Bo <bo@example.com>, cy@example.com\r\n", saved);
    }

    [Fact]
    public async Task EditedAsciiBodiesOfASevenBitMultipartSaveAndReopen()
    {
        var email = await OpenAsync("ascii.eml", Multipart);
        email.SetBody(EmailBodyKind.PlainText, "See you on Tuesday.");
        email.SetBody(EmailBodyKind.Html, "<html><body><p>See you on <b>Tuesday</b>.</p></body></html>");

        Assert.True((await new EmlSaveService(_documents).SaveAsync(email, email.SourcePath!)).Published);

        var reopened = await _documents.OpenAsync(email.SourcePath!);
        Assert.Equal("See you on Tuesday.", reopened.Graph.PlainTextBody!.Text);
        Assert.Equal("<html><body><p>See you on <b>Tuesday</b>.</p></body></html>", reopened.Graph.HtmlBody!.Text);
        string saved = await File.ReadAllTextAsync(email.SourcePath!);
        // The new plain text sits between its part's blank line and the next boundary.
        Assert.Contains("\r\n\r\nSee you on Tuesday.\r\n--YY\r\n", saved);
        Assert.Contains(Attachment, saved);
        // Everything before the first inner boundary, the top headers included, must stay exactly
        // as opened.
        Assert.StartsWith(Multipart[..Multipart.IndexOf("--YY", StringComparison.Ordinal)], saved);
    }

    [Fact]
    public async Task EditOfATransportSignedMessageNeedsConsentAndDropsTheStaleSignature()
    {
        string original = "DKIM-Signature: v=1; a=rsa-sha256; d=example.com; b=abc\r\n" + Multipart;
        var email = await OpenAsync("dkim.eml", original);
        string source = email.SourcePath!;
        email.SetHeader(EmailMutableHeader.Subject, "Forwarded");
        string copy = Path.Combine(_folder, "copy.eml");
        var saves = new EmlSaveService(_documents);
        // The destination's state is recorded before saving, so a later save can detect a change
        // there.
        var precondition = await saves.CaptureDestinationPreconditionAsync(copy);

        // The DKIM header would no longer match the edit, so the save needs a consent token for
        // the copy.
        var refused = await Assert.ThrowsAsync<EmlValidationException>(() => saves.SaveAsync(email, copy, new EmlSaveOptions(null, precondition)));
        Assert.Equal("UnsignedCopyConsentRequired", refused.Code);
        // AuthorizeUnsignedCopy grants consent for this destination only.
        await saves.SaveAsync(email, copy, new EmlSaveOptions(email.AuthorizeUnsignedCopy(copy), precondition));

        // The copy is the message with only the subject replaced, written as plain text, and the
        // DKIM header is dropped.
        Assert.Equal(Multipart.Replace("Quarterly =?utf-8?q?r=C3=A9sum=C3=A9?=", "Forwarded"), await File.ReadAllTextAsync(copy));
        // The source file stays untouched, signature included.
        Assert.Equal(original, await File.ReadAllTextAsync(source));
    }

    [Fact]
    public async Task SaveOverAFileChangedOnDiskIsRefused()
    {
        var email = await OpenAsync("conflict.eml", Multipart);
        email.SetHeader(EmailMutableHeader.Subject, "Mine");
        string external = Multipart.Replace("Quarterly", "Theirs");
        await File.WriteAllTextAsync(email.SourcePath!, external);

        // The file changed after it was opened, so the save throws and keeps the external content.
        await Assert.ThrowsAsync<EmlSourceConflictException>(() => new EmlSaveService(_documents).SaveAsync(email, email.SourcePath!));
        Assert.Equal(external, await File.ReadAllTextAsync(email.SourcePath!));
    }

    [Fact]
    public async Task NewDraftIsMarkedUnsentAndSavesAsEml()
    {
        var draft = await new EmlComposeService(_documents).CreateAsync(new EmailComposeOptions(Subject: "Hi", To: "bo@example.com", PlainTextBody: "Draft"));
        // A new draft carries X-Unsent set to 1, can only be saved to a new path, and has no From
        // address.
        Assert.Equal("1", draft.Graph.Headers.Single(header => header.Name == "X-Unsent").DecodedValue);
        Assert.Equal(EmailSaveDisposition.SaveAsOnly, draft.EditCapabilities.SaveDisposition);
        Assert.Empty(draft.Graph.From);

        string path = Path.Combine(_folder, "draft.eml");
        var saves = new EmlSaveService(_documents);
        draft.SetHeader(EmailMutableHeader.Subject, "Hi again");
        await saves.SaveAsync(draft, path, new EmlSaveOptions(DestinationPrecondition: await saves.CaptureDestinationPreconditionAsync(path)));

        var reopened = await _documents.OpenAsync(path);
        Assert.Equal("Hi again", reopened.Graph.Subject);
        Assert.Equal("Draft", reopened.Graph.PlainTextBody!.Text);
        // X-Unsent survives the save and the reopen.
        Assert.Contains(reopened.Graph.Headers, header => header.Name == "X-Unsent" && header.DecodedValue == "1");
    }

    [Fact]
    public async Task OversizedMessageIsRefused()
    {
        string path = Path.Combine(_folder, "big.eml");
        // SetLength makes a file one byte over the limit without writing any content.
        using (var file = File.Create(path)) file.SetLength(_documents.Limits.MaxSourceBytes + 1L);

        var error = await Assert.ThrowsAsync<EmlDocumentLimitException>(() => new EmlDocumentFormatAdapter(_documents).OpenAsync(path));
        Assert.Equal("MaxSourceBytes", error.LimitName);
    }
}
