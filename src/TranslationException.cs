/*
 * Carries a user-facing Chinese message for a translation failure, optionally wrapping its cause.
 */
namespace Qingyi.Core;

public sealed class TranslationException : Exception
{
    public TranslationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
