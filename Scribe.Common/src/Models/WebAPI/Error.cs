/*
 * Turns failures from exceptions, plain strings or HTTP responses into one error record whose
 * fields are set only by its factory methods. Only the HTTP factory sets a status code, and for
 * 429 responses a retry deadline read from the Retry-After header. IsRetryable then decides from
 * that status.
 */
namespace Scribe.Common.Models.WebAPI;

using System.Net;
using System.Net.Http.Headers;

public class Error
{
    public string Details { get; private set; } = string.Empty;

    public DateTimeOffset? RetryAfterDeadline { get; private set; }

    public HttpStatusCode? StatusCode { get; private set; }

    /// <summary>
    /// Errors built from exceptions or strings have no status and so count as retryable; a 503
    /// response is retryable, a 404 is not.
    /// </summary>
    public bool IsRetryable =>
        !this.StatusCode.HasValue ||
        this.StatusCode is
        HttpStatusCode.RequestTimeout or
        HttpStatusCode.TooManyRequests or
        HttpStatusCode.InternalServerError or
        HttpStatusCode.BadGateway or
        HttpStatusCode.ServiceUnavailable or
        HttpStatusCode.GatewayTimeout;

    private Error() { }

    public static Error FromException(Exception ex) =>
        new()
        {
            Details = ex.Message,
        };

    public static Error FromHttpResponseMessage(HttpResponseMessage message, DateTimeOffset? receivedAt = null) =>
        new()
        {
            Details = message.ToString(),
            RetryAfterDeadline = GetRetryAfterDeadline(message, receivedAt ?? DateTimeOffset.UtcNow),
            StatusCode = message.StatusCode,
        };

    public static Error FromString(string message) =>
        new()
        {
            Details = message,
        };

    private static DateTimeOffset? GetRetryAfterDeadline(HttpResponseMessage message, DateTimeOffset receivedAt)
    {
        if (message.StatusCode != HttpStatusCode.TooManyRequests)
        {
            return null;
        }

        RetryConditionHeaderValue? header = message.Headers.RetryAfter;

        // An absolute Retry-After date wins over a delta; a delta of 30 seconds gives receivedAt
        // plus 30 seconds.
        if (header?.Date is not null and DateTimeOffset date)
        {
            return date;
        }

        if (header?.Delta is not null and TimeSpan delta)
        {
            return receivedAt.Add(delta);
        }

        return null;
    }
}
