using System.IO;
using UniversalVoiceCommand.Models;

namespace UniversalVoiceCommand.Services;

public sealed record SafetyDecision(bool IsAllowed, string Reason);

/// <summary>
/// BlockUnknownApps is not checked here: it needs the rules, so the resolver applies it.
/// </summary>
public sealed class SafetyEvaluator
{
    public SafetyDecision Evaluate(ForegroundWindowInfo window, SafetyPolicy policy)
    {
        var process = Path.GetFileNameWithoutExtension(window.ProcessName);
        if (policy.BlacklistProcesses.Any(name => IsSameProcess(name, process)))
        {
            return new SafetyDecision(false, $"Process {process} is blacklisted.");
        }

        if (policy.WhitelistProcesses.Count > 0 && !policy.WhitelistProcesses.Any(name => IsSameProcess(name, process)))
        {
            return new SafetyDecision(false, $"Process {process} is not whitelisted.");
        }

        var keyword = policy.HighRiskTitleKeywords.FirstOrDefault(word => window.WindowTitle.Contains(word, StringComparison.OrdinalIgnoreCase));
        return keyword is null
            ? new SafetyDecision(true, string.Empty)
            : new SafetyDecision(false, $"Window title contains the high-risk keyword '{keyword}'.");
    }

    /// <summary>
    /// Compares file names without their extension, ignoring case, so "slack" matches "Slack.exe".
    /// </summary>
    internal static bool IsSameProcess(string configured, string processName) =>
        string.Equals(Path.GetFileNameWithoutExtension(configured), Path.GetFileNameWithoutExtension(processName), StringComparison.OrdinalIgnoreCase);
}
