/*
 * Declares an asynchronous, cancellable translation call from a request to a result.
 */
namespace Qingyi.Core;

public interface AIProvider
{
    Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken cancellationToken);
}
