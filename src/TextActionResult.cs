/*
 * Outcome of a text grab; on failure Text is empty and Message explains why.
 */
namespace Qingyi.Core;

public sealed record TextActionResult(bool Success, string Text, string Message);
