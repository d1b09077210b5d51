/*
 * Translated text, trimmed of surrounding whitespace by the provider.
 */
namespace Qingyi.Core;

public sealed record TranslationResult(string Text);
