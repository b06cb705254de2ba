/*
 * One progress snapshot: current path, fraction 0 to 1, byte counts, bytes per second.
 */
namespace FileBasket.Services;

public sealed record FileOperationProgress(
    string CurrentPath,
    double CurrentProgress,
    long BytesProcessed,
    long TotalBytes,
    double BytesPerSecond);
