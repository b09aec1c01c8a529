/*
 * Captures a file's length, last UTC write time and SHA-256 digest, and pairs a target format and
 * path with that snapshot, which is left null when no existing file is recorded.
 */
using System.IO;
using System.Security.Cryptography;
using CalleVia.Models;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

internal sealed record MultiFormatExistingFile(
	long Length,
	DateTime LastWriteTimeUtc,
	string Sha256) {
	internal static MultiFormatExistingFile Read(
		string path, CancellationToken cancellationToken = default) {
		// Sequential scanning lets Windows read ahead across large files.
		using var stream = new FileStream(path, FileMode.Open,
			FileAccess.Read, FileShare.Read,
			64 * 1024, FileOptions.SequentialScan);
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		var buffer = new byte[64 * 1024];
		// Reads 64 KiB chunks until Read returns 0, checking for cancellation between chunks.
		for (int read; (read = stream.Read(buffer)) > 0;) {
			cancellationToken.ThrowIfCancellationRequested();
			hash.AppendData(buffer, 0, read);
		}
		// Convert.ToHexString gives 64 uppercase hex characters; the write time is read separately
		// by path, not from the open handle.
		return new MultiFormatExistingFile(stream.Length,
			File.GetLastWriteTimeUtc(path), Convert.ToHexString(
				hash.GetHashAndReset()));
	}
}

internal sealed record MultiFormatSaveFile(
	DocumentFormat Format, string Path,
	MultiFormatExistingFile? Existing);
