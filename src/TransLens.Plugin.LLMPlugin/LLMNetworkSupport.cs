/*
 * Small parts of the network governance: the real clock's delay, and the mark that tells a
 * translation rejected by the validator from a reply that broke the JSON contract.
 */
namespace TransLens.Plugin.LLMPlugin;

internal sealed class SystemLLMNetworkDelay : ILLMNetworkDelay
{
    /// <inheritdoc />
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}

internal static class LLMTranslationSemanticRejectionMetadata
{
    private static readonly object MarkKey = new();

    /// <summary>An InvalidDataException marked as a semantic (quality) rejection.</summary>
    public static InvalidDataException Create(string message)
    {
        var error = new InvalidDataException(message);
        error.Data[MarkKey] = true;
        return error;
    }

    /// <summary>Whether the error was made by <see cref="Create"/>.</summary>
    public static bool IsMarked(Exception error) => error.Data[MarkKey] is true;
}
