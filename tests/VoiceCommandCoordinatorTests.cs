/*
 * Drives the coordinator end to end through Harness with different foreground processes, titles,
 * timings and configs. The tests then check what reached the fake Windows side and which log
 * events were written. Together they cover recognition, confidence, debounce, cooldown, safety
 * refusals, focus changes, the button-then-Enter fallback and dictation limits.
 */
using UniversalVoiceCommand.Models;

namespace UniversalVoiceCommand.Tests;

public sealed class VoiceCommandCoordinatorTests
{
    [Fact]
    public async Task Send_InAppWhoseRuleSaysEnter_SendsEnterAndLogsSuccess()
    {
        // Slack is expected to match a default rule whose action is Enter, so exactly one log
        // entry, action_succeeded, is written.
        using var harness = new Harness("slack");

        var outcome = await harness.Say("send");

        Assert.True(outcome.WasExecuted);
        Assert.Equal(["ENTER"], harness.Windows.Keys);
        var line = Assert.Single(harness.LogLines());
        Assert.Equal("action_succeeded", line.GetProperty("event").GetString());
        Assert.Equal("slack", line.GetProperty("data").GetProperty("processName").GetString());
    }

    [Theory]
    [InlineData(" new   line ", "SHIFT+ENTER")]
    [InlineData("Cancel", "ESC")]
    [InlineData("undo", "CTRL+Z")]
    [InlineData("copy", "CTRL+C")]
    [InlineData("paste", "CTRL+V")]
    public async Task EditingCommands_SendTheirKeys_WithoutSendsSafetyOrRules(string phrase, string keys)
    {
        using var harness = new Harness("notepad", "Change password");

        var outcome = await harness.Say(phrase);

        Assert.True(outcome.WasExecuted);
        Assert.Equal([keys], harness.Windows.Keys);
    }

    [Fact]
    public async Task Refusals_AreLoggedAndExecuteNothing_WhileDryRunStartsTheCooldown()
    {
        using var harness = new Harness("slack");
        harness.Config.DryRun = true;

        // "send it" is expected to be unrecognised, not treated as SEND. The confidence threshold
        // lies between 0.84 and 0.85, and 0.85 passes.
        Assert.False((await harness.Say("send it")).WasRecognized);
        Assert.False((await harness.Say("send", confidence: 0.84)).WasExecuted);
        Assert.True((await harness.Say("send", atMs: 0, confidence: 0.85)).WasExecuted);
        // SEND repeated 399 ms after the accepted SEND is debounced. UNDO at 1999 ms is refused by
        // the cooldown the dry-run SEND started at 0.
        Assert.False((await harness.Say("send", atMs: 399)).WasExecuted);
        Assert.False((await harness.Say("undo", atMs: 1999)).WasExecuted);
        // The refused UNDO recorded nothing, so it is not debounced, and an elapsed time equal to
        // the cooldown passes.
        Assert.True((await harness.Say("undo", atMs: 2000)).WasExecuted);

        // Both accepted commands were dry runs, so no keys reach the fake even though they log
        // action_succeeded.
        Assert.Empty(harness.Windows.Keys);
        Assert.Equal(
            ["ignored_unrecognized", "ignored_low_confidence", "action_succeeded", "ignored_debounce", "ignored_cooldown", "action_succeeded"],
            harness.Events());
    }

    [Fact]
    public async Task Send_IsRefusedByTheSafetyPolicy()
    {
        // Process "Slack" and title "Reset Password" test case-insensitive matching. The sends are
        // 500 ms apart, beyond the 399 ms shown to be debounced above.
        using var harness = new Harness("Slack", "Reset Password");
        var safety = harness.Config.Safety;

        Assert.Contains("password", (await harness.Say("send")).Summary);
        safety.HighRiskTitleKeywords.Clear();
        safety.WhitelistProcesses.Add("discord");
        Assert.Contains("not whitelisted", (await harness.Say("send", atMs: 500)).Summary);
        safety.WhitelistProcesses.Add("slack");
        // The blacklist entry "slack.exe" is expected to block process "Slack" even though Slack
        // is also whitelisted.
        safety.BlacklistProcesses.Add("slack.exe");
        Assert.Contains("blacklisted", (await harness.Say("send", atMs: 1000)).Summary);

        Assert.Empty(harness.Windows.Keys);
        Assert.Equal(["blocked_safety", "blocked_safety", "blocked_safety"], harness.Events());
    }

    [Fact]
    public async Task Action_IsCancelledWhenFocusChangedAfterRecognition_AndStartsNoCooldown()
    {
        using var harness = new Harness("slack");
        harness.Windows.ForegroundHandle = 2;

        var outcome = await harness.Say("send");
        harness.Windows.ForegroundHandle = 1;

        Assert.Contains("Focus changed", outcome.Summary);
        Assert.Empty(harness.Windows.Keys);
        // An UNDO 1 ms later runs, showing that the cancelled SEND started neither debounce nor
        // cooldown.
        Assert.True((await harness.Say("undo", atMs: 1)).WasExecuted);
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public async Task ButtonThenEnter_FallsBackToEnterOnlyWhenRuleAndSafetyAllow(bool ruleAllows, bool safetyAllows, bool sendsEnter)
    {
        // Applications[0] is the default rule this test relies on for a ChatGPT process. With
        // ButtonFound false, the button is tried once with the config labels. Enter follows only
        // if both the rule flag and the safety flag allow it.
        using var harness = new Harness("ChatGPT");
        harness.Config.Applications[0].AllowFallbackEnter = ruleAllows;
        harness.Config.Safety.AllowFallbackEnter = safetyAllows;
        harness.Windows.ButtonFound = false;

        var outcome = await harness.Say("send");

        Assert.Equal(harness.Config.CandidateButtonLabels, Assert.Single(harness.Windows.ButtonPresses));
        Assert.Equal(sendsEnter, outcome.WasExecuted);
        Assert.Equal(sendsEnter ? ["ENTER"] : [], harness.Windows.Keys);
    }

    [Fact]
    public async Task Dictation_StartsInAnyWindow_AndStopsOnlyInChatGptOrCodex()
    {
        using var outside = new Harness("slack");
        Assert.True((await outside.Say("mic on")).WasExecuted);
        Assert.Equal(1, outside.Windows.DictationStarts);
        // MIC OFF at 3000 ms is past the cooldown from MIC ON, so it is refused only because Slack
        // is not ChatGPT or Codex.
        Assert.Contains("restricted", (await outside.Say("mic off", atMs: 3000)).Summary);
        Assert.Empty(outside.Windows.DictationStops);

        using var inside = new Harness("Codex.exe");
        // A custom MicOff list makes "mike off" a stop phrase. The whole list is passed to the
        // stop call as trailing phrases to strip from the dictated text.
        inside.Config.Commands.MicOff = ["MIC OFF", "MIKE OFF"];
        Assert.True((await inside.Say("mike off")).WasExecuted);
        Assert.Equal(["MIC OFF", "MIKE OFF"], Assert.Single(inside.Windows.DictationStops));
    }
}
