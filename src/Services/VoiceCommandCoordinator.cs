/*
 * Turns one speech recognition result into at most one keyboard or UI action, writing exactly one
 * log event on every path out of HandleAsync. HandleAsync runs a fixed chain: parse the text,
 * check confidence, ask the command gate, detect the foreground window, and choose an action by
 * command type. It then either fabricates a dry-run result or calls the executor. The gate is
 * state shared across calls: it is asked before any window work and told only of successful
 * executions. Every early exit returns a CommandOutcome whose Summary explains why nothing ran.
 */
using System.IO;
using UniversalVoiceCommand.Models;

namespace UniversalVoiceCommand.Services;

/// <summary>
/// WasRecognized is false only when parsing fails. WasExecuted copies the execution's Success,
/// which is also true in dry-run mode.
/// </summary>
public sealed record CommandOutcome(
    bool WasRecognized,
    bool WasExecuted,
    string Summary,
    ForegroundWindowInfo? ForegroundWindow = null,
    ParsedVoiceCommand? Command = null,
    ActionExecutionResult? Execution = null);

public sealed class VoiceCommandCoordinator
{
    private readonly CommandParser _parser;
    private readonly CommandGate _gate;
    private readonly IForegroundWindowDetector _foregroundWindowDetector;
    private readonly SafetyEvaluator _safetyEvaluator;
    private readonly ApplicationRuleResolver _ruleResolver;
    private readonly IActionExecutor _actionExecutor;
    private readonly StructuredLogger _logger;

    public VoiceCommandCoordinator(
        CommandParser parser,
        CommandGate gate,
        IForegroundWindowDetector foregroundWindowDetector,
        SafetyEvaluator safetyEvaluator,
        ApplicationRuleResolver ruleResolver,
        IActionExecutor actionExecutor,
        StructuredLogger logger)
    {
        _parser = parser;
        _gate = gate;
        _foregroundWindowDetector = foregroundWindowDetector;
        _safetyEvaluator = safetyEvaluator;
        _ruleResolver = ruleResolver;
        _actionExecutor = actionExecutor;
        _logger = logger;
    }

    public async Task<CommandOutcome> HandleAsync(
        SpeechRecognitionResult recognition,
        AppConfig config,
        CancellationToken cancellationToken = default)
    {
        // Parsing runs first, so text that matches no configured phrase is reported as
        // unrecognised even if its confidence is also low.
        var parsed = _parser.Parse(recognition.Text, config);
        if (parsed is null)
        {
            await LogAsync("ignored_unrecognized", recognition, null, null, null, null, cancellationToken).ConfigureAwait(false);
            return new CommandOutcome(false, false, "Phrase is not an exact configured command.");
        }

        // Equal confidence is accepted. The summary prints both numbers to two places, so 0.8 and
        // 0.85 appear as 0.80 and 0.85.
        if (recognition.Confidence < config.ConfidenceThreshold)
        {
            await LogAsync("ignored_low_confidence", recognition, parsed, null, null, null, cancellationToken).ConfigureAwait(false);
            return new CommandOutcome(true, false, $"Confidence {recognition.Confidence:0.00} is below threshold {config.ConfidenceThreshold:0.00}.", null, parsed);
        }

        // The gate receives the command type, the recognition time and both timings. Its rejection
        // reason is spliced into the event name, as "ignored_" plus the reason, and into the
        // summary.
        if (!_gate.TryAccept(parsed.Type, recognition.RecognizedAt, config.DebounceMs, config.CooldownMs, out var rejectionReason))
        {
            await LogAsync($"ignored_{rejectionReason}", recognition, parsed, null, null, null, cancellationToken).ConfigureAwait(false);
            return new CommandOutcome(true, false, $"Command ignored by {rejectionReason} protection.", null, parsed);
        }

        // Window detection happens only after the gate accepts the command. A null window blocks
        // every command type, including the ones whose actions do not depend on the window.
        var window = _foregroundWindowDetector.GetCurrent();
        if (window is null)
        {
            await LogAsync("blocked_no_foreground_window", recognition, parsed, null, null, null, cancellationToken).ConfigureAwait(false);
            return new CommandOutcome(true, false, "No foreground window could be identified.", null, parsed);
        }

        ResolvedAction action;
        // Only Send goes through the safety policy and the configured application rules; all other
        // commands use fixed, built-in actions.
        if (parsed.Type == VoiceCommandType.Send)
        {
            var safety = _safetyEvaluator.Evaluate(window, config.Safety);
            if (!safety.IsAllowed)
            {
                await LogAsync("blocked_safety", recognition, parsed, window, null, safety.Reason, cancellationToken).ConfigureAwait(false);
                return new CommandOutcome(true, false, safety.Reason, window, parsed);
            }

            action = _ruleResolver.Resolve(window, config);
        }
        else if (parsed.Type == VoiceCommandType.MicOn)
        {
            // MIC ON builds the dictation action whatever window is in front; only MIC OFF checks
            // the process name first.
            action = CreateCodexDictationAction(parsed.Type, config.Commands);
        }
        else if (parsed.Type == VoiceCommandType.MicOff)
        {
            action = IsCodexWindow(window)
                ? CreateCodexDictationAction(parsed.Type, config.Commands)
                : new ResolvedAction("MIC ON/OFF is restricted to Codex or ChatGPT", ActionType.Disabled, null, Array.Empty<string>(), false, false);
        }
        else
        {
            // The remaining command types map to fixed key actions, and any type without a mapping
            // comes back as Disabled.
            action = CreateGlobalAction(parsed.Type);
        }

        // A Disabled action ends here, whether it came from a rule, the MIC OFF window check or an
        // unsupported type. Its RuleName doubles as the summary shown to the caller.
        if (action.Action == ActionType.Disabled)
        {
            await LogAsync("blocked_disabled", recognition, parsed, window, action, action.RuleName, cancellationToken).ConfigureAwait(false);
            return new CommandOutcome(true, false, action.RuleName, window, parsed);
        }

        ActionExecutionResult execution;
        // The fabricated result's second field reads dry_run: followed by the action type, for
        // example dry_run:KeyCombination. It is logged as action_succeeded just like a real
        // success.
        if (config.DryRun)
        {
            execution = new ActionExecutionResult(true, $"dry_run:{action.Action}", "Dry-run mode: action was logged but not executed.");
        }
        else
        {
            execution = await _actionExecutor.ExecuteAsync(action, window, config, cancellationToken).ConfigureAwait(false);
        }

        if (execution.Success)
        {
            // Only successful results, dry runs included, are reported to the gate, stamped with
            // the recognition time rather than the current time.
            _gate.MarkExecuted(recognition.RecognizedAt);
        }

        await LogAsync(execution.Success ? "action_succeeded" : "action_failed", recognition, parsed, window, action, execution.Message, cancellationToken, execution).ConfigureAwait(false);
        return new CommandOutcome(true, execution.Success, execution.Message, window, parsed, execution);
    }

