/*
 * Holds one format's flags for viewing, editing, source mode, split mode and auto-save.
 */
namespace CalleVia.Models;

public sealed record DocumentFormatCapabilities(
    bool SupportsViewing,
    bool SupportsEditing,
    bool SupportsSourceMode,
    bool SupportsSplitMode,
    bool SupportsAutoSave);
