namespace CalleVia.Pdf;

/// <summary>Immutable process-memory reading used to derive the PDF cache budgets.</summary>
internal readonly record struct PdfMemorySnapshot(
    long EffectiveMemoryLimitBytes,
    long CurrentMemoryLoadBytes,
    long HighMemoryLoadThresholdBytes,
    bool Is64BitProcess);

/// <summary>How many PDF workspaces share the render cache and how large one rendered page is.</summary>
internal readonly record struct PdfCacheBudgetRequest(int WorkspaceCount, long EstimatedRenderedPageBytes);

internal readonly record struct PdfCacheBudget(
    long SharedRenderCacheBytes,
    long WorkspaceRenderRetentionBytes,
    int RenderPageRadius,
    int TextPageRadius,
    long MaximumIndexedTextCharacters,
    int MaximumIndexedTextObjects);

internal sealed class SystemPdfMemoryInfoProvider : IPdfMemoryInfoProvider
{
    public PdfMemorySnapshot Capture()
    {
        var memory = GC.GetGCMemoryInfo();
        return new(memory.TotalAvailableMemoryBytes, memory.MemoryLoadBytes, memory.HighMemoryLoadThresholdBytes, Environment.Is64BitProcess);
    }
}

/// <summary>Pure policy object so the memory accounting is testable without rendering.</summary>
internal sealed class PdfAdaptiveMemoryBudgetPolicy : IPdfCacheBudgetPolicy
{
    internal const long Mebibyte = 1024L * 1024L;
    internal const long Gibibyte = 1024L * Mebibyte;

    public PdfCacheBudget Calculate(PdfMemorySnapshot snapshot, PdfCacheBudgetRequest request)
    {
        // A limit of zero or less means memory could not be read, so 8 GiB is assumed; a 32-bit
        // process is capped at 2 GiB.
        var effective = snapshot.EffectiveMemoryLimitBytes > 0 ? snapshot.EffectiveMemoryLimitBytes : 8L * Gibibyte;
        if (!snapshot.Is64BitProcess) effective = Math.Min(effective, 2L * Gibibyte);
        var high = snapshot.HighMemoryLoadThresholdBytes > 0 ? snapshot.HighMemoryLoadThresholdBytes : effective;
        var available = Math.Max(0L, high - Math.Max(0L, snapshot.CurrentMemoryLoadBytes));
        var pressure = available < 256L * Mebibyte ? PdfMemoryPressure.Critical :
                       available < 512L * Mebibyte ? PdfMemoryPressure.High :
                       available < 2L * Gibibyte ? PdfMemoryPressure.Moderate : PdfMemoryPressure.Normal;
        // Each pressure step halves the budgets: 1, 2, 4, 8.
        var divisor = 1 << (int)pressure;
        var pageBytes = Math.Max(1L, request.EstimatedRenderedPageBytes);
        // The shared cache takes 1/32 of the limit, kept within 64 MiB–1 GiB, and always holds at
        // least one page per workspace.
        var shared = Math.Clamp(effective / 32L, 64L * Mebibyte, snapshot.Is64BitProcess ? Gibibyte : 128L * Mebibyte) / divisor;
        var workspaces = Math.Max(1, request.WorkspaceCount);
        shared = Math.Max(shared, Math.Min(long.MaxValue / workspaces, pageBytes) * workspaces);
        var perWorkspace = Math.Max(pageBytes, shared / workspaces);
        // Pages kept rendered on each side of the current one, so the retained pages fit the
        // workspace's share: 1 to 8.
        var renderRadius = (int)Math.Clamp((perWorkspace / pageBytes - 1) / 2, 1L, 8L);
        return new(
            shared,
            perWorkspace,
            renderRadius,
            Math.Max(1, 16 / divisor),
            16_000_000L / divisor,
            400_000 / divisor);
    }
}

/// <summary>Holds the budget in force and recalculates it from current memory on request.</summary>
internal sealed class PdfCacheBudgetController
{
    private readonly IPdfMemoryInfoProvider _memory;
    private readonly IPdfCacheBudgetPolicy _policy;
    private readonly object _gate = new();
    private PdfCacheBudget _current;

    public PdfCacheBudgetController(IPdfMemoryInfoProvider memory, IPdfCacheBudgetPolicy policy, PdfCacheBudgetRequest initialRequest)
    {
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _current = _policy.Calculate(_memory.Capture(), initialRequest);
    }

    public PdfCacheBudget Current
    {
        get
        {
            lock (_gate) return _current;
        }
    }

    public PdfCacheBudget Refresh(PdfCacheBudgetRequest request)
    {
        var budget = _policy.Calculate(_memory.Capture(), request);
        lock (_gate) _current = budget;
        return budget;
    }
}
