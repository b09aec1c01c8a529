using System.Buffers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Automation;
using CalleVia.Html;
using CalleVia.Models;
namespace CalleVia.Editor;
/// <summary>
/// Raised when the HTML editor surface itself asks for a save, for example from a shortcut handled
/// inside the web content.
/// </summary>
internal interface IHtmlEditorSaveRequestSource { event EventHandler? SaveRequested; }
