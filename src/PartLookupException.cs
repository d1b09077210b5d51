/*
 * Carries a user-facing lookup failure message, optionally wrapping the underlying cause.
 */
namespace Qingyi.Core;

public sealed class PartLookupException : Exception
{
    public PartLookupException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
