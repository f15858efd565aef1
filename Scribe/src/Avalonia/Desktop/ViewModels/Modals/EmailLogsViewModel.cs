/*
 * Collects a problem description and, when required, an email address before logs are sent.
 * Validation uses the base's error tracking (AddError, RemoveError, HasErrors and the
 * ErrorsChanged event with DataErrorsChangedEventArgs). Each setter revalidates its own field, and
 * every change in errors raises a notification for CanSend, which enables or disables SendCommand
 * through WhenAnyValue. Send closes with true and Escape cancels with false.
 */
#region

using ReactiveUI;
using Scribe.Avalonia.Desktop.Views.Modals;
using Scribe.Common.Models;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Input;

#endregion

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class EmailLogsViewModel : ModalViewModel<EmailLogsView>
{
    #region Bindings

    /// <summary>
    /// Replaces the base default of 324 by 528 with a fixed 350 by 352.
    /// </summary>
    public override Rectangle DesiredSize
    {
        get
        {
            return new Rectangle(0, 0, 350, 352);
        }
    }

    public string Email
    {
        get
        {
            return email;
        }
        set
        {
            // An unchanged value returns early, so validation only runs when the text actually
            // changes.
            if (email == value)
            {
                return;
            }

            _ = this.RaiseAndSetIfChanged(ref email, value);
            ValidateEmail();
        }
    }

    /// <summary>
    /// Set once in the constructor and read by ValidateEmail to decide whether Email is checked at
    /// all.
    /// </summary>
    public bool IsEmailRequired { get; }

    public string ProblemDescription
    {
        get
        {
            return problemDescription;
        }
        set
        {
            if (problemDescription == value)
            {
                return;
            }

            _ = this.RaiseAndSetIfChanged(ref problemDescription, value);
            ValidateProblemDescription();
        }
    }

    public ICommand SendCommand { get; }

    public ICommand EscapeCommand { get; }

    /// <summary>
    /// Computed from HasErrors on every read and has no backing field, so OnErrorsChanged must
    /// raise its change notification for bindings and WhenAnyValue to see updates.
    /// </summary>
    public bool CanSend
    {
        get
        {
            return !HasErrors;
        }
    }

    #endregion

    private string email = string.Empty;

    private static Regex EmailRegEx =
        new(@"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$", RegexOptions.Compiled);

    private string problemDescription = string.Empty;

    public EmailLogsViewModel(ShellViewModel parent, bool isEmailRequired) : base(parent)
    {
        IsEmailRequired = isEmailRequired;

        // WhenAnyValue on CanSend disables the command whenever any validation error exists, and
        // base.Close(true) records success.
        SendCommand = ReactiveCommand.Create(() => base.Close(true), this.WhenAnyValue(i => i.CanSend));
        EscapeCommand = ReactiveCommand.Create(Cancel);

        // Subscribes before the first validation, so errors added during construction already
        // refresh CanSend.
        ErrorsChanged += OnErrorsChanged;
        // Both fields start empty, so these calls add the description error, and the email error
        // when it is required. Send therefore starts disabled.
        ValidateEmail();
        ValidateProblemDescription();
    }

    /// <summary>
    /// Unsubscribes the handler and then lets the generic base Dispose close the modal.
    /// </summary>
    public override void Dispose()
    {
        ErrorsChanged -= OnErrorsChanged;
        base.Dispose();
    }

    private void ValidateEmail()
    {
        // When email is not required, no Email error is ever added or removed, so the address
        // never blocks sending.
        if (!IsEmailRequired)
        {
            return;
        }

        const string property = nameof(Email);
        // Whitespace-only input counts as empty. For example, three spaces produce "Email
        // required." and not "Not a valid email."
        if (string.IsNullOrWhiteSpace(email))
        {
            AddError(property, "Email required.");
        }
        else if (!IsValidEmail(Email))
        {
            AddError(property, "Not a valid email.");
        }
        else
        {
            RemoveError(property);
        }
    }

    private void ValidateProblemDescription()
    {
        const string property = nameof(ProblemDescription);
        if (string.IsNullOrWhiteSpace(ProblemDescription))
        {
            AddError(property, "Problem description required.");
        }
        else
        {
            RemoveError(property);
        }
    }

    private static bool IsValidEmail(string email)
    {
        return EmailRegEx.IsMatch(email);
    }

    private void OnErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        this.RaisePropertyChanged(nameof(CanSend));
    }
}
