/*
 * Exception types for a request that used up its attempt budget and for a provider's HTTP failure
 * status.
 */
using System.Net;

namespace TransLens.Plugin.LLMPlugin;

internal sealed class LLMAttemptBudgetExhaustedException : Exception
{
    public LLMAttemptBudgetExhaustedException()
        : base("The logical request exhausted its network-attempt budget.") { }
}

internal sealed class LLMProviderException : Exception
{
    /// <summary>
    /// ResponseBody and RetryAfter stay null, and neither constructor passes a message to the base
    /// class.
    /// </summary>
    public LLMProviderException(HttpStatusCode statusCode)
    {
        StatusCode = statusCode;
    }

    public LLMProviderException(
        HttpStatusCode statusCode,
        string? responseBody,
        TimeSpan? retryAfter)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
        RetryAfter = retryAfter;
    }

    public HttpStatusCode StatusCode { get; }
    public string? ResponseBody { get; }
    public TimeSpan? RetryAfter { get; }
}
