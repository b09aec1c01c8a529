using System.Text.Json;
namespace CalleVia.Html;
/// <summary>
/// These are the message kinds exchanged with the web editor; the names are what pair incoming
/// messages with handlers.
/// </summary>
internal enum HtmlEditorBridgeCommandKind { Ready, ContentChanged, VisualDraftChanged, VisualLimitExceeded, VisualCommitRequested, UndoRequested, RedoRequested, FindRequested, ReplaceRequested, SaveRequested, DirtyChanged, FlushCompleted, ClipboardWriteRequested, FocusChanged }
