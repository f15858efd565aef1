using Scribe.Common.Models.WebAPI.UserData;
using System.Collections.ObjectModel;
using System.Reactive;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// Team (organization) selector.
/// The <see cref="IsTeamSelectorEnabled"/> flag controls whether switching is allowed.
/// </summary>
public interface ITeamSelectorViewModel
{
	/// <summary>
	/// Whether the user is allowed to switch to a different team.
	/// </summary>
	bool IsTeamSelectorEnabled { get; }

	/// <summary>
	/// Bound list of teams the user can pick from; an ObservableCollection so views update when
	/// teams are added or removed.
	/// </summary>
	ObservableCollection<Organization> Organizations { get; }
	/// <summary>
	/// Settable by the view; switching should only be offered while IsTeamSelectorEnabled is true.
	/// </summary>
	Organization SelectedOrganization { get; set; }
}
