/*
 * Holds the mutable settings tree, with every property pre-filled with a default so a fresh
 * instance is usable as-is. The coordinator reads several values from it: the confidence
 * threshold, the debounce and cooldown timings, the dry-run flag, the safety policy and the
 * command phrases. Button labels and application rules are seeded from VoiceCommandDefaults.
 */
namespace UniversalVoiceCommand.Models;

public sealed class AppConfig
{
    public int SchemaVersion { get; set; } = 1;
    public string Trigger { get; set; } = "SEND";
    /// <summary>
    /// The coordinator compares against this with a strict less-than, so a confidence of exactly
    /// 0.85 passes, while 0.84 is ignored and logged as low confidence.
    /// </summary>
    public double ConfidenceThreshold { get; set; } = 0.85;
    /// <summary>
    /// This is handed to the command gate together with DebounceMs for every parsed command that
    /// clears the confidence check. The gate decides what the two timings mean.
    /// </summary>
    public int CooldownMs { get; set; } = 2000;
    public int DebounceMs { get; set; } = 400;
    public string SelectedMicrophoneName { get; set; } = string.Empty;
    public string SpeechModelPath { get; set; } = "speech-models/vosk-model-small-en-gb-0.15";
    /// <summary>
    /// Defaults to true, so with default settings recognised commands are logged with a synthetic
    /// successful result instead of being sent to the executor.
    /// </summary>
    public bool DryRun { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public VoiceCommandPhrases Commands { get; set; } = new();
    public UnknownAppFallback UnknownAppFallback { get; set; } = UnknownAppFallback.Enter;
    public List<string> CandidateButtonLabels { get; set; } = VoiceCommandDefaults.SendButtonAliasesList();
    public SafetyPolicy Safety { get; set; } = new();
    public List<ApplicationRule> Applications { get; set; } = VoiceCommandDefaults.DefaultApplications();
}

public sealed class VoiceCommandPhrases
{
    public List<string> Send { get; set; } = new() { "SEND" };
    public List<string> MicOn { get; set; } = new() { "MIC ON" };
    public List<string> MicOff { get; set; } = new() { "MIC OFF" };
    public List<string> NewLine { get; set; } = new() { "NEW LINE" };
    public List<string> Cancel { get; set; } = new() { "CANCEL" };
    public List<string> Undo { get; set; } = new() { "UNDO" };
    public List<string> Copy { get; set; } = new() { "COPY" };
    public List<string> Paste { get; set; } = new() { "PASTE" };

    /// <summary>
    /// Flattens all eight phrase lists, skips null or whitespace entries, and removes duplicates
    /// regardless of case, keeping the first spelling seen. For example, Send {"SEND"} plus Copy
    /// {"send"} yields only "SEND".
    /// </summary>
    public IReadOnlyList<string> AllPhrases() =>
        Send.Concat(MicOn).Concat(MicOff).Concat(NewLine).Concat(Cancel).Concat(Undo).Concat(Copy).Concat(Paste)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}

/// <summary>
/// The coordinator evaluates this policy only for Send commands; every other command type skips it.
/// </summary>
public sealed class SafetyPolicy
{
    public bool AllowFallbackEnter { get; set; }
    public bool BlockUnknownApps { get; set; } = true;
    public bool RequireRecognisedSendButton { get; set; } = true;
    public List<string> BlacklistProcesses { get; set; } = new();
    public List<string> WhitelistProcesses { get; set; } = new();
    public List<string> HighRiskTitleKeywords { get; set; } = new() { "password", "terminator", "kill", "delete", "exec" };
}

public sealed class ApplicationRule
{
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; }
    public List<string> ProcessNames { get; set; } = new();
    public List<string> ExecutableContains { get; set; } = new();
    public List<string> WindowTitleContains { get; set; } = new();
    public List<string> BrowserTitleContains { get; set; } = new();
    public string? WindowTitleRegex { get; set; }
    /// <summary>
    /// Defaults to Disabled. Whenever a resolved action is Disabled, the coordinator logs it as
    /// blocked instead of executing it.
    /// </summary>
    public ActionType Action { get; set; } = ActionType.Disabled;
    public List<string> CandidateButtonLabels { get; set; } = new();
    public string? KeyCombination { get; set; }
    public bool AllowFallbackEnter { get; set; }
}
