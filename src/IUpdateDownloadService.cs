/*
 * Declares a cancellable download driven by an UpdateManifest to a target path, reporting progress
 * and returning a string.
 */
namespace Qingyi.Core;

public interface IUpdateDownloadService
{
    Task<string> DownloadAsync(
        UpdateManifest manifest,
        string targetPath,
        IProgress<UpdateDownloadProgress> progress,
        CancellationToken cancellationToken);
}
