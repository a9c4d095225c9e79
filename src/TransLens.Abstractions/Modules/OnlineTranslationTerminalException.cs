/*
 * Carries a structured terminal result with an exception in two ways, either as the dedicated
 * exception type's Result or attached to any exception's Data, and TryGet reads back either form.
 */
namespace TransLens.Modules;

/// <summary>
/// 在线翻译的终态异常。Result 存放结构化终态。
/// </summary>
public sealed class OnlineTranslationTerminalException(
    OnlineTranslationTerminalResult result,
    Exception? innerException = null)
    : Exception(null, innerException)
{
    public OnlineTranslationTerminalResult Result { get; } = result;
}

public static class OnlineTranslationTerminalMetadata
{
    /// <summary>
    /// Because the key is a private object, no other code can address or overwrite this Data entry
    /// by name.
    /// </summary>
    private static readonly object ResultKey = new();

    public static T Attach<T>(T error, OnlineTranslationTerminalResult result)
        where T : Exception
    {
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(result);
        error.Data[ResultKey] = result;
        return error;
    }

    public static bool TryGet(Exception error, out OnlineTranslationTerminalResult? result)
    {
        ArgumentNullException.ThrowIfNull(error);
        // The typed exception's Result takes precedence over any entry attached in Data.
        if (error is OnlineTranslationTerminalException typed)
        {
            result = typed.Result;
            return true;
        }

        if (error.Data[ResultKey] is OnlineTranslationTerminalResult attached)
        {
            result = attached;
            return true;
        }

        result = null;
        return false;
    }
}
