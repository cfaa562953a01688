/*
 * Enumerations for the spoken commands, the ways an action is delivered and the unknown-app
 * fallback. Disabled is value zero, so it is the default.
 */
namespace UniversalVoiceCommand.Models;

public enum VoiceCommandType
{
    Send,
    MicOn,
    MicOff,
    NewLine,
    Cancel,
    Undo,
    Copy,
    Paste
}

public enum ActionType
{
    Disabled,
    Enter,
    ShiftEnter,
    CtrlEnter,
    KeyCombination,
    UiButton,
    UiButtonThenEnter,
    CodexDictateStart,
    CodexDictateStop
}

public enum UnknownAppFallback
{
    Disabled,
    UiAutomationOnly,
    UiAutomationThenEnter,
    Enter
}
