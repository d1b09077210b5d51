/*
 * Declares an asynchronous, cancellable fetch of an UpdateManifest.
 */
namespace Qingyi.Core;

public interface IUpdateManifestClient
{
    Task<UpdateManifest> GetAsync(CancellationToken cancellationToken);
}
