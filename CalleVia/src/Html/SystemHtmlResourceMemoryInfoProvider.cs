/*
 * Builds memory snapshots from the runtime's GC memory info: total available memory, current load,
 * high-load threshold, and whether the process is 64-bit.
 */
namespace CalleVia.Html;

internal sealed class SystemHtmlResourceMemoryInfoProvider:IHtmlResourceMemoryInfoProvider{
public HtmlResourceMemorySnapshot Capture(){
var memory=System.GC.GetGCMemoryInfo();
return new(memory.TotalAvailableMemoryBytes,memory.MemoryLoadBytes,memory.HighMemoryLoadThresholdBytes,System.Environment.Is64BitProcess);
}
}
