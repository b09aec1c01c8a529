/*
 * Builds host-to-page messages and parses page-to-host messages in one JSON envelope, rejecting
 * any message not stamped with this host's protocol version, session token and generation. A
 * parsed message becomes an HtmlEditorBridgeCommand whose Kind comes from the type string and
 * whose optional fields come from the payload. Anything unexpected, such as malformed JSON, a
 * missing envelope field or an unknown type, yields false rather than a command.
 */
using System.Text.Json;

namespace CalleVia.Html;

/// <summary>
/// One message from the editor page, or a visual change the host builds itself.
/// </summary>
internal sealed record HtmlEditorBridgeCommand(
    HtmlEditorBridgeCommandKind Kind,
    string? BodyHtml = null,
    string? InputType = null)
{
    /// <summary>
    /// Each of these is null when the payload lacks its key or the key holds another JSON type;
    /// IsDirty is read from the payload key "value", not "dirty".
    /// </summary>
    public bool? HasFocus { get; init; }
    public bool? IsDirty { get; init; }
    public string? RequestId { get; init; }
    public int? BodyCharacters { get; init; }
    public string? ClipboardOperation { get; init; }
    public string? ClipboardText { get; init; }
}

/// <summary>
/// The JSON envelope shared with the page script of <see cref="HtmlTrustedEditorShell"/>:
/// { protocol, session, generation, type, payload }. Both sides ignore a message whose protocol,
/// session or generation differs from their own.
/// </summary>
internal static class HtmlEditorBridgeProtocol
{
    public const int Version = 1;

    public static string CreateHostMessage(string sessionToken, long generation, string type, object? payload)
        => JsonSerializer.Serialize(new { protocol = Version, session = sessionToken, generation, type, payload });

    public static bool TryParse(string? json, string sessionToken, long generation, out HtmlEditorBridgeCommand? command)
    {
        // command is null whenever the method returns false.
        command = null;
        if (string.IsNullOrEmpty(json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The generation must match exactly, so a message stamped with generation 2 that
            // reaches a host now at 3 is dropped; the session token is compared ordinally, case
            // included.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("protocol", out var protocol) || !protocol.TryGetInt32(out var version) || version != Version
                || !root.TryGetProperty("session", out var session) || session.ValueKind != JsonValueKind.String
                || !string.Equals(session.GetString(), sessionToken, StringComparison.Ordinal)
                || !root.TryGetProperty("generation", out var messageGeneration)
                || !messageGeneration.TryGetInt64(out var value) || value != generation
                || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            // The payload is optional; when it is absent the element stays default, and every Read
            // helper returns null for it.
            root.TryGetProperty("payload", out var payload);
            // The page's message names, as posted by its script.
            HtmlEditorBridgeCommandKind? kind = type.GetString() switch
            {
                "ready" => HtmlEditorBridgeCommandKind.Ready,
                "draft" => HtmlEditorBridgeCommandKind.VisualDraftChanged,
                "visualLimitExceeded" => HtmlEditorBridgeCommandKind.VisualLimitExceeded,
                "commit" => HtmlEditorBridgeCommandKind.VisualCommitRequested,
                "undo" => HtmlEditorBridgeCommandKind.UndoRequested,
                "redo" => HtmlEditorBridgeCommandKind.RedoRequested,
                "find" => HtmlEditorBridgeCommandKind.FindRequested,
                "openReplace" => HtmlEditorBridgeCommandKind.ReplaceRequested,
                "save" => HtmlEditorBridgeCommandKind.SaveRequested,
                "dirty" => HtmlEditorBridgeCommandKind.DirtyChanged,
                "flushed" => HtmlEditorBridgeCommandKind.FlushCompleted,
                "clipboard" => HtmlEditorBridgeCommandKind.ClipboardWriteRequested,
                "focus" => HtmlEditorBridgeCommandKind.FocusChanged,
                _ => null
            };
            // An unknown type is rejected even when the envelope is valid.
            if (kind is null)
            {
                return false;
            }

            command = new HtmlEditorBridgeCommand(kind.Value, ReadString(payload, "bodyHtml"), ReadString(payload, "inputType"))
            {
                HasFocus = ReadBoolean(payload, "hasFocus"),
                IsDirty = ReadBoolean(payload, "value"),
                RequestId = ReadString(payload, "requestId"),
                BodyCharacters = payload.ValueKind == JsonValueKind.Object
                    && payload.TryGetProperty("bodyCharacters", out var characters)
                    && characters.TryGetInt32(out var count) ? count : null,
                ClipboardOperation = ReadString(payload, "operation"),
                ClipboardText = ReadString(payload, "text")
            };
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON ends up here; the other rejections return false above.
            return false;
        }
    }

    /// <summary>
    /// The result is null unless the payload is an object whose property is a JSON string;
    /// ReadBoolean does the same for true or false.
    /// </summary>
    private static string? ReadString(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool? ReadBoolean(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
}
