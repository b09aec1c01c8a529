/*
 * Groups default limits on package size, entry count, expanded size, XML and binary part sizes,
 * and compression ratio.
 */
namespace CalleVia.Models;

public sealed record WordDocumentLimits(
    long MaxPackageBytes = 100L * 1024 * 1024,
    int MaxEntryCount = 10_000,
    long MaxExpandedBytes = 512L * 1024 * 1024,
    long MaxXmlPartBytes = 16L * 1024 * 1024,
    long MaxBinaryPartBytes = 128L * 1024 * 1024,
    double MaxCompressionRatio = 200d);
