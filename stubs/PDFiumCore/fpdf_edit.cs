// Stand-in for the PDFiumCore binding package: the fpdf_edit.h functions CalleVia calls (and
// FPDF_MovePages, which the code reaches through this class), declared over the native PDFium library.
using System;
using System.Runtime.InteropServices;

namespace PDFiumCore;

public static unsafe partial class fpdf_edit
{
    private const string Library = fpdfview.Library;

    /// <summary>
    /// Every wrapper here reads __Instance from its handle arguments, so a null handle throws
    /// NullReferenceException in this stub. The real binding's wrappers pass a null pointer on to
    /// PDFium instead.
    /// </summary>
    public static int FPDFPageGetRotation(FpdfPageT page) => PageGetRotation(page.__Instance);

    public static void FPDFPageSetRotation(FpdfPageT page, int rotate) => PageSetRotation(page.__Instance, rotate);

    public static int FPDFPageCountObjects(FpdfPageT page) => PageCountObjects(page.__Instance);

    public static FpdfPageobjectT? FPDFPageGetObject(FpdfPageT page, int index) =>
        FpdfPageobjectT.From(PageGetObject(page.__Instance, index));

    public static int FPDFPageObjGetType(FpdfPageobjectT page_object) => PageObjGetType(page_object.__Instance);

    public static FpdfFontT? FPDFTextObjGetFont(FpdfPageobjectT text) => FpdfFontT.From(TextObjGetFont(text.__Instance));

    public static int FPDFFontGetIsEmbedded(FpdfFontT font) => FontGetIsEmbedded(font.__Instance);

    public static int FPDFPageRemoveObject(FpdfPageT page, FpdfPageobjectT page_object) =>
        PageRemoveObject(page.__Instance, page_object.__Instance);

    public static void FPDFPageObjDestroy(FpdfPageobjectT page_object) => PageObjDestroy(page_object.__Instance);

    public static int FPDFPageGenerateContent(FpdfPageT page) => PageGenerateContent(page.__Instance);

    public static void FPDFFontClose(FpdfFontT font) => FontClose(font.__Instance);

    public static FpdfPageobjectT? FPDFPageObjCreateTextObj(FpdfDocumentT document, FpdfFontT font, float font_size) =>
        FpdfPageobjectT.From(PageObjCreateTextObj(document.__Instance, font.__Instance, font_size));

    public static FpdfPageobjectT? FPDFPageObjNewTextObj(FpdfDocumentT document, string font, float font_size) =>
        FpdfPageobjectT.From(PageObjNewTextObj(document.__Instance, font, font_size));

    public static int FPDFPageObjSetFillColor(FpdfPageobjectT page_object, uint R, uint G, uint B, uint A) =>
        PageObjSetFillColor(page_object.__Instance, R, G, B, A);

    public static int FPDFPageObjGetFillColor(FpdfPageobjectT page_object, ref uint R, ref uint G, ref uint B, ref uint A) =>
        PageObjGetFillColor(page_object.__Instance, ref R, ref G, ref B, ref A);

    public static int FPDFPageInsertObject(FpdfPageT page, FpdfPageobjectT page_object) =>
        PageInsertObject(page.__Instance, page_object.__Instance);

    public static FpdfFontT? FPDFTextLoadFont(FpdfDocumentT document, byte* data, uint size, int font_type, int cid) =>
        FpdfFontT.From(TextLoadFont(document.__Instance, data, size, font_type, cid));

    public static FpdfPageobjectT? FPDFPageObjCreateNewRect(float x, float y, float w, float h) =>
        FpdfPageobjectT.From(PageObjCreateNewRect(x, y, w, h));

    public static int FPDFPathSetDrawMode(FpdfPageobjectT path, int fillmode, int stroke) =>
        PathSetDrawMode(path.__Instance, fillmode, stroke);

    public static void FPDFPageDelete(FpdfDocumentT document, int page_index) => PageDelete(document.__Instance, page_index);

