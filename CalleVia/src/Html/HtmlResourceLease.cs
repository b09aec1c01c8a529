namespace CalleVia.Html;

/// <summary>One image served to the editor frame under its catalog URI.</summary>
internal sealed record HtmlEditorResource(Uri Uri, string OriginalSource, string ContentType, ReadOnlyMemory<byte> Content);

/// <summary>
/// A reservation against the process budget, shared by the catalogs that retain it. The creator
/// holds the first reference; the budget is returned once, when the last reference is released.
/// </summary>
internal sealed class HtmlResourceLease(
    HtmlResourceBudgetCoordinator budget,
    long reservedBytes,
    long reservedPixels,
    HtmlEditorResource? resource)
{
    private int _references = 1;

    public HtmlEditorResource? Resource { get; } = resource;
    public long ReservedBytes { get; } = reservedBytes;
    public long ReservedPixels { get; } = reservedPixels;

    /// <summary>Adds a reference, unless the lease was already fully released.</summary>
    public bool TryRetain()
    {
        int current;
        do
        {
            current = Volatile.Read(ref _references);
            if (current <= 0)
            {
                return false;
            }
        }
        while (Interlocked.CompareExchange(ref _references, current + 1, current) != current);
        return true;
    }

    public void Release()
    {
        if (Interlocked.Decrement(ref _references) == 0)
        {
            budget.Release(ReservedBytes, ReservedPixels);
        }
    }
}