    /// <summary>
    /// Maps the fixed commands to direct actions. NEW LINE becomes ShiftEnter with no key string;
    /// the others become KeyCombination with a literal string, so Undo yields "CTRL+Z".
    /// </summary>
    private static ResolvedAction CreateGlobalAction(VoiceCommandType command)
    {
        return command switch
        {
            VoiceCommandType.NewLine => Direct(ActionType.ShiftEnter, "NEW LINE"),
            VoiceCommandType.Cancel => Direct(ActionType.KeyCombination, "CANCEL", "ESC"),
            VoiceCommandType.Undo => Direct(ActionType.KeyCombination, "UNDO", "CTRL+Z"),
            VoiceCommandType.Copy => Direct(ActionType.KeyCombination, "COPY", "CTRL+C"),
            VoiceCommandType.Paste => Direct(ActionType.KeyCombination, "PASTE", "CTRL+V"),
            _ => new ResolvedAction("Unsupported global command", ActionType.Disabled, null, Array.Empty<string>(), false, false)
        };
    }

    /// <summary>
    /// Each dictation action carries the UI label to look for: "Dictate" to start and "Stop
    /// dictation" to stop. Only the stop action also receives the configured MIC OFF phrases.
    /// </summary>
    private static ResolvedAction CreateCodexDictationAction(VoiceCommandType command, VoiceCommandPhrases phrases)
    {
        return command switch
        {
            VoiceCommandType.MicOn => new("MIC ON", ActionType.CodexDictateStart, null, ["Dictate"], false, true),
            VoiceCommandType.MicOff => new("MIC OFF", ActionType.CodexDictateStop, null, ["Stop dictation"], false, true, phrases.MicOff),
            _ => new ResolvedAction("Unsupported Codex command", ActionType.Disabled, null, Array.Empty<string>(), false, false)
        };
    }

    /// <summary>
    /// Strips any extension before comparing, ignoring case, so a process name with ".exe" matches
    /// the same as one without. A null process name yields null and matches neither name.
    /// </summary>
    private static bool IsCodexWindow(ForegroundWindowInfo window)
    {
        var processName = Path.GetFileNameWithoutExtension(window.ProcessName);
        return string.Equals(processName, "ChatGPT", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(processName, "Codex", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a fixed action with an empty candidate label list; the name is also what gets logged
    /// as the rule.
    /// </summary>
    private static ResolvedAction Direct(ActionType action, string name, string? keyCombination = null)
    {
        return new ResolvedAction(name, action, keyCombination, Array.Empty<string>(), false, true);
    }

    private Task LogAsync(
        string eventType,
        SpeechRecognitionResult recognition,
        ParsedVoiceCommand? command,
        ForegroundWindowInfo? window,
        ResolvedAction? action,
        string? result,
        CancellationToken cancellationToken,
        ActionExecutionResult? execution = null)
    {
        // Null-conditional access lets early exits log without a window, action or execution,
        // leaving those fields null. Unnamed properties take the name of the member read, such as
        // Text, Confidence and Success.
        return _logger.WriteAsync(eventType, new
        {
            recognition.Text,
            recognition.Confidence,
            command = command?.Type.ToString(),
            processName = window?.ProcessName,
            executablePath = window?.ExecutablePath,
            windowTitle = window?.WindowTitle,
            rule = action?.RuleName,
            action = action?.Action.ToString(),
            result,
            execution?.Success,
            matchedControl = execution?.MatchedControl
        }, cancellationToken);
    }
}