    public static FpdfDocumentT? FPDF_CreateNewDocument() => FpdfDocumentT.From(CreateNewDocument());

    public static FpdfPageT? FPDFPageNew(FpdfDocumentT document, int page_index, double width, double height) =>
        FpdfPageT.From(PageNew(document.__Instance, page_index, width, height));

    public static int FPDFPageObjHasTransparency(FpdfPageobjectT page_object) => PageObjHasTransparency(page_object.__Instance);

    public static int FPDFPageObjCountMarks(FpdfPageobjectT page_object) => PageObjCountMarks(page_object.__Instance);

    public static FPDF_TEXT_RENDERMODE FPDFTextObjGetTextRenderMode(FpdfPageobjectT text) =>
        (FPDF_TEXT_RENDERMODE)TextObjGetTextRenderMode(text.__Instance);

    /// <summary>Copies the object's text as UTF-16; <paramref name="length"/> and the result are in bytes, terminator included.</summary>
    public static ulong FPDFTextObjGetText(FpdfPageobjectT text_object, FpdfTextpageT text_page, ref ushort buffer, ulong length) =>
        TextObjGetText(text_object.__Instance, text_page.__Instance, ref buffer, new CULong((nuint)length)).Value;

    /// <summary>Sets the object's text from a NUL-terminated UTF-16 string.</summary>
    public static int FPDFTextSetText(FpdfPageobjectT text_object, ref ushort text) =>
        TextSetText(text_object.__Instance, ref text);

    public static int FPDFPageObjGetBounds(FpdfPageobjectT page_object, ref float left, ref float bottom, ref float right, ref float top) =>
        PageObjGetBounds(page_object.__Instance, ref left, ref bottom, ref right, ref top);

    public static int FPDFPageObjGetMatrix(FpdfPageobjectT page_object, FS_MATRIX_ matrix) =>
        PageObjGetMatrix(page_object.__Instance, ref matrix.Value);

    public static int FPDFPageObjSetMatrix(FpdfPageobjectT page_object, FS_MATRIX_ matrix) =>
        PageObjSetMatrix(page_object.__Instance, ref matrix.Value);

    public static int FPDFTextObjGetFontSize(FpdfPageobjectT text, ref float size) => TextObjGetFontSize(text.__Instance, ref size);

    public static ulong FPDFFontGetFamilyName(FpdfFontT font, sbyte* buffer, ulong length) =>
        FontGetFamilyName(font.__Instance, buffer, (nuint)length);

    public static ulong FPDFFontGetBaseFontName(FpdfFontT font, sbyte* buffer, ulong length) =>
        FontGetBaseFontName(font.__Instance, buffer, (nuint)length);

    /// <summary>Moves the pages at the given indices, in that order, to <paramref name="dest_page_index"/> (fpdf_ppo.h).</summary>
    public static int FPDF_MovePages(FpdfDocumentT document, ref int page_indices, ulong page_indices_len, int dest_page_index) =>
        MovePages(document.__Instance, ref page_indices, new CULong((nuint)page_indices_len), dest_page_index);

    [LibraryImport(Library, EntryPoint = "FPDFPage_GetRotation")]
    private static partial int PageGetRotation(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDFPage_SetRotation")]
    private static partial void PageSetRotation(IntPtr page, int rotate);

    [LibraryImport(Library, EntryPoint = "FPDFPage_CountObjects")]
    private static partial int PageCountObjects(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDFPage_GetObject")]
    private static partial IntPtr PageGetObject(IntPtr page, int index);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_GetType")]
    private static partial int PageObjGetType(IntPtr page_object);

    [LibraryImport(Library, EntryPoint = "FPDFTextObj_GetFont")]
    private static partial IntPtr TextObjGetFont(IntPtr text);

    [LibraryImport(Library, EntryPoint = "FPDFFont_GetIsEmbedded")]
    private static partial int FontGetIsEmbedded(IntPtr font);

    [LibraryImport(Library, EntryPoint = "FPDFPage_RemoveObject")]
    private static partial int PageRemoveObject(IntPtr page, IntPtr page_object);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_Destroy")]
    private static partial void PageObjDestroy(IntPtr page_object);

    [LibraryImport(Library, EntryPoint = "FPDFPage_GenerateContent")]
    private static partial int PageGenerateContent(IntPtr page);

    [LibraryImport(Library, EntryPoint = "FPDFFont_Close")]
    private static partial void FontClose(IntPtr font);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_CreateTextObj")]
    private static partial IntPtr PageObjCreateTextObj(IntPtr document, IntPtr font, float font_size);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_NewTextObj", StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr PageObjNewTextObj(IntPtr document, string font, float font_size);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_SetFillColor")]
    private static partial int PageObjSetFillColor(IntPtr page_object, uint R, uint G, uint B, uint A);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_GetFillColor")]
    private static partial int PageObjGetFillColor(IntPtr page_object, ref uint R, ref uint G, ref uint B, ref uint A);

