/*
 * Describes one selectable backend: its name and URLs, plus an optional login delegate for
 * environments that use a password. LoginCommand runs that delegate with this instance. The
 * delegate can then read LoginEmail and LoginPassword and report back through LoginStatus, and all
 * three raise change notifications for binding. ToSingleTenantUrls turns the endpoint into the
 * app's URL model, and ToString returns the name so default text rendering shows it.
 */
using System;
using System.Reactive;
using Avalonia.Controls;
using ReactiveUI;
using Scribe.Common.Models.WebAPI;

namespace Scribe.Avalonia.Desktop.DevTools.Configurations
{
    /// <summary>
    /// A backend endpoint selectable from Dev Tools.
    /// </summary>
    public class BackendEnvironment : ReactiveObject
    {
        private string loginEmail = "admin@backend.example";
        private string loginPassword = "<password>";
        private string loginStatus;

        /// <param name="login"> Present for the environments that authenticate with a password, otherwise null. </param>
        public BackendEnvironment(string name,
            string backendUrl = null,
            string frontendUrl = null,
            string authUrl = null,
            Func<BackendEnvironment, System.Threading.Tasks.Task> login = null)
        {
            Name = name;
            AuthUrl = authUrl;
            BackendUrl = backendUrl;
            FrontendUrl = frontendUrl;
            Login = login;
            // With no login delegate the command completes at once instead of awaiting a null
            // task, so it can be bound for every environment.
            LoginCommand = ReactiveCommand.CreateFromTask(() => Login?.Invoke(this) ?? System.Threading.Tasks.Task.CompletedTask);
        }

        public string AuthUrl { get; }

        public string BackendUrl { get; }

        public string FrontendUrl { get; }

        public ReactiveCommand<Unit, Unit> LoginCommand { get; }

        public string LoginEmail
        {
            get => loginEmail;
            set => this.RaiseAndSetIfChanged(ref loginEmail, value);
        }

        public string LoginPassword
        {
            get => loginPassword;
            set => this.RaiseAndSetIfChanged(ref loginPassword, value);
        }

        public string LoginStatus
        {
            get => loginStatus;
            set => this.RaiseAndSetIfChanged(ref loginStatus, value);
        }

        public string Name { get; }

        /// <summary>
        /// Derived only from whether a login delegate was passed to the constructor.
        /// </summary>
        public bool SupportsPasswordLogin => Login != null;

        private Func<BackendEnvironment, System.Threading.Tasks.Task> Login { get; }

        /// <summary>
        /// Null when the environment has no backend URL.
        /// </summary>
        public SingleTenantUrls ToSingleTenantUrls()
        {
            if (BackendUrl == null)
                return null;

            // AuthUrl is set after construction. FrontendUrl and AuthUrl pass through as given and
            // may be null.
            return new SingleTenantUrls(BackendUrl, FrontendUrl, Name) { AuthUrl = AuthUrl };
        }

        public override string ToString() => Name;
    }
}
