/*
 * Holds a page object's source index, its numeric object type and its bounding rectangle.
 */
using CalleVia.Models;

namespace CalleVia.Services;

internal sealed record PdfNativePageObstacle(
    int SourceObjectIndex,
    int ObjectType,
    PdfRectangle Bounds);
