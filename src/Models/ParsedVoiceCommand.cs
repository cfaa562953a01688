/*
 * Immutable parse result: the command type, the raw text and the normalised text.
 */
namespace UniversalVoiceCommand.Models;

public sealed record ParsedVoiceCommand(VoiceCommandType Type, string RawText, string NormalizedText);
