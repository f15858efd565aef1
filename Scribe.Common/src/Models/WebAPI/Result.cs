namespace Scribe.Common.Models.WebAPI;

/// <summary>
/// The outcome of a call: a value when it succeeded, an Error when it did not.
/// </summary>
public class Result<T>
{
    public Error? Error { get; }

    public bool IsSuccessful { get; }

    public T Value { get; }

    private Result(bool isSuccessful, T value, Error? error)
    {
        IsSuccessful = isSuccessful;
        Value = value;
        Error = error;
    }

    public static Result<T> Failure(Error error) => new(false, default!, error);

    public static Result<T> Success(T value) => new(true, value, null);
}
