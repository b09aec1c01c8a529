// Stand-in for the PDFiumCore binding package: the functions CalleVia calls from fpdf_transformpage.h,
// fpdf_save.h, fpdf_javascript.h, fpdf_attachment.h, fpdf_signature.h and fpdf_formfill.h, declared
// over the native PDFium library, and the classes that the code only imports (fpdf_ppo, fpdf_annot).
using System;
using System.Runtime.InteropServices;

namespace PDFiumCore;

public static partial class fpdf_transformpage
{
    public static int FPDFPageGetMediaBox(FpdfPageT page, ref float left, ref float bottom, ref float right, ref float top) =>
        PageGetMediaBox(page.__Instance, ref left, ref bottom, ref right, ref top);

    public static int FPDFPageGetCropBox(FpdfPageT page, ref float left, ref float bottom, ref float right, ref float top) =>
        PageGetCropBox(page.__Instance, ref left, ref bottom, ref right, ref top);

    [LibraryImport(fpdfview.Library, EntryPoint = "FPDFPage_GetMediaBox")]
    private static partial int PageGetMediaBox(IntPtr page, ref float left, ref float bottom, ref float right, ref float top);

    [LibraryImport(fpdfview.Library, EntryPoint = "FPDFPage_GetCropBox")]
    private static partial int PageGetCropBox(IntPtr page, ref float left, ref float bottom, ref float right, ref float top);
}

public static partial class fpdf_save
{
    /// <summary>Writes the whole document through <paramref name="pFileWrite"/>'s WriteBlock callback.</summary>
    public static int FPDF_SaveAsCopy(FpdfDocumentT document, FPDF_FILEWRITE_ pFileWrite, ulong flags) =>
        SaveAsCopy(document.__Instance, pFileWrite.__Instance, new CULong((nuint)flags));

    [LibraryImport(fpdfview.Library, EntryPoint = "FPDF_SaveAsCopy")]
    private static partial int SaveAsCopy(IntPtr document, IntPtr file_write, CULong flags);
}

public static partial class fpdf_javascript
{
    public static int FPDFDocGetJavaScriptActionCount(FpdfDocumentT document) => DocGetJavaScriptActionCount(document.__Instance);

    [LibraryImport(fpdfview.Library, EntryPoint = "FPDFDoc_GetJavaScriptActionCount")]
    private static partial int DocGetJavaScriptActionCount(IntPtr document);
}

public static partial class fpdf_attachment
{
    public static int FPDFDocGetAttachmentCount(FpdfDocumentT document) => DocGetAttachmentCount(document.__Instance);

    [LibraryImport(fpdfview.Library, EntryPoint = "FPDFDoc_GetAttachmentCount")]
    private static partial int DocGetAttachmentCount(IntPtr document);
}

public static partial class fpdf_signature
{
    public static int FPDF_GetSignatureCount(FpdfDocumentT document) => GetSignatureCount(document.__Instance);

    [LibraryImport(fpdfview.Library, EntryPoint = "FPDF_GetSignatureCount")]
    private static partial int GetSignatureCount(IntPtr document);
}

public static partial class fpdf_formfill
{
    public static int FPDF_GetFormType(FpdfDocumentT document) => GetFormType(document.__Instance);

    [LibraryImport(fpdfview.Library, EntryPoint = "FPDF_GetFormType")]
    private static partial int GetFormType(IntPtr document);
}

/// <summary>
/// This class is empty in this stub. The real binding's fpdf_ppo declares the page import and page
/// move functions of fpdf_ppo.h.
/// </summary>
public static class fpdf_ppo
{
}

/// <summary>
/// This class is empty in this stub. The real binding's fpdf_annot declares the annotation
/// functions of fpdf_annot.h.
/// </summary>
public static class fpdf_annot
{
}
