/*
 * Base for view models that keep the owning ShellViewModel, which a derived constructor passes in
 * once and which stays readable afterwards.
 */
using ReactiveUI;
using Scribe.Common.Models;
using Scribe.Common.Services;
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Scribe.Avalonia.Desktop.ViewModels
{
    public class ParentViewModel : ViewModelBase
    {
        public ShellViewModel Parent { get; }

        protected ParentViewModel(ShellViewModel parent)
        {
            this.Parent = parent;
        }
    }
}
