/*
 * Holds the native-side types of the PDF service: a rectangle in device pixels, a NativeDocument
 * that pins a managed byte array and loads it into PDFium, and a process-wide budget. The budget
 * caps how many long-lived documents stay pinned and how many bytes they hold. NativeDocument.Open
 * reserves budget before pinning and releases both the pin and the reservation if loading fails.
 * Dispose closes the PDFium handle first, then frees the pin and returns the reservation.
 */
using System.IO;
using System.Runtime.InteropServices;
using CalleVia.Models;
using PDFiumCore;

namespace CalleVia.Services;

public sealed partial class PdfDocumentService : IAsyncDisposable
{
    private sealed partial record NativeBlockCandidate;
    private sealed record PreparedExecutionEntry(IReadOnlyList<PdfEditOperation> Operations, NativeBlockCandidate? NativeCandidate);
    private readonly record struct DeviceRectangle(int Left, int Top, int Right, int Bottom)
    {
        /// <summary>
        /// The rectangle is half-open: Left and Top are inside, Right and Bottom are not. A
        /// 10-by-10 rectangle at the origin contains (9, 9) but not (10, 10).
        /// </summary>
        public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;
        /// <summary>
        /// Returns the smallest rectangle holding both inputs, computed edge by edge.
        /// </summary>
        public static DeviceRectangle Union(DeviceRectangle first, DeviceRectangle second) =>
            new(Math.Min(first.Left, second.Left), Math.Min(first.Top, second.Top), Math.Max(first.Right, second.Right), Math.Max(first.Bottom, second.Bottom));
    }

    private sealed class NativeDocument : IDisposable
    {
        /// <summary>
        /// The pin lives as long as the document, because PDFium reads directly from the pinned
        /// memory until the handle is closed.
        /// </summary>
        private GCHandle _pin;
        private readonly bool _reservedPersistentBudget;
        private bool _disposed;
        public Guid Id { get; }
        public byte[] Bytes { get; }
        public FpdfDocumentT Handle { get; }
        public IReadOnlyList<PdfPageDescriptor> Pages { get; set; } = [];
        private NativeDocument(Guid id, byte[] bytes, GCHandle pin, FpdfDocumentT handle, bool reservedPersistentBudget)
        { Id = id; Bytes = bytes; _pin = pin; Handle = handle; _reservedPersistentBudget = reservedPersistentBudget; }
        /// <summary>
        /// copyData gives PDFium its own copy of the bytes; retainBytes marks the long-lived open
        /// document, whose pinned bytes count against the aggregate budget.
        /// </summary>
        public static NativeDocument Open(Guid id, byte[] bytes, bool reservePersistentBudget = false, bool copyData = false, bool retainBytes = false)
        {
            // Cloning gives the native document an array no caller holds, so later writes to the
            // caller's array cannot reach PDFium.
            if (copyData) bytes = (byte[])bytes.Clone();
            // Retaining the bytes always implies a budget reservation.
            reservePersistentBudget |= retainBytes;
            if (reservePersistentBudget && !PdfNativeMemoryBudget.TryReserve(bytes.Length))
                throw new PdfDocumentSecurityException("Opening this PDF would exceed CalleVia's aggregate PDF memory budget. Close another PDF tab and try again.");
            GCHandle pin = default;
            try
            {
                // PDFium retains the supplied memory for the document’s lifetime.
                pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                // The full 64-bit array length is passed. The null password means a protected file
                // fails at this call.
                var handle = fpdfview.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), unchecked((ulong)bytes.LongLength), null);
                if (handle is null)
                {
                    var error = fpdfview.FPDF_GetLastError();
                    // Error codes 4 and 5 are reported as password or encryption problems; every
                    // other code is reported as a format rejection.
                    throw error is 4 or 5 ? new PdfDocumentSecurityException("The PDF is encrypted or requires a password.")
                        : new InvalidDataException($"PDFium rejected the document (error {error}).");
                }
                return new NativeDocument(id, bytes, pin, handle, reservePersistentBudget);
            }
            catch
            {
                // On any failure both the pin and the reservation are undone, so a rejected file
                // leaves the budget as it was.
                if (pin.IsAllocated) pin.Free();
                if (reservePersistentBudget) PdfNativeMemoryBudget.Release(bytes.Length);
                throw;
            }
        }
        public void Dispose()
        {
            // Dispose is idempotent: the handle is closed once and the budget released once, even
            // when Dispose is called again.
            if (_disposed) return;
            _disposed = true;
            // The handle is closed before the pin is freed, because PDFium may still reference the
            // memory until then.
            fpdfview.FPDF_CloseDocument(Handle);
            if (_pin.IsAllocated) _pin.Free();
            if (_reservedPersistentBudget) PdfNativeMemoryBudget.Release(Bytes.Length);
        }
    }

    /// <summary>Caps the number of simultaneously pinned PDFs and their total pinned bytes.</summary>
    private static class PdfNativeMemoryBudget
    {
        private const int MaximumOpenDocuments = 32;
        private const long MaximumPinnedBytes = 512L * 1024L * 1024L;
        private static int _openDocuments;
        private static long _pinnedBytes;
        public static bool TryReserve(long bytes)
        {
            lock (Gate)
            {
                // The test is written as _pinnedBytes > Max - bytes rather than as a sum, so the
                // addition cannot overflow; a zero or negative size is refused. Example: with 500
                // MiB pinned, a 20 MiB file fails, since 500 > 512 - 20.
                if (_openDocuments >= MaximumOpenDocuments || bytes <= 0 || _pinnedBytes > MaximumPinnedBytes - bytes)
                    return false;
                _openDocuments++;
                _pinnedBytes += bytes;
                return true;
            }
        }
        public static void Release(long bytes)
        {
            lock (Gate)
            {
                // Both counters are clamped at zero, so an unmatched release cannot push them
                // negative.
                _openDocuments = Math.Max(0, _openDocuments - 1);
                _pinnedBytes = Math.Max(0, _pinnedBytes - bytes);
            }
        }
        private static readonly object Gate = new();
    }
}
