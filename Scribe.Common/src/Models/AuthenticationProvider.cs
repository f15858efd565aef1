using System.ComponentModel;
using Scribe.Common.Models.WebAPI;

namespace Scribe.Common.Models;

/// <summary>
/// A single sign-on provider for silent sign-in. Subclasses need a public parameterless
/// constructor: they are found by reflection over the loaded assemblies and chosen by Name
/// through the enterprise setting AuthenticationProvider.
/// </summary>
public abstract class AuthenticationProvider
{
    public abstract string Name { get; }

    /// <summary>
    /// Gets a token from the identity provider, which the back end exchanges for its own tokens.
    /// </summary>
    public abstract Task<Result<AuthenticationProviderResult>> Authenticate(IReadOnlyDictionary<string, string> parameters, bool isAccountSelectionRequested = false, CancellationToken cancellationToken = default);

    public virtual bool IsSignOutSupported(IReadOnlyDictionary<string, string> parameters) => false;

    public virtual Task SignOut(IReadOnlyDictionary<string, string> parameters) => Task.CompletedTask;

    /// <summary>
    /// Reads an enterprise parameter converted to T, or the default when it is missing or does
    /// not convert; "true" and "false" become bool.
    /// </summary>
    protected static T GetParameter<T>(IReadOnlyDictionary<string, string> parameters, string name, T defaultValue = default)
    {
        if (parameters == null || !parameters.TryGetValue(name, out var text) || text == null)
        {
            return defaultValue;
        }

        try
        {
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)!;
        }
        catch (Exception)
        {
            return defaultValue;
        }
    }
}

public class AuthenticationProviderResult
{
    public string Token { get; init; }
}
