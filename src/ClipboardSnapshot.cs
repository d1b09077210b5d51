/*
 * Clipboard data keyed by format name, saved before a copy and restored after it.
 */
namespace Qingyi.Core;

public sealed record ClipboardSnapshot(IReadOnlyDictionary<string, object> Formats);
