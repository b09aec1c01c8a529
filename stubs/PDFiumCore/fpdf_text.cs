// Stand-in for the PDFiumCore binding package: the fpdf_text.h functions CalleVia calls,
// declared over the native PDFium library.
using System;
using System.Runtime.InteropServices;

namespace PDFiumCore;

public static partial class fpdf_text
{
    private const string Library = fpdfview.Library;

    /// <summary>
    /// Every wrapper here reads __Instance from its handle arguments, so a null handle throws
    /// NullReferenceException in this stub. The real binding's wrappers pass a null pointer on to
    /// PDFium instead.
    /// </summary>
    public static FpdfTextpageT? FPDFTextLoadPage(FpdfPageT page) => FpdfTextpageT.From(TextLoadPage(page.__Instance));

    public static void FPDFTextClosePage(FpdfTextpageT text_page) => TextClosePage(text_page.__Instance);

    public static int FPDFTextCountChars(FpdfTextpageT text_page) => TextCountChars(text_page.__Instance);

    /// <summary>Copies <paramref name="count"/> characters as UTF-16 plus a terminator; returns the units written, terminator included.</summary>
    public static int FPDFTextGetText(FpdfTextpageT text_page, int start_index, int count, ref ushort result) =>
        TextGetText(text_page.__Instance, start_index, count, ref result);

    public static int FPDFTextIsGenerated(FpdfTextpageT text_page, int index) => TextIsGenerated(text_page.__Instance, index);

    public static FpdfPageobjectT? FPDFTextGetTextObject(FpdfTextpageT text_page, int index) =>
        FpdfPageobjectT.From(TextGetTextObject(text_page.__Instance, index));

    public static uint FPDFTextGetUnicode(FpdfTextpageT text_page, int index) => TextGetUnicode(text_page.__Instance, index);

    public static int FPDFTextGetCharBox(FpdfTextpageT text_page, int index, ref double left, ref double right, ref double bottom, ref double top) =>
        TextGetCharBox(text_page.__Instance, index, ref left, ref right, ref bottom, ref top);

    public static int FPDFTextGetCharOrigin(FpdfTextpageT text_page, int index, ref double x, ref double y) =>
        TextGetCharOrigin(text_page.__Instance, index, ref x, ref y);

    public static int FPDFTextGetMatrix(FpdfTextpageT text_page, int index, FS_MATRIX_ matrix) =>
        TextGetMatrix(text_page.__Instance, index, ref matrix.Value);

    public static int FPDFTextHasUnicodeMapError(FpdfTextpageT text_page, int index) =>
        TextHasUnicodeMapError(text_page.__Instance, index);

    [LibraryImport(Library, EntryPoint = "FPDFText_LoadPage")]
    private static partial IntPtr TextLoadPage(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDFText_ClosePage")]
    private static partial void TextClosePage(IntPtr text_page);

    [LibraryImport(Library, EntryPoint = "FPDFText_CountChars")]
    private static partial int TextCountChars(IntPtr text_page);

    [LibraryImport(Library, EntryPoint = "FPDFText_GetText")]
    private static partial int TextGetText(IntPtr text_page, int start_index, int count, ref ushort result);

    [LibraryImport(Library, EntryPoint = "FPDFText_IsGenerated")]
    private static partial int TextIsGenerated(IntPtr text_page, int index);

    [LibraryImport(Library, EntryPoint = "FPDFText_GetTextObject")]
    private static partial IntPtr TextGetTextObject(IntPtr text_page, int index);

    [LibraryImport(Library, EntryPoint = "FPDFText_GetUnicode")]
    private static partial uint TextGetUnicode(IntPtr text_page, int index);

    [LibraryImport(Library, EntryPoint = "FPDFText_GetCharBox")]
    private static partial int TextGetCharBox(IntPtr text_page, int index, ref double left, ref double right, ref double bottom, ref double top);

    [LibraryImport(Library, EntryPoint = "FPDFText_GetCharOrigin")]
    private static partial int TextGetCharOrigin(IntPtr text_page, int index, ref double x, ref double y);

    [LibraryImport(Library, EntryPoint = "FPDFText_GetMatrix")]
    private static partial int TextGetMatrix(IntPtr text_page, int index, ref FS_MATRIX_.Native matrix);

    [LibraryImport(Library, EntryPoint = "FPDFText_HasUnicodeMapError")]
    private static partial int TextHasUnicodeMapError(IntPtr text_page, int index);
}
