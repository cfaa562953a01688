/*
 * Immutable records that carry a snapshot of the listener's state to the window, and one capture
 * device's WaveIn number and name.
 */
namespace UniversalVoiceCommand.Models;

public sealed record RuntimeStatus(
    bool IsListening,
    string ListeningStatus,
    string CurrentMicrophone,
    string LatestRecognizedPhrase,
    string CurrentForegroundApp,
    string LastExecutedAction);

public sealed record MicrophoneInfo(int DeviceNumber, string Name);
