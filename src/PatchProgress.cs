/*
 * Progress snapshot: status text, percentages, and file and byte counts.
 */
namespace Launcher;

public record PatchProgress(string Status, int FilePercent, int TotalPercent, int FilesDone, int FilesTotal, long BytesDone = 0, long BytesTotal = 0);
