/*
 * Tests of TranslationOutputGuard: a clean translation passes, each rejection falls back to the
 * source and is not cached, short codes keep their source, and the scene-only checks apply to the
 * fast scenes alone.
 */
using TransLens.Modules.Translate;

namespace TransLens.Tests.Translate;

public class TranslationOutputGuardTests
{
    [Fact]
    public void CleanTranslation_IsKeptAndMayBeCached()
    {
        // The arguments are the source, the candidate translation, the scene, then the source and
        // target languages.
        var result = TranslationOutputGuard.Guard("Open the settings menu", "打开设置菜单", TranslationScenario.NormalPage, "en", "zh-Hans");

        // An accepted translation keeps the candidate, is cacheable, and has an empty reason.
        Assert.Equal(new TranslationGuardResult("打开设置菜单", true, string.Empty), result);
    }

    [Theory]
    [InlineData("Hello there", " ", "empty_translation")]
    [InlineData("Welcome back", "欢迎回来 @someone", "unattributed_identity")]
    [InlineData("Loading", "加载加载加载加载加载加载", "repeated_token_burst")]
    [InlineData("Thanks", "这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。这是一个很长的句子。", "bad_length_ratio")]
    [InlineData("Save your game", "保存锛游戏", "mojibake")]
    [InlineData("Save your progress", "Here is the translation: 保存进度", "model_explanation")]
    [InlineData("The quick brown fox jumps over the lazy dog", "The quick brown fox jumps over the lazy dog", "untranslated_output")]
    [InlineData("This is a completely wrong translation", "Это совершенно неправильный перевод", "wrong_target_script")]
    public void RejectedTranslation_FallsBackToTheSource_AndIsNotCached(string source, string translated, string reason)
    {
        // Each row runs in NormalPage from en to zh-Hans, so the rejections here come from checks
        // that apply outside the fast scenes too.
        var result = TranslationOutputGuard.Guard(source, translated, TranslationScenario.NormalPage, "en", "zh-Hans");

        // A rejection returns the source as the text, sets CanCache to false, and names its
        // reason.
        Assert.Equal(new TranslationGuardResult(source, false, reason), result);
    }

    [Fact]
    public void VersionOrShortCode_KeepsTheSource()
    {
        // A short code keeps the source yet stays cacheable; this two-argument call leaves the
        // scene and languages to their defaults.
        Assert.Equal(new TranslationGuardResult("v2.1.0", true, "protect_short_code"), TranslationOutputGuard.Guard("v2.1.0", "版本"));
    }

    [Fact]
    public void MixedLanguageResidue_IsRejectedOnlyInFastScenes()
    {
        const string source = "We walked the big dog together";
        const string translated = "我们 walked the big dog 一起";

        // In NormalPage the half-English output is accepted and cacheable.
        Assert.True(TranslationOutputGuard.Guard(source, translated, TranslationScenario.NormalPage, "en", "zh-Hans").CanCache);
        // The same output in Video is rejected as mixed-language residue.
        Assert.Equal("mixed_language_garbage", TranslationOutputGuard.Guard(source, translated, TranslationScenario.Video, "en", "zh-Hans").Reason);
    }
}
