/*
 * Unit tests for two Windows-side helpers: trailing stop-phrase removal from dictated text, and
 * KeyboardSender's refusal of combinations it cannot parse.
 */
using UniversalVoiceCommand.Services;

namespace UniversalVoiceCommand.Tests;

public sealed class WindowsSideTests
{
    [Theory]
    [InlineData("Fix the bug. Mic off.", "Fix the bug.")]
    [InlineData("Turn the mic off now.", "Turn the mic off now.")]
    public void RemoveTrailingPhrase_RemovesOnlyAPhraseAtTheEnd(string text, string expected)
    {
        Assert.Equal(expected, CodexDictationController.RemoveTrailingPhrase(text, ["MIC OFF", "MIKE OFF"]));
    }

    [Theory]
    [InlineData("CTRL+FOO", "FOO")]
    [InlineData(" + ", "No key")]
    public void KeyboardSender_RefusesAnUnknownOrEmptyCombinationBeforeSending(string combination, string reasonPart)
    {
        Assert.False(new KeyboardSender().SendCombination(combination, out var reason));
        Assert.Contains(reasonPart, reason);
    }
}
