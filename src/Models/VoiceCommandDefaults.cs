/*
 * Factory methods for the defaults a fresh configuration starts from. Each call builds new lists,
 * so callers can edit the result without changing later defaults.
 */
namespace UniversalVoiceCommand.Models;

public static class VoiceCommandDefaults
{
    public static List<string> SendButtonAliasesList() => new() { "Send", "Send message", "Send prompt", "Submit" };

    /// <summary>
    /// The desktop-app rule at Priority 100 is tried before the browser-title rule at 90. The
    /// browser rule only matches when the foreground process is one of the resolver's known
    /// browsers.
    /// </summary>
    public static List<ApplicationRule> DefaultApplications() => new()
    {
        new() { Name = "ChatGPT / Codex desktop", Priority = 100, ProcessNames = { "ChatGPT", "Codex" }, Action = ActionType.UiButtonThenEnter, AllowFallbackEnter = true },
        new() { Name = "ChatGPT in a browser", Priority = 90, BrowserTitleContains = { "ChatGPT" }, Action = ActionType.UiButton },
        new() { Name = "Slack", Priority = 50, ProcessNames = { "slack" }, Action = ActionType.Enter },
        new() { Name = "Discord", Priority = 50, ProcessNames = { "Discord" }, Action = ActionType.Enter },
        new() { Name = "Outlook", Priority = 50, ProcessNames = { "OUTLOOK", "olk" }, Action = ActionType.CtrlEnter }
    };
}
