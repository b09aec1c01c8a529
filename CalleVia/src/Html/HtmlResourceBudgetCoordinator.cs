/*
 * Keeps running totals of reserved compressed bytes and decoded pixels, checked against a budget
 * recomputed from a fresh memory snapshot on every reservation; callers pair TryReserve with
 * Release, and one lock guards both totals.
 */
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
if(bytes<=0||pixels<=0)return false;
lock(_gate){
var budget=_policy.Calculate(_memory.Capture());
// Compares each request with the remaining headroom, so a budget that has shrunk below the current
// total rejects everything; for example, a limit of 100 with 80 reserved rejects 30.
if(bytes>budget.MaximumCompressedBytes-_reservedBytes||pixels>budget.MaximumDecodedPixels-_reservedPixels)return false;
_reservedBytes+=bytes;
_reservedPixels+=pixels;
return true;
}
}
public void Release(long bytes,long pixels){
lock(_gate){
// Clamps at zero, so negative amounts or over-release never push the totals below zero.
_reservedBytes=Math.Max(0,_reservedBytes-Math.Max(0,bytes));
_reservedPixels=Math.Max(0,_reservedPixels-Math.Max(0,pixels));
}
}
}
