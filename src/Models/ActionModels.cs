namespace UniversalVoiceCommand.Models;

public sealed record ForegroundWindowInfo(IntPtr Handle, string ProcessName, string? ExecutablePath, string WindowTitle);

/// <summary>
/// MatchedRule is true where a rule or a built-in command mapping applies, false for unknown-app
/// fallbacks and refusals.
/// </summary>
public sealed record ResolvedAction(
    string RuleName,
    ActionType Action,
    string? KeyCombination,
    IReadOnlyList<string> CandidateButtonLabels,
    bool AllowFallbackEnter,
    bool MatchedRule,
    IReadOnlyList<string>? TrailingPhrasesToRemove = null);

public sealed record ActionExecutionResult(bool Success, string Action, string Message, string? MatchedControl = null);
