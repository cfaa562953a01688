/*
 * Finds and presses a labelled button in another application's window through UI Automation. The
 * button search runs once per call on a thread-pool task, and the labels then choose among the
 * buttons found. An earlier label therefore beats a button that appears earlier in the tree.
 */
using System.Windows.Automation;

namespace UniversalVoiceCommand.Services;

public sealed record UiAutomationInvokeResult(bool Success, string Message, string? MatchedControl);

public interface IUiAutomationInvoker
{
    Task<UiAutomationInvokeResult> TryInvokeAsync(IntPtr window, IReadOnlyList<string> candidateLabels, CancellationToken cancellationToken);
}

/// <summary>
/// Presses the first enabled button under the window whose name equals a candidate label, trying
/// the labels in list order. Runs off the UI thread.
/// </summary>
public sealed class UiAutomationInvoker : IUiAutomationInvoker
{
    public Task<UiAutomationInvokeResult> TryInvokeAsync(IntPtr window, IReadOnlyList<string> candidateLabels, CancellationToken cancellationToken)
    {
        // Because the token is passed to Task.Run, a token already cancelled before the task
        // starts means the search never runs.
        return Task.Run(() =>
        {
            // A single FindAll over all descendants, filtered to enabled buttons, is reused for
            // every label.
            var buttons = AutomationElement.FromHandle(window).FindAll(
                TreeScope.Descendants,
                new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                    new PropertyCondition(AutomationElement.IsEnabledProperty, true)));
            foreach (var label in candidateLabels)
            {
                // Cancellation is checked only between labels, not during FindAll or within one
                // label's pass.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (AutomationElement button in buttons)
                {
                    var name = button.Current.Name?.Trim();
                    // Both names are trimmed and compared ignoring case. A matching button without
                    // InvokePattern is skipped, and later buttons are still tried.
                    if (string.Equals(name, label.Trim(), StringComparison.OrdinalIgnoreCase)
                        && button.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern))
                    {
                        ((InvokePattern)pattern).Invoke();
                        return new UiAutomationInvokeResult(true, $"Pressed the '{name}' button.", name);
                    }
                }
            }

            return new UiAutomationInvokeResult(false, $"No enabled button named {string.Join(", ", candidateLabels.Select(label => $"'{label}'"))} was found.", null);
        }, cancellationToken);
    }
}
