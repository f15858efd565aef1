using System.Windows.Input;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Common.Models;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// What keeps the signed-in user from recording, shown on the home screen: an account without
/// the right to record, with the organization's administrators to ask.
/// </summary>
public class ErrorsViewModel : ParentViewModel
{
    private IReadOnlyList<string> errors = [];

    public ErrorsViewModel(ShellViewModel parent, WarningsViewModel warnings) : base(parent)
    {
        Warnings = warnings;
        CheckAgainCommand = ReactiveCommand.Create(() => Revalidate(true));
        Revalidate(false);
    }

    public ICommand CheckAgainCommand { get; }

    public IReadOnlyList<string> Errors
    {
        get => errors;
        private set
        {
            this.RaiseAndSetIfChanged(ref errors, value);
            this.RaisePropertyChanged(nameof(IsVisible));
        }
    }

    public bool IsVisible => Errors.Count > 0;

    public WarningsViewModel Warnings { get; }

    /// <summary>
    /// Recomputes the errors from the account data; isFetching first fetches it again from the
    /// server, after which the setting events revalidate.
    /// </summary>
    public void Revalidate(bool isFetching)
    {
        if (isFetching)
        {
            Parent?.ApplicationStateService?.FetchTokenAndBasicData();
        }

        var user = Settings.Instance.User;
        var list = new List<string>();

        if (user is { CanRecord: false })
        {
            var administrators = Settings.Instance.SuperOrganizationAdminInformation?.Administrators.Select(i => i.Email).ToList() ?? [];

            list.Add(TranslationService.Instance.GetTranslatedValue("Your account can't create Scribes yet.") +
                (administrators.Count == 0 ? string.Empty : " " + string.Format(TranslationService.Instance.GetTranslatedValue("Ask an administrator: {0}"), string.Join(", ", administrators))));
        }

        Errors = list;
    }
}
