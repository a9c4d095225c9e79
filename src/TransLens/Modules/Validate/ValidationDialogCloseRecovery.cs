/*
 * Closes the validation dialog through the modal delegate. If that throws
 * InvalidOperationException, the exception is reported and the fallback delegate is tried. Other
 * exceptions from the modal close reach the caller. Any fallback exception is reported and
 * returned as Failed, not thrown.
 */
namespace TransLens.Modules.Validate;

internal static class ValidationDialogCloseRecovery
{
    public static async Task<ValidationDialogCloseOutcome> CloseAsync(
        Func<Task> closeModalAsync,
        Func<Task> closeFallbackAsync,
        Action<Exception>? reportFailure = null)
    {
        ArgumentNullException.ThrowIfNull(closeModalAsync);
        ArgumentNullException.ThrowIfNull(closeFallbackAsync);

        try
        {
            // ConfigureAwait(true) resumes on the captured context before the outcome is returned.
            await closeModalAsync().ConfigureAwait(true);
            return ValidationDialogCloseOutcome.ModalClosed;
        }
        catch (InvalidOperationException exception)
        {
            reportFailure?.Invoke(exception);
        }

        try
        {
            await closeFallbackAsync().ConfigureAwait(true);
            return ValidationDialogCloseOutcome.FallbackClosed;
        }
        catch (Exception exception)
        {
            reportFailure?.Invoke(exception);
            return ValidationDialogCloseOutcome.Failed;
        }
    }
}

/// <summary>How <see cref="ValidationDialogCloseRecovery.CloseAsync"/> closed the dialog.</summary>
internal enum ValidationDialogCloseOutcome
{
    ModalClosed,
    FallbackClosed,
    Failed,
}
