/*
 * Carries out a resolved voice action against the window that was in front when the phrase was
 * recognised. Dictation start goes straight to the dictation controller. Every other action first
 * checks that the same window is still in the foreground and is cancelled if it is not. Key
 * actions go through the keyboard sender, button actions through UI Automation, and dictation stop
 * through the dictation controller along with the phrases to trim. Each path returns an
 * ActionExecutionResult holding success, action name, message and matched control.
 */
using UniversalVoiceCommand.Models;

namespace UniversalVoiceCommand.Services;

public interface IActionExecutor
{
    Task<ActionExecutionResult> ExecuteAsync(
        ResolvedAction action,
        ForegroundWindowInfo targetWindow,
        AppConfig config,
        CancellationToken cancellationToken);
}

public sealed class ActionExecutor : IActionExecutor
{
    private readonly IKeyboardSender _keyboardSender;
    private readonly IUiAutomationInvoker _uiAutomationInvoker;
    private readonly IForegroundWindowNative _windowNative;
    private readonly ICodexDictationController _codexDictationController;

    public ActionExecutor(
        IKeyboardSender keyboardSender,
        IUiAutomationInvoker uiAutomationInvoker,
        IForegroundWindowNative windowNative,
        ICodexDictationController codexDictationController)
    {
        _keyboardSender = keyboardSender;
        _uiAutomationInvoker = uiAutomationInvoker;
        _windowNative = windowNative;
        _codexDictationController = codexDictationController;
    }

    /// <summary>
    /// Builds the default implementations of all four dependencies.
    /// </summary>
    public ActionExecutor()
        : this(new KeyboardSender(), new UiAutomationInvoker(), new Win32ForegroundWindowNative(), new CodexDictationController())
    {
    }

    public async Task<ActionExecutionResult> ExecuteAsync(
        ResolvedAction action,
        ForegroundWindowInfo targetWindow,
        AppConfig config,
        CancellationToken cancellationToken)
    {
        // Handled before the focus check, so dictation start runs whatever window is in front.
        if (action.Action is ActionType.CodexDictateStart)
        {
            return await _codexDictationController.StartAsync(cancellationToken).ConfigureAwait(false);
        }

        var currentForeground = _windowNative.GetForegroundWindow();
        // Compared against the handle captured with the target window, so switching windows after
        // speaking cannot send keys to the new window.
        if (currentForeground != targetWindow.Handle)
        {
            return new ActionExecutionResult(false, action.Action.ToString(), "Focus changed after recognition; action was cancelled.", null);
        }

        return action.Action switch
        {
            ActionType.Enter => SendKeys("ENTER", action.Action),
            ActionType.ShiftEnter => SendKeys("SHIFT+ENTER", action.Action),
            ActionType.CtrlEnter => SendKeys("CTRL+ENTER", action.Action),
            ActionType.KeyCombination => SendKeys(action.KeyCombination ?? string.Empty, action.Action),
            ActionType.UiButton => await InvokeButtonAsync(action, targetWindow, cancellationToken).ConfigureAwait(false),
            ActionType.UiButtonThenEnter => await InvokeButtonThenEnterAsync(action, targetWindow, config, cancellationToken).ConfigureAwait(false),
            ActionType.CodexDictateStop => await _codexDictationController.StopAsync(targetWindow.Handle, action.TrailingPhrasesToRemove ?? ["MIC OFF", "MIKE OFF"], cancellationToken).ConfigureAwait(false),
            _ => new ActionExecutionResult(false, "disabled", "The selected rule is disabled.", null)
        };
    }

    private ActionExecutionResult SendKeys(string combination, ActionType action)
    {
        // On failure the result is named by the enum. On success it is named by the sent
        // combination, with a message such as "Sent SHIFT+ENTER.".
        if (!_keyboardSender.SendCombination(combination, out var reason))
        {
            return new ActionExecutionResult(false, action.ToString(), reason, null);
        }

        return new ActionExecutionResult(true, combination, $"Sent {combination}.", null);
    }

    private async Task<ActionExecutionResult> InvokeButtonAsync(
        ResolvedAction action,
        ForegroundWindowInfo targetWindow,
        CancellationToken cancellationToken)
    {
        var result = await _uiAutomationInvoker.TryInvokeAsync(targetWindow.Handle, action.CandidateButtonLabels, cancellationToken).ConfigureAwait(false);
        return new ActionExecutionResult(result.Success, "ui_button", result.Message, result.MatchedControl);
    }

    private async Task<ActionExecutionResult> InvokeButtonThenEnterAsync(
        ResolvedAction action,
        ForegroundWindowInfo targetWindow,
        AppConfig config,
        CancellationToken cancellationToken)
    {
        var buttonResult = await InvokeButtonAsync(action, targetWindow, cancellationToken).ConfigureAwait(false);
        if (buttonResult.Success)
        {
            return buttonResult;
        }

        // Enter is used only when both the rule and the global safety settings allow it.
        if (!action.AllowFallbackEnter || !config.Safety.AllowFallbackEnter)
        {
            return new ActionExecutionResult(false, "ui_button_then_enter", $"{buttonResult.Message} Enter fallback is blocked by policy.", null);
        }

        // Checked again because the UI Automation search was awaited, and focus may have moved
        // since the first check.
        if (_windowNative.GetForegroundWindow() != targetWindow.Handle)
        {
            return new ActionExecutionResult(false, "ui_button_then_enter", "Focus changed during UI Automation; Enter fallback was cancelled.", null);
        }

        var enterResult = SendKeys("ENTER", ActionType.Enter);
        // Keeps the Enter result's success and action name but replaces its message, giving
        // "<button message> Used configured Enter fallback.".
        return enterResult with { Message = $"{buttonResult.Message} Used configured Enter fallback." };
    }
}
