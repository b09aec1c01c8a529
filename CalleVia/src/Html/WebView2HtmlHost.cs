/*
 * Wraps a WebView2 composition control in a WPF Grid and routes every browser decision through an
 * HtmlWebViewSecuritySession. InitializeAsync creates the core on a shared cached environment,
 * locks down its settings, intercepts all resource requests and attaches handlers; NavigateAsync
 * can then load only a shell URI the session already approves. Top-level navigations are checked
 * against the session; frame navigations, downloads, popups and permission requests are refused;
 * resource responses come from the session or fall back to 403. Incoming web messages are
 * forwarded with their source URI, and renderer crashes raise Unavailable. RecoverAsync throws
 * away the control and initializes a new one, and two semaphores serialize initialization and
 * navigation or recovery.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CalleVia.Html;

/// <summary>Arguments for one bridge message already matched to the loaded editor frame.</summary>
internal sealed class HtmlWebMessageReceivedEventArgs(Uri source, string json) : EventArgs
{
    /// <summary>Loaded document URI that posted the message.</summary>
    public Uri Source { get; } = source;
    /// <summary>Untrusted JSON payload that must be validated before mutating the DOM.</summary>
    public string Json { get; } = json;
}

/// <summary>
/// Hosts Microsoft Edge WebView2 and enforces an injected navigation/resource/message boundary.
/// WebView2 frames cannot access WPF objects.
/// </summary>
internal sealed class WebView2HtmlHost : IHtmlWebViewHost, IAsyncDisposable
{
    /// <summary>
    /// This stays the stable surface callers hold, while RecoverAsync swaps the control inside it.
    /// </summary>
    private readonly Grid _container = new();
    /// <summary>
    /// NavigateAsync and RecoverAsync share this gate, so the control is not replaced while a
    /// navigation is awaiting completion.
    /// </summary>
    private readonly SemaphoreSlim _navigationRecoveryGate = new(1, 1);
    /// <summary>
    /// RecoverAsync calls InitializeAsync while holding only the other gate, so this nested
    /// acquisition does not deadlock.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    private WebView2CompositionControl _control;
    private HtmlWebViewSecuritySession? _security;
    /// <summary>
    /// Stops a repeated InitializeAsync from subscribing twice, and tells DetachEvents whether
    /// there is anything to remove.
    /// </summary>
    private bool _eventsAttached;
    /// <summary>
    /// Holds 0 or 1 and is flipped once with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    public WebView2HtmlHost()
    {
        _control = CreateControl();
        _container.Children.Add(_control);
    }

    public event EventHandler<HtmlWebMessageReceivedEventArgs>? MessageReceived;
    public event EventHandler<string>? Unavailable;

    public FrameworkElement Surface => _container;
    public IInputElement InputTarget => _control;
    public bool IsInitialized => _control.CoreWebView2 is not null;
    public double ZoomFactor
    {
        get => _control.ZoomFactor;
        // Values outside 0.25 to 4.0 are clamped; for example, 5 becomes 4 and 0.1 becomes 0.25.
        set => _control.ZoomFactor = Math.Clamp(value, 0.25, 4.0);
    }

    public async Task InitializeAsync(
        HtmlWebViewSecuritySession security,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(security);
        await _initializationGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after waiting on the gate, because disposal may have happened during
            // the wait.
            ThrowIfDisposed();
            // When the core already exists, environment creation is skipped and only the session
            // and configuration are applied again.
            if (_control.CoreWebView2 is null)
            {
                CoreWebView2Environment environment = await HtmlWebViewEnvironmentProvider.GetAsync(cancellationToken);
                await _control.EnsureCoreWebView2Async(environment);
            }

            CoreWebView2 core = _control.CoreWebView2 ?? throw new InvalidOperationException("WebView2 did not publish mandatory core state.");
            // The session is assigned before handlers are attached, so the first intercepted event
            // already sees it.
            _security = security;
            ConfigureCore(core);
        }
        finally
        {
            _initializationGate.Release();
        }
    }

    public async Task NavigateAsync(
        HtmlTrustedShellDocument shell,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ThrowIfDisposed();
        // The shell must be the session's current published shell; an older or foreign shell fails
        // IsNavigationAllowed and is rejected here.
        if (_control.CoreWebView2 is null || _security?.IsNavigationAllowed(shell.Uri) != true)
        {
            throw new InvalidOperationException("The secure HTML host has not been initialized for this shell.");
        }

        await _navigationRecoveryGate.WaitAsync(cancellationToken);
        try
        {
            CoreWebView2 core = _control.CoreWebView2 ?? throw new InvalidOperationException("The secure HTML host has not been initialized.");
            // Continuations run asynchronously, so the awaiting code does not run inline inside
            // the WebView2 event callback.
            TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<CoreWebView2NavigationCompletedEventArgs>? handler = null;
            // The handler removes itself on the first completion event; success completes the
            // task, and failure faults it with the web error status.
            handler = (_, args) =>
            {
                core.NavigationCompleted -= handler;
                if (args.IsSuccess) { completion.TrySetResult(); return; }
                completion.TrySetException(new InvalidOperationException($"The trusted HTML editor shell could not load ({args.WebErrorStatus})."));
            };
            core.NavigationCompleted += handler;
            // The finally removes the handler even when cancellation ends the wait early, so no
            // subscription is left behind.
            try { core.Navigate(shell.Uri.AbsoluteUri); await completion.Task.WaitAsync(cancellationToken); }
            finally { core.NavigationCompleted -= handler; }
        }
        finally { _navigationRecoveryGate.Release(); }
    }

    public Task PostMessageAsync(string json, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        CoreWebView2 core = _control.CoreWebView2 ??
            throw new InvalidOperationException("The secure HTML host has not been initialized.");
        // Posting does not wait for a reply from the page, so the returned task is already
        // complete.
        core.PostWebMessageAsJson(json);
        return Task.CompletedTask;
    }

    public async Task SetActiveAsync(bool active, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        CoreWebView2? core = _control.CoreWebView2;
        if (active)
        {
            // The renderer is resumed before the control becomes visible again.
            if (core?.IsSuspended == true) { core.Resume(); }
            _control.Visibility = Visibility.Visible;
            return;
        }

        _control.Visibility = Visibility.Collapsed;
        // There is nothing to suspend when no core exists or it is already suspended.
        if (core is null || core.IsSuspended) { return; }
        // Collapse the control and yield at context-idle priority for one dispatcher pass
        // before asking WebView2 to cease rendering.
        await _control.Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ContextIdle, cancellationToken);
        // A COMException is swallowed; cancellation still propagates.
        try { await core.TrySuspendAsync().WaitAsync(cancellationToken); }
        catch (COMException) { /* The composition control disappeared while shutting down. */ }
    }

    public async Task RecoverAsync(
        HtmlWebViewSecuritySession security,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(security);
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        await _navigationRecoveryGate.WaitAsync(cancellationToken);
        try
        {
            // The zoom is read from the old control so the replacement keeps it.
            double zoom = ZoomFactor;
            // This must run while _control is still the old control, because DetachEvents reads
            // the core from _control.
            DetachEvents();
            WebView2CompositionControl old = _control;
            _container.Children.Remove(old);
            old.Dispose();
            _control = CreateControl();
            _control.ZoomFactor = zoom;
            _container.Children.Add(_control);
            // Cleared so the new control has no session until InitializeAsync assigns the new one;
            // the new control has no document until NavigateAsync runs again.
            _security = null;
            await InitializeAsync(security, cancellationToken);
        }
        finally { _navigationRecoveryGate.Release(); }
    }

    public void Focus()
    {
        ThrowIfDisposed();
        _control.Focus();
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call gets through; later calls return a completed task.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) { return ValueTask.CompletedTask; }
        // This must run before the control is disposed, because DetachEvents reads the control's
        // core.
        DetachEvents();
        _security = null;
        _control.Dispose();
        _container.Children.Clear();
        return ValueTask.CompletedTask;
    }

    private void ConfigureCore(CoreWebView2 core)
    {
        CoreWebView2Settings settings = core.Settings;
        settings.IsScriptEnabled = true;
        settings.IsWebMessageEnabled = true;
        settings.AreHostObjectsAllowed = false;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsPinchZoomEnabled = false;
        core.IsMuted = true;
        // A wildcard filter over every context and source kind sends each request to
        // Core_WebResourceRequested, so nothing loads without passing TryResolveRequest.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        AttachEvents(core);
    }

    private void AttachEvents(CoreWebView2 core)
    {
        if (_eventsAttached) { return; }
        core.NavigationStarting += Core_NavigationStarting;
        core.FrameNavigationStarting += Core_FrameNavigationStarting;
        core.NewWindowRequested += Core_NewWindowRequested;
        core.PermissionRequested += Core_PermissionRequested;
        core.DownloadStarting += Core_DownloadStarting;
        core.WebResourceRequested += Core_WebResourceRequested;
        core.WebMessageReceived += Core_WebMessageReceived;
        core.ProcessFailed += Core_ProcessFailed;
        _eventsAttached = true;
    }

    private void DetachEvents()
    {
        CoreWebView2? core = _control.CoreWebView2;
        // If the core never came up, no handlers were attached, so there is nothing to remove.
        if (!_eventsAttached || core is null) { return; }
        core.NavigationStarting -= Core_NavigationStarting;
        core.FrameNavigationStarting -= Core_FrameNavigationStarting;
        core.NewWindowRequested -= Core_NewWindowRequested;
        core.PermissionRequested -= Core_PermissionRequested;
        core.DownloadStarting -= Core_DownloadStarting;
        core.WebResourceRequested -= Core_WebResourceRequested;
        core.WebMessageReceived -= Core_WebMessageReceived;
        core.ProcessFailed -= Core_ProcessFailed;
        _eventsAttached = false;
    }

    /// <summary>
    /// A URI that fails to parse, or any URI other than the current shell, is cancelled; with no
    /// session every navigation is cancelled.
    /// </summary>
    private void Core_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args) =>
        args.Cancel = !Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? uri) ||
            _security?.IsNavigationAllowed(uri) != true;
    private static void Core_FrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args) =>
        args.Cancel = true;
    /// <summary>
    /// Marking the request handled without supplying a window suppresses the popup.
    /// </summary>
    private static void Core_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args) =>
        args.Handled = true;
    private static void Core_PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs args)
    {
        args.State = CoreWebView2PermissionState.Deny;
        // The denial is not stored in the profile.
        args.SavesInProfile = false;
    }
    private static void Core_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs args) =>
        args.Cancel = true;
    private void Core_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        CoreWebView2? core = _control.CoreWebView2;
        if (core is null) { return; }
        // A parse failure leaves uri null, which TryResolveRequest rejects, so the 403 fallback
        // applies.
        Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out Uri? uri);
        if (_security?.TryResolveRequest(args.Request.Method, uri, out HtmlWebResourceResponse response) != true)
        {
            response = HtmlWebViewSecuritySession.Forbidden();
        }
        // The response bytes are copied into a read-only stream that WebView2 consumes.
        MemoryStream content = new(response.Content.ToArray(), writable: false);
        args.Response = core.Environment.CreateWebResourceResponse(content, response.StatusCode, response.ReasonPhrase, response.Headers);
    }
    private void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // A source that does not parse drops the message; parsed messages are forwarded
        // unvalidated, and admission is left to subscribers.
        if (!Uri.TryCreate(args.Source, UriKind.Absolute, out Uri? source)) { return; }
        MessageReceived?.Invoke(this, new HtmlWebMessageReceivedEventArgs(source, args.WebMessageAsJson));
    }
    private void Core_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs args) =>
        Unavailable?.Invoke(this, $"The HTML renderer stopped ({args.ProcessFailedKind}).");

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    /// <summary>
    /// Each initialization and each recovery gets a fresh control with these layout settings.
    /// </summary>
    private static WebView2CompositionControl CreateControl() => new()
    {
        Focusable = true,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        UseLayoutRounding = true,
    };
}

