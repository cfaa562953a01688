/*
 * Settings and status window for the voice command controller. It fills its controls from the
 * controller's config, validates edits and writes them back into that same config object, then
 * hands it to the controller to save and apply. Start, stop and save all run through one busy
 * guard, which disables the buttons and shows any exception in a message box. Controller status
 * and error events are queued onto the window's dispatcher to refresh the labels and the Start and
 * Stop buttons. Closing only hides the window unless AllowClose is set.
 */
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Windows.Input;
using UniversalVoiceCommand.Models;
using UniversalVoiceCommand.Services;

namespace UniversalVoiceCommand;

public partial class MainWindow : Window
{
    private readonly UniversalVoiceCommandController _controller;
    /// <summary>
    /// True while a start, stop or save runs; RunBusyAsync, SaveSettingsAsync and
    /// ApplyListeningState read it so only one runs at a time and the buttons stay disabled
    /// meanwhile.
    /// </summary>
    private bool _isBusy;

    public MainWindow(UniversalVoiceCommandController controller)
    {
        InitializeComponent();
        _controller = controller;
        // These subscriptions are removed in OnClosing once a real close is allowed.
        _controller.StatusChanged += Controller_StatusChanged;
        _controller.ErrorOccurred += Controller_ErrorOccurred;

        // Ctrl+S reaches the same save path as the Save button.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, async (_, _) => await SaveSettingsAsync()));
        
        // Runs after InitializeComponent, since it writes into the named controls that call
        // creates.
        LoadSettings();
    }

    public bool AllowClose { get; set; }

    private void LoadSettings()
    {
        var config = _controller.Config;
        var microphones = _controller.GetMicrophones();
        MicrophoneComboBox.ItemsSource = microphones;
        // The saved microphone name is matched case-insensitively. If it is unset or no longer
        // listed, the next line falls back to the first device, or leaves nothing selected when
        // the list is empty.
        MicrophoneComboBox.SelectedItem = microphones.FirstOrDefault(item =>
            string.Equals(item.Name, config.SelectedMicrophoneName, StringComparison.OrdinalIgnoreCase));
        MicrophoneComboBox.SelectedItem ??= microphones.FirstOrDefault();

        ConfidenceSlider.Value = config.ConfidenceThreshold;
        CooldownTextBox.Text = config.CooldownMs.ToString(CultureInfo.InvariantCulture);
        DebounceTextBox.Text = config.DebounceMs.ToString(CultureInfo.InvariantCulture);
        UnknownFallbackComboBox.ItemsSource = FallbackOptions;
        // First throws unless config.UnknownAppFallback is one of the four values in
        // FallbackOptions.
        UnknownFallbackComboBox.SelectedItem = FallbackOptions.First(option => option.Value == config.UnknownAppFallback);
        DryRunCheckBox.IsChecked = config.DryRun;
        StartWithWindowsCheckBox.IsChecked = config.StartWithWindows;
        AllowFallbackEnterCheckBox.IsChecked = config.Safety.AllowFallbackEnter;
        BlockUnknownAppsCheckBox.IsChecked = config.Safety.BlockUnknownApps;
        RequireButtonCheckBox.IsChecked = config.Safety.RequireRecognisedSendButton;
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(() => _controller.StartListeningAsync());
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(() => _controller.StopListeningAsync());
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveSettingsAsync();
    }

    private async Task SaveSettingsAsync()
    {
        // Ctrl+S during a start or stop is ignored like the disabled Save button, before
        // TryBuildConfig edits the live config.
        if (_isBusy)
        {
            return;
        }

        if (!TryBuildConfig(out var config, out var error))
        {
            System.Windows.MessageBox.Show(error, "Check settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _controller.SaveConfigAsync(config, true);
            LastActionText.Text = "Settings saved and applied.";
        });
    }

