/*
 * Chooses how to act on the foreground window: the configured rules first, then the unknown-app
 * policy. Matches tests one rule against the window's process name, executable path and title.
 * Resolve takes the first enabled rule that passes, in priority order. Process names compare
 * through SafetyEvaluator.IsSameProcess, so the extension and letter case do not matter. A matched
 * rule's own button labels replace the global list. Unmatched windows get the global labels and
 * MatchedRule false.
 */
using System.IO;
using System.Text.RegularExpressions;
using UniversalVoiceCommand.Models;

namespace UniversalVoiceCommand.Services;

public sealed class ApplicationRuleResolver
{
    /// <summary>
    /// Process names, without extension, that count as browsers for BrowserTitleContains. They are
    /// compared ignoring case.
    /// </summary>
    private static readonly string[] BrowserProcesses = ["chrome", "msedge", "firefox", "brave", "opera"];

    /// <summary>
    /// Enabled rules are tried highest Priority first, list order among equals. Without a match
    /// the safety policy and UnknownAppFallback decide, with MatchedRule false.
    /// </summary>
    public ResolvedAction Resolve(ForegroundWindowInfo window, AppConfig config)
    {
        var rule = config.Applications
            .Where(candidate => candidate.Enabled)
            .OrderByDescending(candidate => candidate.Priority)
            .FirstOrDefault(candidate => Matches(candidate, window));
        if (rule is not null)
        {
            // A rule with its own labels replaces the global list entirely rather than adding to
            // it. A rule with an empty list inherits the global labels.
            var labels = rule.CandidateButtonLabels.Count > 0 ? rule.CandidateButtonLabels : config.CandidateButtonLabels;
            return new ResolvedAction(rule.Name, rule.Action, rule.KeyCombination, labels, rule.AllowFallbackEnter, true);
        }

        var safety = config.Safety;
        // This is checked before the fallback switch, so blocking overrides every
        // UnknownAppFallback setting.
        if (safety.BlockUnknownApps)
        {
            return Unknown("Unknown application is blocked by safety policy", ActionType.Disabled);
        }

        // With Enter as the fallback and RequireRecognisedSendButton on, the result is UiButton
        // rather than Enter. With UiAutomationThenEnter, Enter after the button is allowed only
        // when that setting is off.
        return config.UnknownAppFallback switch
        {
            UnknownAppFallback.UiAutomationOnly => Unknown("Unknown application: send button only", ActionType.UiButton),
            UnknownAppFallback.UiAutomationThenEnter => Unknown("Unknown application: send button, then Enter", ActionType.UiButtonThenEnter, !safety.RequireRecognisedSendButton),
            UnknownAppFallback.Enter when safety.RequireRecognisedSendButton => Unknown("Unknown application: a recognised send button is required", ActionType.UiButton),
            UnknownAppFallback.Enter => Unknown("Unknown application: Enter", ActionType.Enter),
            _ => Unknown("Unknown application fallback is disabled", ActionType.Disabled)
        };

        // Unknown-app results carry no key combination, use the global button labels and set
        // MatchedRule to false.
        ResolvedAction Unknown(string name, ActionType action, bool allowFallbackEnter = false) =>
            new(name, action, null, config.CandidateButtonLabels, allowFallbackEnter, false);
    }

    /// <summary>
    /// Every non-empty criterion must match; a rule with no criteria matches nothing.
    /// </summary>
    private static bool Matches(ApplicationRule rule, ForegroundWindowInfo window)
    {
        // Strips any folder and extension, so "chrome.exe" compares as "chrome".
        var process = Path.GetFileNameWithoutExtension(window.ProcessName);
        var title = window.WindowTitle;
        var criteria = new List<bool>();
        if (rule.ProcessNames.Count > 0)
        {
            criteria.Add(rule.ProcessNames.Any(name => SafetyEvaluator.IsSameProcess(name, process)));
        }

        if (rule.ExecutableContains.Count > 0)
        {
            // A null ExecutablePath fails this criterion rather than skipping it.
            criteria.Add(rule.ExecutableContains.Any(part => window.ExecutablePath?.Contains(part, StringComparison.OrdinalIgnoreCase) == true));
        }

        if (rule.WindowTitleContains.Count > 0)
        {
            criteria.Add(rule.WindowTitleContains.Any(part => title.Contains(part, StringComparison.OrdinalIgnoreCase)));
        }

        if (rule.BrowserTitleContains.Count > 0)
        {
            // A title match alone is not enough: the process must also be a listed browser.
            criteria.Add(BrowserProcesses.Contains(process, StringComparer.OrdinalIgnoreCase)
                && rule.BrowserTitleContains.Any(part => title.Contains(part, StringComparison.OrdinalIgnoreCase)));
        }

        if (!string.IsNullOrEmpty(rule.WindowTitleRegex))
        {
            // An invalid pattern makes Regex.IsMatch throw ArgumentException, which leaves
            // Resolve.
            criteria.Add(Regex.IsMatch(title, rule.WindowTitleRegex, RegexOptions.IgnoreCase));
        }

        // Example: ProcessNames {"app"} alone on app.exe gives [true], so the rule matches. Adding
        // WindowTitleContains {"x"} with a title lacking "x" gives [true, false], so it does not
        // match.
        return criteria.Count > 0 && criteria.All(matched => matched);
    }
}
