using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
namespace CalleVia.Html;
/// <summary>
/// The subset of formatting the HTML visual editor accepts; other AppCommands have no HTML visual
/// counterpart here.
/// </summary>
public enum HtmlVisualFormattingCommand
{
    Bold,
    Italic,
    Link,
    BulletedList,
    NumberedList
}
/// <summary>
/// InitializeAsync has to complete before NavigateAsync or PostMessageAsync; IsInitialized reports
/// whether it has.
/// </summary>
internal interface IHtmlWebViewHost : IAsyncDisposable
{
    FrameworkElement Surface { get; }
    IInputElement InputTarget { get; }
    bool IsInitialized { get; }
    event EventHandler<HtmlWebMessageReceivedEventArgs>? MessageReceived;
    /// <summary>
    /// Raised with a message string when the web view cannot run, so the caller can fall back
    /// instead of waiting.
    /// </summary>
    event EventHandler<string>? Unavailable;
    Task InitializeAsync(HtmlWebViewSecuritySession security, CancellationToken cancellationToken = default);
    Task NavigateAsync(HtmlTrustedShellDocument shell, CancellationToken cancellationToken = default);
    Task PostMessageAsync(string json, CancellationToken cancellationToken = default);
    Task SetActiveAsync(bool active, CancellationToken cancellationToken = default);
    /// <summary>
    /// Re-creates the web view with a fresh security session after it becomes Unavailable.
    /// </summary>
    Task RecoverAsync(HtmlWebViewSecuritySession security, CancellationToken cancellationToken = default);
    void Focus();
    /// <summary>
    /// A factor where 1.0 is 100 percent, so 125 percent zoom is 1.25.
    /// </summary>
    double ZoomFactor { get; set; }
}
internal interface IHtmlResourceMemoryInfoProvider { HtmlResourceMemorySnapshot Capture(); }
