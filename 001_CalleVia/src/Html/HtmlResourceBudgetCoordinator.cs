namespace CalleVia.Html;

using System;

internal sealed class HtmlResourceBudgetCoordinator{
public static HtmlResourceBudgetCoordinator Shared{get;}=new(new SystemHtmlResourceMemoryInfoProvider());
readonly IHtmlResourceMemoryInfoProvider _memory;
readonly HtmlAdaptiveResourceBudgetPolicy _policy;
readonly object _gate=new();
long _reservedBytes;
long _reservedPixels;
public HtmlResourceBudgetCoordinator(IHtmlResourceMemoryInfoProvider memory,HtmlAdaptiveResourceBudgetPolicy? policy=null){_memory=memory??throw new ArgumentNullException(nameof(memory));_policy=policy??new();}
internal(long Bytes,long Pixels)Reserved{get{lock(_gate)return(_reservedBytes,_reservedPixels);}}
public bool TryReserve(long bytes,long pixels){
// Zero or negative requests are refused, so the totals only grow.
if(bytes<=0||pixels<=0)return false;
lock(_gate){
// The budget is recalculated from current memory on every reservation, under the lock.
var budget=_policy.Calculate(_memory.Capture());
// Comparing against the remaining room, not the sum, keeps reserved-plus-request from overflowing;
// if the budget shrank below what is reserved, every request fails until released.
if(bytes>budget.MaximumCompressedBytes-_reservedBytes||pixels>budget.MaximumDecodedPixels-_reservedPixels)return false;
_reservedBytes+=bytes;
_reservedPixels+=pixels;
return true;
}
}
public void Release(long bytes,long pixels){
lock(_gate){
// Negative amounts release nothing, and over-release clamps totals at zero.
_reservedBytes=Math.Max(0,_reservedBytes-Math.Max(0,bytes));
_reservedPixels=Math.Max(0,_reservedPixels-Math.Max(0,pixels));
}
}
}

/// <summary>Immutable process-memory reading used to derive per-resource budgets.</summary>
internal readonly record struct HtmlResourceMemorySnapshot(
    long EffectiveMemoryLimitBytes,
    long CurrentMemoryLoadBytes,
    long HighMemoryLoadThresholdBytes,
    bool Is64BitProcess);

/// <summary>
/// Per-resource ceilings derived from a snapshot: compressed bytes and decoded pixels
/// are both capped.
/// </summary>
internal readonly record struct HtmlResourceMemoryBudget(
    long MaximumCompressedBytes,
    long MaximumDecodedPixels);

/// <summary>Pure policy object so the memory accounting is testable without WebView.</summary>
internal sealed class HtmlAdaptiveResourceBudgetPolicy
{
    internal const long Mebibyte = 1024L * 1024L;
    internal const long Gibibyte = 1024L * Mebibyte;

    public HtmlResourceMemoryBudget Calculate(HtmlResourceMemorySnapshot snapshot)
    {
        // A limit of zero or less means memory could not be read, so 8 GiB is assumed.
        var effective = snapshot.EffectiveMemoryLimitBytes > 0
            ? snapshot.EffectiveMemoryLimitBytes
            : 8L * Gibibyte;
        // A 32-bit process is capped at 2 GiB regardless of the observed memory.
        if (!snapshot.Is64BitProcess)
            effective = Math.Min(effective, 2L * Gibibyte);
        // When no high-load threshold is reported, the effective limit is used instead.
        var high = snapshot.HighMemoryLoadThresholdBytes > 0
            ? snapshot.HighMemoryLoadThresholdBytes
            : effective;
        var available = Math.Max(0L, high - Math.Max(0L, snapshot.CurrentMemoryLoadBytes));
        // Little headroom shrinks the budgets. Under 512 MiB free they drop to fixed floors, and
        // under 2 GiB free they are halved.
        var reserveDivisor = available < 512L * Mebibyte ? 4 :
                             available < 2L * Gibibyte ? 2 : 1;

        // The per-tab share is 1/256 of the limit, kept within 96–512 MiB. For example, 16 GiB
        // gives 64 MiB, which is raised to 96 MiB. A 32-bit process is fixed at 96 MiB.
        var perTab = Math.Clamp(effective / 256L, 96L * Mebibyte, snapshot.Is64BitProcess ? 512L * Mebibyte : 96L * Mebibyte);
        // A divisor of 4 fixes compressed bytes at 16 MiB. Otherwise the result is at least 32
        // MiB, e.g. 96 / 2 = 48 MiB.
        var maximumCompressed = reserveDivisor == 4 ? 16L * Mebibyte :
                                Math.Max(32L * Mebibyte, perTab / reserveDivisor);
        // Decoded pixels scale with the total memory tier and the same headroom
        // divisor as the byte budget.
        var pixelTier = effective >= 64L * Gibibyte ? 800_000_000L :
                        effective >= 24L * Gibibyte ? 400_000_000L : 200_000_000L;
        // The same tiers apply to pixels. A divisor of 4 gives 16 million, and 200 million / 2
        // gives 100 million, never less than 50 million.
        var maximumPixels = reserveDivisor == 4
            ? 16_000_000L
            : Math.Max(50_000_000L, pixelTier / reserveDivisor);
        return new(maximumCompressed, maximumPixels);
    }
}
