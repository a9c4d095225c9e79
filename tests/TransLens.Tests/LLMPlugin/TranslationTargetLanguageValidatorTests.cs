/*
 * The per-item check of a translation: an echo of ordinary source text and a reply in another
 * language than the target are rejected, a real translation passes.
 */
using TransLens.Plugin.LLMPlugin;

namespace TransLens.Tests.LLMPlugin;

public sealed class TranslationTargetLanguageValidatorTests
{
    [Fact]
    public void An_echo_and_a_wrong_language_reply_are_rejected()
    {
        const string source = "The cat sleeps quietly on the sofa while the rain keeps falling outside the window.";

        Assert.True(TranslationTargetLanguageValidator.TryValidateGenericItem("zh-Hans", source, "猫在沙发上安静地睡着，窗外的雨一直在下。", out _));
        Assert.False(TranslationTargetLanguageValidator.TryValidateGenericItem("zh-Hans", source, source, out var echo));
        Assert.StartsWith("Translation provider echoed", echo);
        Assert.False(TranslationTargetLanguageValidator.TryValidateGenericItem(
            "zh-Hans", source, "Le chat dort tranquillement sur le canapé pendant que la pluie continue de tomber dehors.", out var wrong));
        Assert.StartsWith("Translation result language mismatch", wrong);
    }
}
