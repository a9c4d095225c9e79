/*
 * Runs one batch of text requests through a translation module and returns its outcome, after
 * null-checking both arguments.
 */
using System;
using System.Threading.Tasks;

namespace TransLens.Modules.Main;

internal static class OnlineTranslationInvoker
{
    public static async ValueTask<OnlineTranslationBatchOutcome> TranslateAsync(
        ITranslateModule translator,
        TextInfo[] requests)
    {
        ArgumentNullException.ThrowIfNull(translator);
        ArgumentNullException.ThrowIfNull(requests);

        // Modules that report a terminal result build the outcome themselves; any other module's
        // result is wrapped with a null terminal result.
        if (translator is IOnlineTranslationOutcomeSource outcomeSource)
        {
            return await outcomeSource.TranslateWithOutcomeAsync(requests).ConfigureAwait(false);
        }

        var result = await translator.TranslateAsync(requests).ConfigureAwait(false);
        return new OnlineTranslationBatchOutcome(result, TerminalResult: null);
    }
}
