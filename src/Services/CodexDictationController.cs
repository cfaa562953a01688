using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using UniversalVoiceCommand.Models;

namespace UniversalVoiceCommand.Services;

public interface ICodexDictationController
{
    Task<ActionExecutionResult> StartAsync(CancellationToken cancellationToken);

    Task<ActionExecutionResult> StopAsync(IntPtr window, IReadOnlyList<string> trailingPhrasesToRemove, CancellationToken cancellationToken);
}

/// <summary>
/// Presses the dictation buttons of the ChatGPT or Codex desktop app. Start finds the app's main
/// window itself, since MIC ON may be heard while another window is in front.
/// </summary>
public sealed class CodexDictationController : ICodexDictationController
{
    private static readonly string[] ProcessNames = ["ChatGPT", "Codex"];
    private readonly IUiAutomationInvoker _uiAutomationInvoker;

    public CodexDictationController()
        : this(new UiAutomationInvoker())
    {
    }

    public CodexDictationController(IUiAutomationInvoker uiAutomationInvoker)
    {
        _uiAutomationInvoker = uiAutomationInvoker;
    }

    public async Task<ActionExecutionResult> StartAsync(CancellationToken cancellationToken)
    {
        var window = FindAppWindow();
        if (window == IntPtr.Zero)
        {
            return new ActionExecutionResult(false, "codex_dictate_start", "Neither ChatGPT nor Codex is running.");
        }

        var result = await _uiAutomationInvoker.TryInvokeAsync(window, ["Dictate"], cancellationToken).ConfigureAwait(false);
        return new ActionExecutionResult(result.Success, "codex_dictate_start", result.Message, result.MatchedControl);
    }

    public async Task<ActionExecutionResult> StopAsync(IntPtr window, IReadOnlyList<string> trailingPhrasesToRemove, CancellationToken cancellationToken)
    {
        var result = await _uiAutomationInvoker.TryInvokeAsync(window, ["Stop dictation"], cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            return new ActionExecutionResult(false, "codex_dictate_stop", result.Message, result.MatchedControl);
        }

        var removed = await RemoveTrailingPhraseFromFocusedFieldAsync(trailingPhrasesToRemove, cancellationToken).ConfigureAwait(false);
        var message = removed ? "Dictation stopped; the trailing phrase was removed." : "Dictation stopped; no trailing phrase was found.";
        return new ActionExecutionResult(true, "codex_dictate_stop", message, result.MatchedControl);
    }

    /// <summary>
    /// Removes the first of the phrases found at the end of the text, ignoring case and the punctuation
    /// and spaces around it: "Fix the bug. Mic off." becomes "Fix the bug.".
    /// </summary>
    public static string RemoveTrailingPhrase(string text, IReadOnlyList<string> phrases)
    {
        foreach (var phrase in phrases)
        {
            var words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape);
            var pattern = @"\s*\b" + string.Join(@"[\s\p{P}]+", words) + @"[\s\p{P}]*$";
            var trimmed = Regex.Replace(text, pattern, string.Empty, RegexOptions.IgnoreCase);
            if (trimmed.Length != text.Length)
            {
                return trimmed;
            }
        }

        return text;
    }

    private static IntPtr FindAppWindow()
    {
        foreach (var process in ProcessNames.SelectMany(Process.GetProcessesByName))
        {
            using (process)
            {
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    return process.MainWindowHandle;
                }
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// The transcription lands in the focused field a moment after dictation stops, so the field is
    /// polled for a few seconds until it ends with one of the phrases.
    /// </summary>
    private static async Task<bool> RemoveTrailingPhraseFromFocusedFieldAsync(IReadOnlyList<string> phrases, CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            if (AutomationElement.FocusedElement is not { } field || !field.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            {
                continue;
            }

            var value = (ValuePattern)pattern;
            var text = value.Current.Value;
            var trimmed = RemoveTrailingPhrase(text, phrases);
            if (trimmed != text)
            {
                value.SetValue(trimmed);
                return true;
            }
        }

        return false;
    }
}
