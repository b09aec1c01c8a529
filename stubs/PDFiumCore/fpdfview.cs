// Stand-in for the PDFiumCore binding package: the fpdfview.h functions CalleVia calls,
// declared over the native PDFium library.
using System;
using System.Runtime.InteropServices;

namespace PDFiumCore;

public static partial class fpdfview
{
    internal const string Library = "pdfium";

    [LibraryImport(Library)]
    public static partial void FPDF_InitLibrary();

    [LibraryImport(Library)]
    public static partial void FPDF_DestroyLibrary();

    public static FpdfDocumentT? FPDF_LoadMemDocument64(IntPtr data_buf, ulong size, string? password) =>
        FpdfDocumentT.From(LoadMemDocument64(data_buf, checked((nuint)size), password));

    public static ulong FPDF_GetLastError() => GetLastError().Value;

    /// <summary>
    /// This wrapper and the other handle-taking wrappers read __Instance directly, so a null handle
    /// throws NullReferenceException in this stub. The real binding's wrappers pass a null pointer
    /// on to PDFium instead.
    /// </summary>
    public static void FPDF_CloseDocument(FpdfDocumentT document) => CloseDocument(document.__Instance);

    public static int FPDF_GetPageCount(FpdfDocumentT document) => GetPageCount(document.__Instance);

    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int page_index) =>
        FpdfPageT.From(LoadPage(document.__Instance, page_index));

    public static void FPDF_ClosePage(FpdfPageT page) => ClosePage(page.__Instance);

    public static float FPDF_GetPageWidthF(FpdfPageT page) => GetPageWidthF(page.__Instance);

    public static float FPDF_GetPageHeightF(FpdfPageT page) => GetPageHeightF(page.__Instance);

    public static int FPDF_GetPageBoundingBox(FpdfPageT page, FS_RECTF_ rect) =>
        GetPageBoundingBox(page.__Instance, ref rect.Value);

    public static FpdfBitmapT? FPDFBitmapCreateEx(int width, int height, int format, IntPtr first_scan, int stride) =>
        FpdfBitmapT.From(BitmapCreateEx(width, height, format, first_scan, stride));

    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color) =>
        BitmapFillRect(bitmap.__Instance, left, top, width, height, new CULong(color));

    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags) =>
        RenderPageBitmap(bitmap.__Instance, page.__Instance, start_x, start_y, size_x, size_y, rotate, flags);

    public static IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => BitmapGetBuffer(bitmap.__Instance);

    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => BitmapGetStride(bitmap.__Instance);

    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => BitmapDestroy(bitmap.__Instance);

    public static int FPDF_PageToDevice(FpdfPageT page, int start_x, int start_y, int size_x, int size_y, int rotate, double page_x, double page_y, ref int device_x, ref int device_y) =>
        PageToDevice(page.__Instance, start_x, start_y, size_x, size_y, rotate, page_x, page_y, ref device_x, ref device_y);

    public static int FPDF_DocumentHasValidCrossReferenceTable(FpdfDocumentT document) =>
        DocumentHasValidCrossReferenceTable(document.__Instance);

    public static int FPDF_GetSecurityHandlerRevision(FpdfDocumentT document) =>
        GetSecurityHandlerRevision(document.__Instance);

    [LibraryImport(Library, EntryPoint = "FPDF_LoadMemDocument64", StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr LoadMemDocument64(IntPtr data_buf, nuint size, string? password);

    [LibraryImport(Library, EntryPoint = "FPDF_GetLastError")]
    private static partial CULong GetLastError();

    [LibraryImport(Library, EntryPoint = "FPDF_CloseDocument")]
    private static partial void CloseDocument(IntPtr document);

    [LibraryImport(Library, EntryPoint = "FPDF_GetPageCount")]
    private static partial int GetPageCount(IntPtr document);

    [LibraryImport(Library, EntryPoint = "FPDF_LoadPage")]
    private static partial IntPtr LoadPage(IntPtr document, int page_index);

    [LibraryImport(Library, EntryPoint = "FPDF_ClosePage")]
    private static partial void ClosePage(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDF_GetPageWidthF")]
    private static partial float GetPageWidthF(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDF_GetPageHeightF")]
    private static partial float GetPageHeightF(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDF_GetPageBoundingBox")]
    private static partial int GetPageBoundingBox(IntPtr page, ref FS_RECTF_.Native rect);

    [LibraryImport(Library, EntryPoint = "FPDFBitmap_CreateEx")]
    private static partial IntPtr BitmapCreateEx(int width, int height, int format, IntPtr first_scan, int stride);

    [LibraryImport(Library, EntryPoint = "FPDFBitmap_FillRect")]
    private static partial int BitmapFillRect(IntPtr bitmap, int left, int top, int width, int height, CULong color);

    [LibraryImport(Library, EntryPoint = "FPDF_RenderPageBitmap")]
    private static partial void RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

    [LibraryImport(Library, EntryPoint = "FPDFBitmap_GetBuffer")]
    private static partial IntPtr BitmapGetBuffer(IntPtr bitmap);

    [LibraryImport(Library, EntryPoint = "FPDFBitmap_GetStride")]
    private static partial int BitmapGetStride(IntPtr bitmap);

    [LibraryImport(Library, EntryPoint = "FPDFBitmap_Destroy")]
    private static partial void BitmapDestroy(IntPtr bitmap);

    [LibraryImport(Library, EntryPoint = "FPDF_PageToDevice")]
    private static partial int PageToDevice(IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, double page_x, double page_y, ref int device_x, ref int device_y);

    [LibraryImport(Library, EntryPoint = "FPDF_DocumentHasValidCrossReferenceTable")]
    private static partial int DocumentHasValidCrossReferenceTable(IntPtr document);

    [LibraryImport(Library, EntryPoint = "FPDF_GetSecurityHandlerRevision")]
    private static partial int GetSecurityHandlerRevision(IntPtr document);
}
