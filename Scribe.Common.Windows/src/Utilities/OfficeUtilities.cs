/*
 * Maps Office process names to asset types, document window classes and title suffixes, and parses
 * document names out of Office window titles. Process names are upper-cased before comparison, so
 * "excel" and "EXCEL" match. GetDocumentName and IsDocumentInTitle both strip the application
 * suffix first. They then deal with whatever follows the document name in the title: a spaced
 * separator with more text, a bracketed detail, or a colon with a window number.
 */
using System;
using System.IO;
using System.Linq;

namespace Scribe.Common.Windows.Utilities;

internal static class OfficeUtilities
{
    internal const string Excel = "EXCEL";
    internal const string PowerPoint = "POWERPNT";
    internal const string Word = "WINWORD";

    internal static string? GetAssetType(string? processName) => Normalize(processName) switch
    {
        Excel => "Microsoft/Excel",
        PowerPoint => "Microsoft/PowerPoint",
        Word => "Microsoft/Word",
        _ => null,
    };

    /// <summary>
    /// Returns the input unchanged only when it is a rooted path or an absolute URI. A bare name
    /// such as "Book1" yields null.
    /// </summary>
    internal static string? GetDocumentID(string? fullName) =>
        string.IsNullOrEmpty(fullName) ||
        (!Path.IsPathRooted(fullName) && !Uri.TryCreate(fullName, UriKind.Absolute, out _))
            ? null
            : fullName;

    internal static string? GetDocumentName(string? windowTitle, string? processName)
    {
        string? title = GetTitleWithoutSuffix(windowTitle, processName);
        if (title is null)
        {
            return null;
        }

        // Keep only the part of the title before the separator.
        int separatorIndex = title.IndexOf(TitleSeparator, StringComparison.Ordinal);
        // Requiring more than zero means a title that begins with the separator keeps its full
        // text.
        if (separatorIndex > 0)
        {
            title = title[..separatorIndex];
        }

        title = title.Trim();

        // Remove bracketed details and window numbers. Numbers merely
        // appearing in the name, for example "2024 Report.docx", are kept.
        while (true)
        {
            if (title.EndsWith(']'))
            {
                // Only " [" at an index above zero counts, so a title made entirely of a bracketed
                // part is left as it is.
                int index = title.LastIndexOf(DoubledNumberStart, StringComparison.Ordinal);
                if (index > 0)
                {
                    title = title[..index].TrimEnd();
                    continue;
                }
            }

            int numberStart = GetWindowNumberStart(title);
            // A result of zero also stops the loop, so a title such as ":2" is not reduced to an
            // empty string.
            if (numberStart <= 0)
            {
                break;
            }

            title = title[..numberStart];
        }

        return title.Length > 0 ? title : null;
    }

    internal static string? GetDocumentWindowClass(string? processName) => Normalize(processName) switch
    {
        Excel => "EXCEL7",
        PowerPoint => "mdiClass",
        Word => "_WwG",
        _ => null,
    };

    internal static bool IsDocumentInTitle(string? documentName, string? windowTitle, string? processName)
    {
        string? title = GetTitleWithoutSuffix(windowTitle, processName);

        // The document name may match with or without its extension, so "Book1.xlsx" matches the
        // title "Book1 - Excel".
        return !string.IsNullOrEmpty(documentName) &&
            title is not null &&
            (IsTitleOf(title, documentName) ||
             IsTitleOf(title, Path.GetFileNameWithoutExtension(documentName)));
    }

    internal static string? Normalize(string? processName) =>
        processName?.ToUpperInvariant();

    private static string? GetTitleSuffix(string? processName) => Normalize(processName) switch
    {
        Excel => " - Excel",
        PowerPoint => " - PowerPoint",
        Word => " - Word",
        _ => null,
    };

    private static string? GetTitleWithoutSuffix(string? windowTitle, string? processName)
    {
        if (string.IsNullOrWhiteSpace(windowTitle))
        {
            return null;
        }

        string title = windowTitle.TrimEnd();
        string? suffix = GetTitleSuffix(processName);

        // The title is trimmed at the end first, so trailing spaces don't block the suffix match.
        // The comparison ignores case.
        return suffix is not null && title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? title[..^suffix.Length]
            : title;
    }

    private static int GetWindowNumberStart(string name)
    {
        int index = name.LastIndexOf(WindowNumberSeparator);

        // The colon must be followed by at least one character, and all of them must be digits.
        // "Doc:12" gives 3, while "Doc:" and "Doc:a" give -1.
        return index >= 0 &&
            index < name.Length - 1 &&
            name[(index + 1)..].All(char.IsDigit)
                ? index
                : -1;
    }

    private static bool IsTitleOf(string title, string name)
    {
        if (string.IsNullOrEmpty(name) || !title.StartsWith(name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string rest = title[name.Length..];

        // The name has to end at a boundary: the end of the title, the separator, " [", or a colon
        // followed by a digit. This stops "Book1" from matching the title "Book12".
        return rest.Length == 0 ||
            rest.StartsWith(TitleSeparator, StringComparison.Ordinal) ||
            rest.StartsWith(DoubledNumberStart, StringComparison.Ordinal) ||
            (rest.Length > 1 && rest[0] == WindowNumberSeparator && char.IsDigit(rest[1]));
    }

    private const string TitleSeparator = "  -  ";
    private const string DoubledNumberStart = " [";
    private const char WindowNumberSeparator = ':';
}
