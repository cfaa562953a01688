/*
 * Runs the listening pipeline. Microphone audio at 16 kHz mono goes to a recogniser limited to the
 * configured phrases. Each final result is read for its text and confidence and passed, with the
 * configuration current at that moment, to the coordinator, whose outcome updates Status. The
 * configuration is kept as JSON under the data directory. StartListeningAsync builds the model,
 * recogniser and recorder; StopListeningAsync tears them down and is also the error path. The
 * recogniser lock keeps audio callbacks away from a recogniser being disposed.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using NAudio.Wave;
using UniversalVoiceCommand.Models;
using Vosk;

namespace UniversalVoiceCommand.Services;

/// <summary>
/// Owns the configuration, the microphone and the recogniser, and hands each final phrase to the
/// coordinator. Events are raised on whichever thread the change happens.
/// </summary>
public sealed class UniversalVoiceCommandController : IAsyncDisposable
{
    /// <summary>
    /// The per-user start-up key; Windows runs the commands stored under it at sign-in.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "ELTEVIO UVC";
    /// <summary>
    /// Enums are written as names, so ActionType.CtrlEnter is stored as "CtrlEnter".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly VoiceCommandCoordinator _coordinator;
    /// <summary>
    /// Guards _recognizer and _model between the audio callback thread and StopListeningAsync.
    /// </summary>
    private readonly object _recognizerLock = new();
    private WaveInEvent? _waveIn;
    private Model? _model;
    private VoskRecognizer? _recognizer;
    /// <summary>
    /// The tail of the chain of result handlers; each new result waits for the previous one to
    /// finish.
    /// </summary>
    private Task _handling = Task.CompletedTask;

    public UniversalVoiceCommandController()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UniversalVoiceCommand"))
    {
    }

    public UniversalVoiceCommandController(string dataDirectory)
    {
        ConfigPath = Path.Combine(dataDirectory, "config.json");
        LogDirectory = Path.Combine(dataDirectory, "logs");
        // The coordinator and its parts are built once and live as long as this controller. The
        // logger writes under LogDirectory.
        _coordinator = new VoiceCommandCoordinator(
            new CommandParser(),
            new CommandGate(),
            new Win32ForegroundWindowNative(),
            new SafetyEvaluator(),
            new ApplicationRuleResolver(),
            new ActionExecutor(),
            new StructuredLogger(LogDirectory));
    }

    public event EventHandler<RuntimeStatus>? StatusChanged;

    public event EventHandler<string>? ErrorOccurred;

    public string ConfigPath { get; }

    public string LogDirectory { get; }

    /// <summary>
    /// Config is only ever replaced as a whole, on load or save. Each start and each result reads
    /// the instance current at that moment.
    /// </summary>
    public AppConfig Config { get; private set; } = new();

    public RuntimeStatus Status { get; private set; } = new(false, "Stopped", string.Empty, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Writes the defaults when the file is missing; a malformed file throws.
    /// </summary>
    public async Task InitializeAsync()
    {
        // After the defaults are written, Config becomes that new default instance.
        if (!File.Exists(ConfigPath))
        {
            await SaveConfigAsync(new AppConfig(), false).ConfigureAwait(false);
            return;
        }

        await using var stream = File.OpenRead(ConfigPath);
        // A file holding the JSON literal null deserialises to null, which is turned into an
        // exception here.
        Config = await JsonSerializer.DeserializeAsync<AppConfig>(stream, JsonOptions).ConfigureAwait(false)
            ?? throw new InvalidDataException($"{ConfigPath} holds no configuration.");
    }

    /// <summary>
    /// Device numbers are the WaveIn indices 0 to DeviceCount - 1, which WaveInEvent.DeviceNumber
    /// expects.
    /// </summary>
    public IReadOnlyList<MicrophoneInfo> GetMicrophones() =>
        Enumerable.Range(0, WaveInEvent.DeviceCount)
            .Select(device => new MicrophoneInfo(device, WaveInEvent.GetCapabilities(device).ProductName))
            .ToArray();

    public async Task StartListeningAsync()
    {
        // IsListening becomes true only after startup completes.
        if (Status.IsListening)
        {
            return;
        }

        SetStatus(Status with { ListeningStatus = "Starting..." });
        // A local copy, so a configuration saved during startup is not mixed into this run.
        var config = Config;
        MicrophoneInfo microphone;
        try
        {
            // A relative model path resolves against the application folder, not the working
            // directory.
            var modelPath = Path.GetFullPath(config.SpeechModelPath, AppContext.BaseDirectory);
            if (!Directory.Exists(modelPath))
            {
                throw new DirectoryNotFoundException($"The speech model folder {modelPath} does not exist.");
            }

            var microphones = GetMicrophones();
            // A saved name that is no longer present picks the first listed device. With no
            // devices listed, device 0 is used.
            microphone = microphones.FirstOrDefault(item => string.Equals(item.Name, config.SelectedMicrophoneName, StringComparison.OrdinalIgnoreCase))
                ?? microphones.FirstOrDefault()
                ?? new MicrophoneInfo(0, "Default microphone");
            // The grammar is a JSON array of lower-case phrases plus "[unk]". "[unk]" lets the
            // recogniser report other speech as unknown instead of forcing it onto a phrase.
            var grammar = JsonSerializer.Serialize(config.Commands.AllPhrases().Select(phrase => phrase.ToLowerInvariant()).Append("[unk]"));
            // Built off the calling thread, so loading the model does not hold up the window and the
            // recording captures no synchronisation context.
            await Task.Run(() =>
            {
                _model = new Model(modelPath);
                // This sample rate must match the 16000 Hz wave format of the recorder below.
                _recognizer = new VoskRecognizer(_model, 16000f, grammar);
                // Word-level results carry the conf values that HandleResultAsync reads.
                _recognizer.SetWords(true);
                _waveIn = new WaveInEvent { DeviceNumber = microphone.DeviceNumber, WaveFormat = new WaveFormat(16000, 16, 1) };
                // Handlers are attached before StartRecording, so no buffer arrives without one.
                _waveIn.DataAvailable += OnDataAvailable;
                _waveIn.RecordingStopped += OnRecordingStopped;
                _waveIn.StartRecording();
            }).ConfigureAwait(false);
        }
        catch
        {
            // Any failure tears down whatever was built and sets the status to Stopped before
            // rethrowing.
            await StopListeningAsync().ConfigureAwait(false);
            throw;
        }

        // This runs after the await, possibly on a pool thread, so StatusChanged may fire there.
        SetStatus(Status with { IsListening = true, ListeningStatus = "Listening", CurrentMicrophone = microphone.Name });
    }

    public Task StopListeningAsync()
    {
        // Detaching the handlers before Dispose means the teardown feeds no more audio and reports
        // no stop error.
        var waveIn = _waveIn;
        _waveIn = null;
        if (waveIn is not null)
        {
            waveIn.RecordingStopped -= OnRecordingStopped;
            waveIn.DataAvailable -= OnDataAvailable;
            waveIn.Dispose();
        }

        // Waits for a callback already inside AcceptWaveform. The recogniser is disposed before
        // the model it was built from.
        lock (_recognizerLock)
        {
            _recognizer?.Dispose();
            _recognizer = null;
            _model?.Dispose();
            _model = null;
        }

        SetStatus(Status with { IsListening = false, ListeningStatus = "Stopped" });
        // The work is synchronous. Calling it again only skips disposal, because every field is
        // already null.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes config current; with apply it also updates the Windows start-up entry and restarts
    /// listening, so a new microphone or phrase takes effect.
    /// </summary>
    public async Task SaveConfigAsync(AppConfig config, bool apply)
    {
        // Creates the data directory on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // File.Create truncates the old file. The stream is closed before Config changes.
        await using (var stream = File.Create(ConfigPath))
        {
            await JsonSerializer.SerializeAsync(stream, config, JsonOptions).ConfigureAwait(false);
        }

        Config = config;
        if (!apply)
        {
            return;
        }

        // CreateSubKey opens the key, creating it if it is missing.
        using (var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            if (config.StartWithWindows)
            {
                // The path is quoted so a path with spaces still runs. --background is passed to
                // the app at sign-in.
                runKey.SetValue(RunValueName, $"\"{Environment.ProcessPath}\" --background");
            }
            else
            {
                // false: no exception is thrown when the value is already absent.
                runKey.DeleteValue(RunValueName, false);
            }
        }

        // Only a running listener restarts; a stopped one stays stopped.
        if (Status.IsListening)
        {
            await StopListeningAsync().ConfigureAwait(false);
            // The restart reads the new Config set above.
            await StartListeningAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopListeningAsync().ConfigureAwait(false);
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        string result;
        lock (_recognizerLock)
        {
            // AcceptWaveform returns true only when an utterance ends; audio in the middle of one
            // produces no result here.
            if (_recognizer is null || !_recognizer.AcceptWaveform(e.Buffer, e.BytesRecorded))
            {
                return;
            }

            // The result is read inside the lock, before the recogniser can be disposed.
            result = _recognizer.Result();
        }

        // Results are handled one after another without holding up the recording thread.
        _handling = _handling.ContinueWith(_ => HandleResultAsync(result)).Unwrap();
    }

    private async Task HandleResultAsync(string result)
    {
        try
        {
            // Example result: {"text":"send","result":[{"conf":0.93,...}]}.
            using var json = JsonDocument.Parse(result);
            var text = json.RootElement.TryGetProperty("text", out var textElement) ? textElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Confidence is the lowest word confidence: words at 0.9 and 0.6 give 0.6. A missing
            // or empty word list gives 0.
            var confidence = json.RootElement.TryGetProperty("result", out var words) && words.GetArrayLength() > 0
                ? words.EnumerateArray().Min(word => word.GetProperty("conf").GetDouble())
                : 0;
            var outcome = await _coordinator.HandleAsync(new SpeechRecognitionResult(text, confidence, DateTimeOffset.Now), Config).ConfigureAwait(false);
            SetStatus(Status with
            {
                LatestRecognizedPhrase = text,
                CurrentForegroundApp = outcome.ForegroundWindow?.ProcessName ?? string.Empty,
                LastExecutedAction = outcome.Summary
            });
        }
        catch (Exception exception)
        {
            // Failures in parsing or handling are reported through ErrorOccurred instead of
            // leaving the handler.
            ErrorOccurred?.Invoke(this, exception.Message);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // No exception means a normal stop.
        if (e.Exception is null)
        {
            return;
        }

        ErrorOccurred?.Invoke(this, e.Exception.Message);
        // Not awaited; StopListeningAsync finishes its work before it returns.
        _ = StopListeningAsync();
    }

    private void SetStatus(RuntimeStatus status)
    {
        // Status is set before the event, so handlers reading Status see the new value.
        Status = status;
        StatusChanged?.Invoke(this, status);
    }
}
