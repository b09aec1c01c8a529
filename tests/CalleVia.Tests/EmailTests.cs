using System.Text;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia.Tests;

public sealed class EmailTests : IDisposable
{
    private const string Attachment =
        "--XX\r\nContent-Type: application/octet-stream; name=data.bin\r\nContent-Disposition: attachment; filename=data.bin\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\nAAECAwQ=\r\n";

    private const string Multipart =
        "From: Ana <ana@example.com>\r\nTo: Bo <bo@example.com>, cy@example.com\r\nSubject: Quarterly =?utf-8?q?r=C3=A9sum=C3=A9?=\r\n" +
        "Date: Tue, 01 Dec 2026 10:00:00 +0100\r\nMessage-ID: <m1@example.com>\r\nMIME-Version: 1.0\r\n" +
        "Content-Type: multipart/mixed; boundary=XX\r\n\r\n--XX\r\nContent-Type: multipart/alternative; boundary=YY\r\n\r\n" +
        "--YY\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nHello plain\r\n" +
        "--YY\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body><p>Hello html</p></body></html>\r\n--YY--\r\n\r\n" +
        Attachment + "--XX--\r\n";

    private readonly string _folder = Directory.CreateTempSubdirectory("callevia-email-").FullName;
    private readonly EmlDocumentService _documents = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private async Task<EmlDocumentOpenResult> OpenAsync(string name, string content)
    {
        string path = Path.Combine(_folder, name);
        await File.WriteAllTextAsync(path, content);
        return await _documents.OpenAsync(path);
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
        Assert.Equal(("data.bin", "application/octet-stream", 5L), (attachment.FileName, attachment.ContentType, attachment.DecodedSize!.Value));
        Assert.False(email.Graph.Security.HasAnySignature);
    }

    [Fact]
    public async Task SignedMessageReportsItsUnverifiedSignature()
    {
        var email = await OpenAsync("signed.eml",
            "From: ana@example.com\r\nSubject: Signed\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=sha-256; boundary=SS\r\n\r\n" +
            "--SS\r\nContent-Type: text/plain\r\n\r\nSigned text\r\n--SS\r\nContent-Type: application/pkcs7-signature; name=smime.p7s\r\n" +
            "Content-Transfer-Encoding: base64\r\n\r\nAAEC\r\n--SS--\r\n");

        Assert.Equal(EmailSignatureState.PresentUnverified, email.Graph.Security.SmimeSignature);
        Assert.Equal("Signed text", email.Graph.PlainTextBody!.Text);
    }

    [Fact]
    public async Task OversizedMessageIsRefused()
    {
        string path = Path.Combine(_folder, "big.eml");
        using (var file = File.Create(path)) file.SetLength(_documents.Limits.MaxSourceBytes + 1L);

        var error = await Assert.ThrowsAsync<EmlDocumentLimitException>(() => _documents.OpenAsync(path));
        Assert.Equal("MaxSourceBytes", error.LimitName);
    }
}