    [LibraryImport(Library, EntryPoint = "FPDFPage_InsertObject")]
    private static partial int PageInsertObject(IntPtr page, IntPtr page_object);

    [LibraryImport(Library, EntryPoint = "FPDFText_LoadFont")]
    private static partial IntPtr TextLoadFont(IntPtr document, byte* data, uint size, int font_type, int cid);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_CreateNewRect")]
    private static partial IntPtr PageObjCreateNewRect(float x, float y, float w, float h);

    [LibraryImport(Library, EntryPoint = "FPDFPath_SetDrawMode")]
    private static partial int PathSetDrawMode(IntPtr path, int fillmode, int stroke);

    [LibraryImport(Library, EntryPoint = "FPDF_CreateNewDocument")]
    private static partial IntPtr CreateNewDocument();

    [LibraryImport(Library, EntryPoint = "FPDFPage_New")]
    private static partial IntPtr PageNew(IntPtr document, int page_index, double width, double height);

    [LibraryImport(Library, EntryPoint = "FPDFPage_Delete")]
    private static partial void PageDelete(IntPtr document, int page_index);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_HasTransparency")]
    private static partial int PageObjHasTransparency(IntPtr page_object);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_CountMarks")]
    private static partial int PageObjCountMarks(IntPtr page_object);

    [LibraryImport(Library, EntryPoint = "FPDFTextObj_GetTextRenderMode")]
    private static partial int TextObjGetTextRenderMode(IntPtr text);

    [LibraryImport(Library, EntryPoint = "FPDFTextObj_GetText")]
    private static partial CULong TextObjGetText(IntPtr text_object, IntPtr text_page, ref ushort buffer, CULong length);

    [LibraryImport(Library, EntryPoint = "FPDFText_SetText")]
    private static partial int TextSetText(IntPtr text_object, ref ushort text);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_GetBounds")]
    private static partial int PageObjGetBounds(IntPtr page_object, ref float left, ref float bottom, ref float right, ref float top);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_GetMatrix")]
    private static partial int PageObjGetMatrix(IntPtr page_object, ref FS_MATRIX_.Native matrix);

    [LibraryImport(Library, EntryPoint = "FPDFPageObj_SetMatrix")]
    private static partial int PageObjSetMatrix(IntPtr page_object, ref FS_MATRIX_.Native matrix);

    [LibraryImport(Library, EntryPoint = "FPDFTextObj_GetFontSize")]
    private static partial int TextObjGetFontSize(IntPtr text, ref float size);

    [LibraryImport(Library, EntryPoint = "FPDFFont_GetFamilyName")]
    private static partial nuint FontGetFamilyName(IntPtr font, sbyte* buffer, nuint length);

    [LibraryImport(Library, EntryPoint = "FPDFFont_GetBaseFontName")]
    private static partial nuint FontGetBaseFontName(IntPtr font, sbyte* buffer, nuint length);

    [LibraryImport(Library, EntryPoint = "FPDF_MovePages")]
    private static partial int MovePages(IntPtr document, ref int page_indices, CULong page_indices_len, int dest_page_index);
}
