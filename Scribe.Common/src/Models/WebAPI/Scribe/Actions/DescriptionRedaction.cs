/*
 * Pairs a fixed original description with an editable redacted version, whose setter goes through
 * RaiseAndSetIfChanged from the observable base.
 */
namespace Scribe.Common.Models.WebAPI.Scribe.Actions;

public class DescriptionRedaction : ObservableObject
{
    private string redactedDescription;

    public string Description { get; }

    public string RedactedDescription
    {
        get => redactedDescription;
        set => RaiseAndSetIfChanged(ref redactedDescription, value);
    }

    public DescriptionRedaction(string description)
    {
        Description = description;
    }
}
