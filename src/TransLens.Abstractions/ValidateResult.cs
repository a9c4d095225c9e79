/*
 * Pass/fail result with a title and message; Valid is one shared instance with empty text.
 */
namespace TransLens;
public record ValidateResult(bool IsValid, string Title, string Message)
{
    public static ValidateResult Valid { get; } = new ValidateResult(true, string.Empty, string.Empty);
    public static ValidateResult Invalid(string title, string message) => new(false, title, message);
}
