/*
 * Lets markup give a text that, when the markup is evaluated, is replaced by its translation for
 * the current culture, or kept as is when no translation exists.
 */
using Avalonia.Markup.Xaml;
using Scribe.Avalonia.Desktop.Services;
using System;

namespace Scribe.Avalonia.Desktop.MarkupExtensions;

public class TranslatorExtension(string text) : MarkupExtension
{
    public string Text { get; } = text;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return TranslationService.Instance.GetTranslatedValue(Text);
    }
}
