// Stand-in for the PDFiumCore binding package: the handle classes and structures that CalleVia
// passes to and from PDFium (see fpdfview.h and fpdf_save.h).
using System;
using System.Runtime.InteropServices;

namespace PDFiumCore;

public sealed class FpdfDocumentT
{
    private FpdfDocumentT(IntPtr handle) => __Instance = handle;
    public IntPtr __Instance { get; }
    internal static FpdfDocumentT? From(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public sealed class FpdfPageT
{
    private FpdfPageT(IntPtr handle) => __Instance = handle;
    public IntPtr __Instance { get; }
    internal static FpdfPageT? From(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public sealed class FpdfTextpageT
{
    private FpdfTextpageT(IntPtr handle) => __Instance = handle;
    public IntPtr __Instance { get; }
    internal static FpdfTextpageT? From(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public sealed class FpdfPageobjectT
{
    private FpdfPageobjectT(IntPtr handle) => __Instance = handle;
    public IntPtr __Instance { get; }
    internal static FpdfPageobjectT? From(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public sealed class FpdfFontT
{
    private FpdfFontT(IntPtr handle) => __Instance = handle;
    public IntPtr __Instance { get; }
    internal static FpdfFontT? From(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public sealed class FpdfBitmapT
{
    private FpdfBitmapT(IntPtr handle) => __Instance = handle;
    public IntPtr __Instance { get; }
    internal static FpdfBitmapT? From(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public enum FPDF_TEXT_RENDERMODE
{
    FPDF_TEXTRENDERMODE_UNKNOWN = -1,
    FPDF_TEXTRENDERMODE_FILL = 0,
    FPDF_TEXTRENDERMODE_STROKE = 1,
    FPDF_TEXTRENDERMODE_FILL_STROKE = 2,
    FPDF_TEXTRENDERMODE_INVISIBLE = 3,
    FPDF_TEXTRENDERMODE_FILL_CLIP = 4,
    FPDF_TEXTRENDERMODE_STROKE_CLIP = 5,
    FPDF_TEXTRENDERMODE_FILL_STROKE_CLIP = 6,
    FPDF_TEXTRENDERMODE_CLIP = 7,
}

/// <summary>FS_MATRIX: a, b, c, d, e, f; passed to PDFium by pointer.</summary>
public sealed class FS_MATRIX_ : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Native { public float A, B, C, D, E, F; }

    internal Native Value;
    public float A { get => Value.A; set => Value.A = value; }
    public float B { get => Value.B; set => Value.B = value; }
    public float C { get => Value.C; set => Value.C = value; }
    public float D { get => Value.D; set => Value.D = value; }
    public float E { get => Value.E; set => Value.E = value; }
    public float F { get => Value.F; set => Value.F = value; }
    public void Dispose() { }
}

/// <summary>FS_RECTF: left, top, right, bottom; passed to PDFium by pointer.</summary>
public sealed class FS_RECTF_ : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Native { public float Left, Top, Right, Bottom; }

    internal Native Value;
    public float Left { get => Value.Left; set => Value.Left = value; }
    public float Top { get => Value.Top; set => Value.Top = value; }
    public float Right { get => Value.Right; set => Value.Right = value; }
    public float Bottom { get => Value.Bottom; set => Value.Bottom = value; }
    public void Dispose() { }
}

/// <summary>The WriteBlock callback of FPDF_FILEWRITE: self, data, size; non-zero on success.</summary>
public delegate int FPDF_FILEWRITE_WriteBlock(IntPtr pThis, IntPtr pData, ulong size);

/// <summary>
/// FPDF_FILEWRITE { int version; int (*WriteBlock)(FPDF_FILEWRITE*, const void*, unsigned long); }
/// in native memory, so PDFium can hand the same pointer back to the callback.
/// </summary>
public sealed class FPDF_FILEWRITE_ : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NativeWriteBlock(IntPtr pThis, IntPtr pData, CULong size);

    private FPDF_FILEWRITE_WriteBlock? _writeBlock;
    // Kept here so the delegate behind the native function pointer lives as long as this object.
    private NativeWriteBlock? _native;

    public FPDF_FILEWRITE_() => __Instance = Marshal.AllocHGlobal(2 * IntPtr.Size);

    public IntPtr __Instance { get; private set; }

    public int Version
    {
        get => Marshal.ReadInt32(__Instance);
        set => Marshal.WriteInt32(__Instance, value);
    }

    public FPDF_FILEWRITE_WriteBlock? WriteBlock
    {
        get => _writeBlock;
        set
        {
            _writeBlock = value;
            _native = value is null ? null : (self, data, size) => value(self, data, size.Value);
            Marshal.WriteIntPtr(__Instance, IntPtr.Size, _native is null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(_native));
        }
    }

    public void Dispose()
    {
        Marshal.FreeHGlobal(__Instance);
        __Instance = IntPtr.Zero;
    }
}
