/*
 * Tests the OCR and typing-assistance clients against a fake HttpMessageHandler, and the OCR edit
 * path through a real PDF save. Replies records each request with its parsed JSON body and answers
 * with a canned reply from Reply, which wraps structured output as output_text inside an output
 * message. WithEndpoint points the services at a fixed local URL through an environment variable
 * for the length of one call. The OCR tests cover request shape, strict schema checking, reply
 * size and retries with injected delays. The typing tests cover request shape and refusal of bad
 * replies. The last test turns recognized blocks into cover, overlay and replace operations and
 * searches the saved file.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CalleVia.Models;
using CalleVia.Pdf;
using CalleVia.Services;

namespace CalleVia.Tests;

public sealed class OcrAndTypingTests
{
    /// <summary>
    /// Only calls made inside WithEndpoint target this URL, and the fake handler answers them
    /// without any network traffic.
    /// </summary>
    private const string Endpoint = "http://127.0.0.1:9/v1/responses";

    [Fact]
    public async Task OcrRequestCarriesPageImageModelAndSchemaToTheConfiguredEndpoint()
    {
        var png = Png(1700, 2200);
        var handler = new Replies(_ => Reply(new { blocks = new[] { new { order = 0, kind = "heading", text = "Harbour office", bbox = new[] { 100, 50, 900, 120 } } },
            review_needed = false, review_notes = Array.Empty<string>() }, "gpt-5.6-terra"));
        // The key provider returns " key " with spaces, and the Bearer header below carries "key",
        // so the value is trimmed before use.
        using var service = new OpenAiPdfOcrService(handler, () => " key ");

        var result = await WithEndpoint(() => service.RecognizeAsync(new PdfOcrRequest(png, PdfOcrModel.Terra)));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal((Endpoint, "Bearer key"), (request.RequestUri!.ToString(), request.Headers.Authorization!.ToString()));
        Assert.Equal("gpt-5.6-terra", body.GetProperty("model").GetString());
        // The page image travels as a base64 data URI in the second input item, after the first.
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png),
            body.GetProperty("input")[1].GetProperty("content")[0].GetProperty("image_url").GetString());
        var format = body.GetProperty("text").GetProperty("format");
        // The reply format is named pdf_ocr_page and marked strict, and the schema caps the blocks
        // array at 2048 items.
        Assert.Equal(("pdf_ocr_page", true), (format.GetProperty("name").GetString(), format.GetProperty("strict").GetBoolean()));
        Assert.Equal(2048, format.GetProperty("schema").GetProperty("properties").GetProperty("blocks").GetProperty("maxItems").GetInt32());
        var block = Assert.Single(result.Blocks);
        // The bbox array maps to PdfOcrBoundingBox in the same order, and "heading" maps to
        // PdfOcrBlockKind.Heading.
        Assert.Equal((PdfOcrBlockKind.Heading, "Harbour office", new PdfOcrBoundingBox(100, 50, 900, 120)), (block.Kind, block.Text, block.BoundingBox));
    }

    [Fact]
    public async Task OcrRefusesAReplyThatBreaksTheSchemaOrRunsPastTheSizeCap()
    {
        // One unexpected top-level property is enough to refuse the whole reply, and the property
        // is named in the message.
        var extraProperty = new Replies(_ => Reply(new { blocks = Array.Empty<object>(), review_needed = false, review_notes = Array.Empty<string>(), language = "en" }));
        // A body of 4 MiB plus one byte is expected to exceed the reply size cap.
        var oversized = new Replies(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[4 * 1024 * 1024 + 1]) });

        var schemaError = await Assert.ThrowsAsync<PdfOcrValidationException>(() => Recognize(extraProperty));
        var sizeError = await Assert.ThrowsAsync<PdfOcrValidationException>(() => Recognize(oversized));

        Assert.Contains("unexpected property 'language'", schemaError.Message);
        Assert.Contains("too large", sizeError.Message);
    }

    [Fact]
    public async Task OcrTriesStopAfterThreeAttemptsOnATransientStatus()
    {
        var handler = new Replies(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var delays = new List<TimeSpan>();
        // The injected delay function records each wait and returns at once, so the retries take
        // no real time.
        using var service = new OpenAiPdfOcrService(handler, () => "key", (delay, _) => { delays.Add(delay); return Task.CompletedTask; });

        var error = await Assert.ThrowsAsync<PdfOcrTransportException>(() => service.RecognizeAsync(new PdfOcrRequest(Png(10, 10))));

        Assert.Equal(HttpStatusCode.ServiceUnavailable, error.StatusCode);
        // Three attempts leave two waits between them, 250 ms and then 750 ms. The last 503
        // surfaces as PdfOcrTransportException carrying that status.
        Assert.Equal(3, handler.Requests.Count);
        Assert.Equal([TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(750)], delays);
    }

    [Fact]
    public async Task TypingAssistanceSendsTheSentenceToTheConfiguredEndpointAndTakesASafeCorrection()
    {
        var handler = new Replies(_ => Reply(new { text = "I will receive the parcel today." }));
        var service = new TypingAssistanceService(new HttpClient(handler), () => "key");

        var corrected = await WithEndpoint(() => service.CorrectAsync("I will recieve the parcel today.", true, CancellationToken.None));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(Endpoint, request.RequestUri!.ToString());
        // The sentence is sent unchanged as a plain input string, with the model named in the
        // body.
        Assert.Equal(("gpt-6-luna", "I will recieve the parcel today."), (body.GetProperty("model").GetString(), body.GetProperty("input").GetString()));
        Assert.Equal("typing_assistance", body.GetProperty("text").GetProperty("format").GetProperty("name").GetString());
        Assert.Equal("I will receive the parcel today.", corrected);
    }

    [Fact]
    public async Task TypingAssistanceRefusesAnIncompleteSchemaBreakingOrOversizedReply()
    {
        const string sentence = "I will recieve the parcel today.";
        // Each call builds a fresh service over a handler with the given reply, so the three cases
        // below share nothing.
        Task<string?> Correct(Func<HttpRequestMessage, HttpResponseMessage> reply) =>
            new TypingAssistanceService(new HttpClient(new Replies(reply)), () => "key").CorrectAsync(sentence, false, CancellationToken.None);

        // An incomplete status yields null, so a cut-off answer is never taken as a correction. A
        // reply without a text property throws KeyNotFoundException, and a 16 KiB text is refused
        // as an HttpRequestException.
        Assert.Null(await Correct(_ => Reply(new { text = "I will receive the parcel today." }, status: "incomplete")));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Correct(_ => Reply(new { revised = "I will receive the parcel today." })));
        await Assert.ThrowsAsync<HttpRequestException>(() => Correct(_ => Reply(new { text = new string('a', 16 * 1024) })));
    }

    // The OCR objects stand where the PDF view puts recognized blocks (PDF points, Helvetica), over each page's one line.
    [Fact]
    public async Task OcrTextCoveredOverlaidAndReplacedIsFoundInTheSavedPdf()
    {
        // This class has no per-test folder, so the test makes its own and deletes it at the end.
        var folder = Directory.CreateTempSubdirectory("callevia-ocr-").FullName;
        await using var service = new PdfDocumentService();
        // WritePdfFile puts each text at x 72 on baseline 700 on its own page. With ownsService
        // false, the service is left to its own await using.
        await using var workspace = new PdfDocumentWorkspace(service, await service.OpenAsync(PdfTests.WritePdfFile(Path.Combine(folder, "scan.pdf"), "Old heading", "Draft", "Invoice 41")), ownsService: false);
        var style = new PdfEditorTextStyle("Helvetica", 14);
        // All three blocks share one rectangle, because every page's line sits at the same spot.
        PdfEditorTextObject Recognized(string text, int page) => new(Guid.NewGuid(), page, text, new(72, 696, 200, 20), style, PdfEditorTextSource.Ocr, false, CanOverlayEdit: true);
        var (heading, status, invoice) = (Recognized("Old heading", 0), Recognized("Draft", 1), Recognized("Invoice 41", 2));
        // The line's character range covers the whole text. Its box runs from 4 points below the
        // baseline to 12 above it, which gives 72, 696, 200, 16 for baseline 700.
        PdfEditorTextLine Line(string text, double baseline) => new(Guid.NewGuid(), 0, text.Length, text, new(72, baseline - 4, 200, 16), baseline, [], []);

        // Each operation targets its own page: a cover on page 0, an overlay reading Final on page
        // 1, and on page 2 a replacement whose three lines, including a blank one, step down 14
        // points each, from 700 to 686 to 672.
        var graph = workspace.CreateEditGraph(new PdfEditorEditSnapshot([
            new PdfCoverOcrTextOperation(Guid.NewGuid(), 0, heading.Id, heading.Bounds),
            new PdfOverlayOcrTextOperation(Guid.NewGuid(), 1, status.Id, Guid.NewGuid(), Guid.NewGuid(), "Final", new(72, 700), status.Bounds, status.Bounds, style),
            new PdfReplaceOcrTextBlockOperation(Guid.NewGuid(), 2, invoice.Id, invoice, "Invoice 42\nPaid in full", invoice.Bounds, style, 0xFFFFFFFF,
                [Line("Invoice 42", 700), Line("", 686), Line("Paid in full", 672)])], DateTime.UtcNow));
        // SaveAsync also returns the saved file opened. That copy is disposed at once, and the
        // test reopens the path separately.
        var saved = await service.SaveAsync(workspace.Document, graph, Path.Combine(folder, "ocr.pdf"));
        await saved.OpenedDocument.DisposeAsync();
        await using var reopened = new PdfDocumentWorkspace(service, await service.OpenAsync(saved.Path), ownsService: false);
        var index = new PdfSearchIndex();
        foreach (var page in reopened.Pages) index.ReplacePage(page.PageIndex, await reopened.GetTextObjectsAsync(page.PageIndex));

        // Each of the three OCR operations yields one PdfCoverRectangleOperation in the graph.
        Assert.Equal(3, graph.Operations.OfType<PdfCoverRectangleOperation>().Count());
        // Each new phrase is found exactly once, on the expected page: Final on page 1 and both
        // replacement lines on page 2.
        Assert.Equal([1, 2, 2], ((string[])["Final", "Invoice 42", "Paid in full"]).Select(words => Assert.Single(index.Search(words)).PageIndex));
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Runs one recognition with a delay function that returns at once, so any retries cost no
    /// time.
    /// </summary>
    private static async Task<PdfOcrResult> Recognize(HttpMessageHandler handler)
    {
        using var service = new OpenAiPdfOcrService(handler, () => "key", (_, _) => Task.CompletedTask);
        return await service.RecognizeAsync(new PdfOcrRequest(Png(10, 10)));
    }

    /// <summary>
    /// OPENAI_RESPONSES_URL is process-wide, so it is set only around the call and cleared in
    /// finally, even when the call throws.
    /// </summary>
    private static async Task<T> WithEndpoint<T>(Func<Task<T>> call)
    {
        Environment.SetEnvironmentVariable("OPENAI_RESPONSES_URL", Endpoint);
        try { return await call(); }
        finally { Environment.SetEnvironmentVariable("OPENAI_RESPONSES_URL", null); }
    }

    /// <summary>The PNG signature and IHDR header the OCR service checks before sending.</summary>
    private static byte[] Png(int width, int height)
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0];
        // Bytes 16 to 23 hold width then height as big-endian 32-bit integers. For Png(1700,
        // 2200), those slots read 1700 and 2200.
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        return png;
    }

    /// <summary>
    /// Serializes the structured object to JSON text and nests it in output[0].content[0].text,
    /// where both services read it. The model and status can be varied per test.
    /// </summary>
    private static HttpResponseMessage Reply(object structured, string model = "gpt-5.6-luna", string status = "completed") =>
        new(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                model, status,
                output = new[] { new { type = "message", content = new[] { new { type = "output_text", text = JsonSerializer.Serialize(structured) } } } }
            }), Encoding.UTF8, "application/json")
        };

    /// <summary>
    /// The body is parsed into a JsonElement as each request arrives, so the assertions can inspect
    /// it after the call has finished. Every request is assumed to have content.
    /// </summary>
    private sealed class Replies(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, JsonElement Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request, JsonSerializer.Deserialize<JsonElement>(await request.Content!.ReadAsStringAsync(cancellationToken))));
            return reply(request);
        }
    }
}
