/*
 * Immutable snapshot of a download's received bytes, total size and transfer rate.
 */
namespace Qingyi.Core;

public sealed record UpdateDownloadProgress(
    long BytesReceived,
    long TotalBytes,
    double BytesPerSecond);