    /// <summary>
    /// Validates both millisecond boxes before writing anything, so a failed check leaves the
    /// config untouched. On success it writes every control's value into the object returned by
    /// _controller.Config and returns that object.
    /// </summary>
    private bool TryBuildConfig(out AppConfig config, out string error)
    {
        config = null!;
        // Integer style allows a sign and surrounding spaces but no thousands separators, so
        // "1,000" fails to parse and "-5" parses but fails the 0 to 60000 range.
        if (!int.TryParse(CooldownTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cooldown)
            || cooldown is < 0 or > 60000)
        {
            error = "Cooldown must be a whole number from 0 to 60000 milliseconds.";
            return false;
        }
        if (!int.TryParse(DebounceTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var debounce)
            || debounce is < 0 or > 60000)
        {
            error = "Debounce must be a whole number from 0 to 60000 milliseconds.";
            return false;
        }

        config = _controller.Config;
        // Stored to two decimals, so a slider value of 0.8472 is saved as 0.85.
        config.ConfidenceThreshold = Math.Round(ConfidenceSlider.Value, 2);
        config.CooldownMs = cooldown;
        config.DebounceMs = debounce;
        // Null when no microphone is selected.
        config.SelectedMicrophoneName = (MicrophoneComboBox.SelectedItem as MicrophoneInfo)?.Name;
        // With nothing selected, index 1, UiAutomationOnly, is used.
        config.UnknownAppFallback = (UnknownFallbackComboBox.SelectedItem as FallbackOption ?? FallbackOptions[1]).Value;
        config.DryRun = DryRunCheckBox.IsChecked == true;
        config.StartWithWindows = StartWithWindowsCheckBox.IsChecked == true;
        config.Safety.AllowFallbackEnter = AllowFallbackEnterCheckBox.IsChecked == true;
        config.Safety.BlockUnknownApps = BlockUnknownAppsCheckBox.IsChecked == true;
        config.Safety.RequireRecognisedSendButton = RequireButtonCheckBox.IsChecked == true;
        error = string.Empty;
        return true;
    }

    private void ConfidenceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent is still setting the slider, before this
        // text block exists.
        if (ConfidenceValueText is not null)
        {
            ConfidenceValueText.Text = e.NewValue.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    private void OpenConfigButton_Click(object sender, RoutedEventArgs e)
    {
        OpenPath(_controller.ConfigPath);
    }

    private void WebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        ProductLinks.OpenWebsite();
    }

    private void DocsButton_Click(object sender, RoutedEventArgs e)
    {
        ProductLinks.OpenDocs();
    }

    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        // Created first so the shell open does not fail on a missing folder.
        Directory.CreateDirectory(_controller.LogDirectory);
        OpenPath(_controller.LogDirectory);
    }

    private static void OpenPath(string path)
    {
        // UseShellExecute lets the shell open a file with its associated program, or a folder in
        // Explorer.
        Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Runs one action at a time: a call made while busy is dropped, not queued. Any exception from
    /// the action is shown in a warning box instead of escaping the async void handlers that await
    /// this.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(exception.Message, "Universal Voice Command", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isBusy = false;
            // A status raised while busy left Start and Stop disabled, and a failed start raises
            // none after it, so they are set from the listening state now.
            ApplyListeningState(_controller.Status);
            SaveButton.IsEnabled = true;
        }
    }

    private void Controller_StatusChanged(object? sender, RuntimeStatus status)
    {
        // Queued onto the window's dispatcher so the controls are updated on the UI thread,
        // whichever thread raises the event.
        Dispatcher.InvokeAsync(() =>
        {
            ListeningStatusText.Text = status.ListeningStatus;
            MicrophoneStatusText.Text = status.CurrentMicrophone;
            LatestPhraseText.Text = status.LatestRecognizedPhrase;
            ForegroundAppText.Text = status.CurrentForegroundApp;
            LastActionText.Text = status.LastExecutedAction;
            ApplyListeningState(status);
        });
    }

    private void ApplyListeningState(RuntimeStatus status)
    {
        // Start stays disabled while the status text begins with "Starting", which covers the gap
        // before IsListening turns true.
        StartButton.IsEnabled = !_isBusy && !status.IsListening && !status.ListeningStatus.StartsWith("Starting", StringComparison.OrdinalIgnoreCase);
        StopButton.IsEnabled = !_isBusy && status.IsListening;
    }

    private void Controller_ErrorOccurred(object? sender, string error)
    {
        Dispatcher.InvokeAsync(() =>
        {
            LastActionText.Text = "Error: " + error;
        });
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Without AllowClose, the close is cancelled and the window is only hidden, so it can be
        // shown again with its state kept.
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // Unsubscribed so the controller no longer calls into a closed window.
        _controller.StatusChanged -= Controller_StatusChanged;
        _controller.ErrorOccurred -= Controller_ErrorOccurred;
        base.OnClosing(e);
    }

    private sealed record FallbackOption(UnknownAppFallback Value, string Label);

    private static readonly IReadOnlyList<FallbackOption> FallbackOptions =
    [
        new(UnknownAppFallback.Disabled, "Disabled"),
        new(UnknownAppFallback.UiAutomationOnly, "Find a recognised button only"),
        new(UnknownAppFallback.UiAutomationThenEnter, "Find a button, then fallback to Enter"),
        new(UnknownAppFallback.Enter, "Press Enter")
    ];
}
