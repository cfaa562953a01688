/*
 * Turns a recognised utterance into a command type by exact comparison with the configured phrase
 * lists, after the same normalisation on both sides.
 */
using UniversalVoiceCommand.Models;

namespace UniversalVoiceCommand.Services;

public sealed class CommandParser
{
    /// <summary>
    /// Trims, collapses inner whitespace and upper-cases the text, then matches it exactly against
    /// the configured phrases; the first command in declaration order wins.
    /// </summary>
    public ParsedVoiceCommand? Parse(string text, AppConfig config)
    {
        var normalized = Normalize(text);
        if (normalized.Length == 0)
        {
            return null;
        }

        // The order of this array sets precedence: a phrase configured under both Send and Cancel
        // parses as Send.
        var commands = config.Commands;
        (VoiceCommandType Type, List<string> Phrases)[] lists =
        [
            (VoiceCommandType.Send, commands.Send),
            (VoiceCommandType.MicOn, commands.MicOn),
            (VoiceCommandType.MicOff, commands.MicOff),
            (VoiceCommandType.NewLine, commands.NewLine),
            (VoiceCommandType.Cancel, commands.Cancel),
            (VoiceCommandType.Undo, commands.Undo),
            (VoiceCommandType.Copy, commands.Copy),
            (VoiceCommandType.Paste, commands.Paste)
        ];
        foreach (var (type, phrases) in lists)
        {
            // Configured phrases are normalised on every call, so stored phrases may differ in
            // case and spacing. For example, " send   message " matches "Send message".
            if (phrases.Any(phrase => Normalize(phrase) == normalized))
            {
                // The raw text is kept alongside the normalised form.
                return new ParsedVoiceCommand(type, text, normalized);
            }
        }

        return null;
    }

    /// <summary>
    /// Splitting on a null separator array splits on any white-space character, including tabs and
    /// newlines.
    /// </summary>
    private static string Normalize(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
