/*
 * Builds a VoiceCommandCoordinator the same way the controller does, with every Windows-facing
 * dependency replaced by one recording fake. Tests can then speak phrases and inspect what was
 * sent and logged. FakeWindows records key combinations, button presses and dictation calls, and
 * answers as its properties say. Harness passes that single fake as the window detector and as all
 * four ActionExecutor dependencies. It feeds recognition results timestamped from a fixed start
 * time, and reads back the JSON-lines log the StructuredLogger wrote.
 */
using System.IO;
using System.Text.Json;
using UniversalVoiceCommand.Models;
using UniversalVoiceCommand.Services;

namespace UniversalVoiceCommand.Tests;

/// <summary>
/// Records what the real ActionExecutor asks of the Windows side, and answers as configured.
/// </summary>
internal sealed class FakeWindows : IForegroundWindowDetector, IForegroundWindowNative, IKeyboardSender, IUiAutomationInvoker, ICodexDictationController
{
    public ForegroundWindowInfo? Window { get; set; }
    /// <summary>
    /// Compared by the coordinator with the handle in Window. A test sets a different value to
    /// simulate focus moving after recognition.
    /// </summary>
    public IntPtr ForegroundHandle { get; set; }
    public bool ButtonFound { get; set; } = true;
    public List<string> Keys { get; } = new();
    public List<IReadOnlyList<string>> ButtonPresses { get; } = new();
    public int DictationStarts { get; private set; }
    public List<IReadOnlyList<string>> DictationStops { get; } = new();

    public ForegroundWindowInfo? GetCurrent() => Window;

    public IntPtr GetForegroundWindow() => ForegroundHandle;

    public bool SendCombination(string combination, out string reason)
    {
        Keys.Add(combination);
        reason = string.Empty;
        return true;
    }

    public Task<UiAutomationInvokeResult> TryInvokeAsync(IntPtr window, IReadOnlyList<string> candidateLabels, CancellationToken cancellationToken)
    {
        ButtonPresses.Add(candidateLabels);
        // On success the first candidate label is reported as the pressed button. ButtonFound set
        // to false makes every press fail.
        return Task.FromResult(ButtonFound ? new UiAutomationInvokeResult(true, "Pressed.", candidateLabels[0]) : new UiAutomationInvokeResult(false, "No button.", null));
    }

    public Task<ActionExecutionResult> StartAsync(CancellationToken cancellationToken)
    {
        DictationStarts++;
        return Task.FromResult(new ActionExecutionResult(true, "codex_dictate_start", "Started."));
    }

    public Task<ActionExecutionResult> StopAsync(IntPtr window, IReadOnlyList<string> trailingPhrasesToRemove, CancellationToken cancellationToken)
    {
        DictationStops.Add(trailingPhrasesToRemove);
        return Task.FromResult(new ActionExecutionResult(true, "codex_dictate_stop", "Stopped."));
    }
}

/// <summary>
/// The coordinator as the controller builds it, over the fakes and a temporary log folder, with a
/// window of the given process in front.
/// </summary>
internal sealed class Harness : IDisposable
{
    /// <summary>
    /// A fixed start time makes each result's timestamp exactly Start plus atMs, so debounce and
    /// cooldown tests can place commands at chosen millisecond offsets.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly string _logDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly VoiceCommandCoordinator _coordinator;

    public Harness(string processName, string windowTitle = "Chat")
    {
        // Windows and Config are property initialisers, so they already exist when the constructor
        // body runs. Handle 1 equals ForegroundHandle, so the focus check passes by default.
        Windows.Window = new ForegroundWindowInfo(1, processName, null, windowTitle);
        Windows.ForegroundHandle = 1;
        _coordinator = new VoiceCommandCoordinator(
            new CommandParser(),
            new CommandGate(),
            Windows,
            new SafetyEvaluator(),
            new ApplicationRuleResolver(),
            new ActionExecutor(Windows, Windows, Windows, Windows),
            new StructuredLogger(_logDirectory));
    }

    /// <summary>
    /// DryRun is switched off so that actions reach the fake rather than only being logged.
    /// Otherwise this is a fresh AppConfig with its default rules.
    /// </summary>
    public AppConfig Config { get; } = new() { DryRun = false };
    public FakeWindows Windows { get; } = new();

    public Task<CommandOutcome> Say(string text, int atMs = 0, double confidence = 1) =>
        _coordinator.HandleAsync(new SpeechRecognitionResult(text, confidence, Start.AddMilliseconds(atMs)), Config);

    /// <summary>
    /// Files are read in name order and each line is parsed as one JSON object. The result lists
    /// every log entry in write order across files.
    /// </summary>
    public List<JsonElement> LogLines() =>
        Directory.GetFiles(_logDirectory, "*.jsonl").Order().SelectMany(File.ReadAllLines)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();

    public List<string?> Events() => LogLines().Select(line => line.GetProperty("event").GetString()).ToList();

    public void Dispose()
    {
        if (Directory.Exists(_logDirectory))
        {
            Directory.Delete(_logDirectory, true);
        }
    }
}
