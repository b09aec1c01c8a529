namespace CalleVia.Pdf;
/// <summary>
/// Ordered from least to most pressure, so comparing the values shows which is more severe.
/// </summary>
internal enum PdfMemoryPressure { Normal, Moderate, High, Critical }
internal interface IPdfMemoryInfoProvider { PdfMemorySnapshot Capture(); }
/// <summary>
/// Turns a memory snapshot and a cache request into a budget, so cache limits shrink as pressure
/// rises.
/// </summary>
internal interface IPdfCacheBudgetPolicy { PdfCacheBudget Calculate(PdfMemorySnapshot snapshot, PdfCacheBudgetRequest request); }
