/*
 * Holds translations loaded from an embedded JSON resource and serves them through one shared
 * instance. The table is keyed first by culture name and then by source text. Creating Instance
 * runs the private constructor, which loads the table. A lookup for the current culture returns
 * the translation, or the original text when the culture or text is absent or any error occurs.
 */
using Scribe.Common.Extensions;
using Scribe.Common.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Scribe.Avalonia.Desktop.Services;

public class TranslationService
{
    private TranslationService()
    {
        Load();
    }

    public string GetTranslatedValue(string text)
    {
        try
        {
            // The key is the full culture name, such as "fr-FR", so a table keyed only "fr" does
            // not match it.
            if (Translations.TryGetValue(CultureInfo.CurrentCulture.Name, out var translations) && translations.TryGetValue(text, out var translated))
            {
                return translated;
            }
        }
        catch (Exception exception)
        {
            // If loading failed, Translations is null, and the lookup's exception lands here; it
            // is logged, and the text is returned unchanged.
            LoggingService.Instance.Warning($"An unknown error occurred getting a translation for: '{text}'", nameof(TranslationService), nameof(GetTranslatedValue), exception);
        }
        return text;
    }

    public static TranslationService Instance { get; } = new();
    private const string TranslationsFilename = "Translations.json";
    internal Dictionary<string, Dictionary<string, string>> Translations { get; private set; }

    private void Load()
    {
        try
        {
            // There is no dot before the filename here, so any resource name ending in
            // "Translations.json" qualifies, and the first one in manifest order is used.
            var name = Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault(i => i.EndsWith(TranslationsFilename));
            if (name == null)
            {
                return;
            }
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            // The outer keys are culture names, and each inner dictionary maps a source text to
            // its translation.
            Translations = reader.ReadToEnd().Deserialize<Dictionary<string, Dictionary<string, string>>>(false);
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("An unknown error occurred loading translations.", nameof(TranslationService), nameof(Load), exception);
        }
    }
}
