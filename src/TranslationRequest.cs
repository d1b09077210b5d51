/*
 * Text plus target language name; with 自动 the prompt picks Chinese or English.
 */
namespace Qingyi.Core;

public sealed record TranslationRequest(string Text, string TargetLanguage);
