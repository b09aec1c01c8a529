using System.Windows.Automation;
using CalleVia.Html;
using CalleVia.Services;
namespace CalleVia.Email;
/// <summary>
/// These are the email headers the body editor lets the user change directly.
/// </summary>
internal enum EmailEditableHeader { Subject, From, To, Cc, Bcc, ReplyTo }
internal enum EmailSourceSubview { Html, PlainText, RawMime }
