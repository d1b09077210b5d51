/*
 * Declares an asynchronous, cancellable attempt that yields a TextActionResult.
 */
namespace Qingyi.Core;

public interface TextAction
{
    Task<TextActionResult> TryGetTextAsync(CancellationToken cancellationToken);
}
