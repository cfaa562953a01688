/*
 * These tests check how ApplicationRuleResolver turns a foreground window and an AppConfig into an
 * action. The first test covers which configured rule wins. The theory covers windows that match
 * no rule, where the safety settings and the UnknownAppFallback setting decide the action. Each
 * case builds its own config, so no state is shared between cases.
 */
using UniversalVoiceCommand.Models;
using UniversalVoiceCommand.Services;

namespace UniversalVoiceCommand.Tests;

public sealed class ApplicationRuleResolverTests
{
    [Fact]
    public void Resolve_TakesTheHighestPriorityEnabledRuleThatMatches()
    {
        // The "disabled" rule has the highest priority and matches chrome but is expected to lose.
        // The "no criteria" rule names no process, title or regex, and the test expects it never
        // to be picked.
        var config = new AppConfig
        {
            Applications =
            [
                new() { Name = "disabled", Priority = 9, Enabled = false, ProcessNames = { "chrome" }, Action = ActionType.Enter },
                new() { Name = "no criteria", Priority = 8, Action = ActionType.Enter },
                new() { Name = "low", Priority = 1, ProcessNames = { "chrome" }, Action = ActionType.Enter },
                new() { Name = "browser", Priority = 5, BrowserTitleContains = { "chatgpt" }, Action = ActionType.UiButton },
                new() { Name = "regex", Priority = 5, WindowTitleRegex = "^chat", Action = ActionType.CtrlEnter }
            ]
        };
        var resolver = new ApplicationRuleResolver();

        // For chrome titled "ChatGPT", "browser" and "regex" both match at priority 5, and
        // "browser" is expected. For notepad, only "regex" can match, and "^chat" is expected to
        // match "ChatGPT" despite the case difference.
        var inBrowser = resolver.Resolve(new ForegroundWindowInfo(1, "chrome", null, "ChatGPT"), config);
        var outsideBrowser = resolver.Resolve(new ForegroundWindowInfo(1, "notepad", null, "ChatGPT"), config);

        Assert.Equal(("browser", ActionType.UiButton, true), (inBrowser.RuleName, inBrowser.Action, inBrowser.MatchedRule));
        // A matched rule that lists no labels of its own is expected to carry the config-wide
        // CandidateButtonLabels.
        Assert.Equal(config.CandidateButtonLabels, inBrowser.CandidateButtonLabels);
        Assert.Equal("regex", outsideBrowser.RuleName);
    }

    /// <summary>
    /// Rows read: block unknown apps, fallback, require a recognised send button, expected action,
    /// fallback Enter allowed. BlockUnknownApps overrides every fallback.
    /// RequireRecognisedSendButton turns the Enter fallback into UiButton. Only
    /// UiAutomationThenEnter allows fallback Enter.
    /// </summary>
    [Theory]
    [InlineData(true, UnknownAppFallback.Enter, false, ActionType.Disabled, false)]
    [InlineData(false, UnknownAppFallback.Disabled, false, ActionType.Disabled, false)]
    [InlineData(false, UnknownAppFallback.UiAutomationOnly, false, ActionType.UiButton, false)]
    [InlineData(false, UnknownAppFallback.UiAutomationThenEnter, false, ActionType.UiButtonThenEnter, true)]
    [InlineData(false, UnknownAppFallback.Enter, true, ActionType.UiButton, false)]
    [InlineData(false, UnknownAppFallback.Enter, false, ActionType.Enter, false)]
    public void Resolve_UnknownApp_FollowsSafetyThenFallback(bool blockUnknown, UnknownAppFallback fallback, bool requireButton, ActionType expected, bool allowsEnter)
    {
        var config = new AppConfig { UnknownAppFallback = fallback };
        config.Safety.BlockUnknownApps = blockUnknown;
        config.Safety.RequireRecognisedSendButton = requireButton;

        var action = new ApplicationRuleResolver().Resolve(new ForegroundWindowInfo(1, "notepad", null, "Notes"), config);

        Assert.Equal((expected, allowsEnter, false), (action.Action, action.AllowFallbackEnter, action.MatchedRule));
    }
}
