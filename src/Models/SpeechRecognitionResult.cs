/*
 * Immutable recogniser output: text, confidence score, and when it was recognised.
 */
namespace UniversalVoiceCommand.Models;

public sealed record SpeechRecognitionResult(string Text, double Confidence, DateTimeOffset RecognizedAt);