/// <summary>
/// Creates and caches one shared browser environment for CalleVia.
/// </summary>
internal static class HtmlWebViewEnvironmentProvider
{
    /// <summary>
    /// Serializes callers so at most one creation task is in flight.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static CoreWebView2Environment? _environment;
    private static Task<CoreWebView2Environment>? _creationTask;

    public static async Task<CoreWebView2Environment> GetAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // After the first success, the cached environment is returned without waiting on
            // anything.
            if (_environment is not null) { return _environment; }
            // Callers share one creation task; WaitAsync lets each caller cancel its own wait
            // without cancelling the creation itself.
            _creationTask ??= CreateEnvironmentAsync();
            try
            {
                _environment = await _creationTask.WaitAsync(cancellationToken);
                return _environment;
            }
            catch
            {
                // On any failure, including a cancelled wait, the cached task is dropped so the
                // next call starts a new creation attempt.
                _creationTask = null;
                _environment = null;
                throw;
            }
        }
        finally { _ = Gate.Release(); }
    }

    /// <summary>
    /// Resolves to CalleVia\WebView2 under the per-user local application data folder.
    /// </summary>
    internal static string GetUserDataFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "CalleVia", "WebView2");

    private static Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        // Turns off OS-account single sign-on and custom crash reporting, and does not claim
        // exclusive access to the user data folder.
        CoreWebView2EnvironmentOptions options = new()
        {
            AllowSingleSignOnUsingOSPrimaryAccount = false,
            ExclusiveUserDataFolderAccess = false,
            IsCustomCrashReportingEnabled = false,
        };
        return CoreWebView2Environment.CreateAsync(userDataFolder: GetUserDataFolder(), options: options);
    }
}
