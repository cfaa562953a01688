using UniversalVoiceCommand.Models;

namespace UniversalVoiceCommand.Services;

/// <summary>
/// Debounce refuses a repeat of the same command; cooldown refuses any command after a successful
/// action. An accepted command records its time at once, a refused one records nothing.
/// </summary>
public sealed class CommandGate
{
    private readonly Dictionary<VoiceCommandType, DateTimeOffset> _lastAccepted = new();
    private DateTimeOffset? _lastExecuted;

    public bool TryAccept(VoiceCommandType command, DateTimeOffset at, int debounceMs, int cooldownMs, out string rejectionReason)
    {
        if (_lastAccepted.TryGetValue(command, out var accepted) && (at - accepted).TotalMilliseconds < debounceMs)
        {
            rejectionReason = "debounce";
            return false;
        }

        if (_lastExecuted is { } executed && (at - executed).TotalMilliseconds < cooldownMs)
        {
            rejectionReason = "cooldown";
            return false;
        }

        _lastAccepted[command] = at;
        rejectionReason = string.Empty;
        return true;
    }

    public void MarkExecuted(DateTimeOffset at)
    {
        _lastExecuted = at;
    }
}
