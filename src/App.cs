using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using UniversalVoiceCommand.Models;
using UniversalVoiceCommand.Services;

namespace UniversalVoiceCommand;

public partial class App : System.Windows.Application
{
    private Mutex? _singleInstanceMutex;
    private UniversalVoiceCommandController? _controller;
    private MainWindow? _mainWindow;
    private NotifyIcon? _trayIcon;
    private ToolStripMenuItem? _startItem;
    private ToolStripMenuItem? _stopItem;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _singleInstanceMutex = new Mutex(true, @"Local\UniversalVoiceCommand.SingleInstance", out var created);
        if (!created)
        {
            System.Windows.MessageBox.Show("ELTEVIO UVC is already running in the system tray.", "ELTEVIO UVC", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        _controller = new UniversalVoiceCommandController();
        _controller.StatusChanged += OnStatusChanged;
        _controller.ErrorOccurred += OnErrorOccurred;
        try
        {
            await _controller.InitializeAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Unable to load configuration.\n\n" + ex.Message, "ELTEVIO UVC", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        var background = e.Args.Any(arg => string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase));
        if (e.Args.Any(arg => string.Equals(arg, "--dry-run", StringComparison.OrdinalIgnoreCase)))
        {
            _controller.Config.DryRun = true;
        }

        _mainWindow = new MainWindow(_controller);
        MainWindow = _mainWindow;
        CreateTrayIcon();
        if (!background)
        {
            ShowSettings();
        }

        try
        {
            await _controller.StartListeningAsync();
        }
        catch (Exception ex)
        {
            if (background)
            {
                ShowSettings();
            }

            System.Windows.MessageBox.Show("Voice listening could not start. Settings are still available.\n\n" + ex.Message, "ELTEVIO UVC", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CreateTrayIcon()
    {
        _startItem = new ToolStripMenuItem("Start Listening");
        _stopItem = new ToolStripMenuItem("Stop Listening");
        var settingsItem = new ToolStripMenuItem("Open Settings");
        var websiteItem = new ToolStripMenuItem("ELTEVIO UVC Website");
        var docsItem = new ToolStripMenuItem("Help and Docs");
        var exitItem = new ToolStripMenuItem("Exit");

        _startItem.Click += async (_, _) => await StartListeningFromTrayAsync();
        _stopItem.Click += async (_, _) => await StopListeningFromTrayAsync();
        settingsItem.Click += (_, _) => ShowSettings();
        websiteItem.Click += (_, _) => ProductLinks.OpenWebsite();
        docsItem.Click += (_, _) => ProductLinks.OpenDocs();
        exitItem.Click += (_, _) => ExitApplication();

        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            _startItem,
            _stopItem,
            new ToolStripSeparator(),
            settingsItem,
            websiteItem,
            docsItem,
            new ToolStripSeparator(),
            exitItem
        });

        _trayIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "ELTEVIO UVC",
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowSettings();
    }

    private async Task StartListeningFromTrayAsync()
    {
        if (_controller == null)
        {
            return;
        }

        try
        {
            await _controller.StartListeningAsync();
        }
        catch (Exception ex)
        {
            ShowSettings();
            System.Windows.MessageBox.Show(ex.Message, "Unable to start listening", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task StopListeningFromTrayAsync()
    {
        if (_controller != null)
        {
            await _controller.StopListeningAsync();
        }
    }

    private void ShowSettings()
    {
        if (_mainWindow == null)
        {
            return;
        }

        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }

        _mainWindow.Activate();
        _mainWindow.Focus();
    }

    private void OnStatusChanged(object? sender, RuntimeStatus status)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (_startItem != null)
            {
                _startItem.Enabled = !status.IsListening && !status.ListeningStatus.StartsWith("Starting", StringComparison.OrdinalIgnoreCase);
            }

            if (_stopItem != null)
            {
                _stopItem.Enabled = status.IsListening;
            }

            if (_trayIcon != null)
            {
                _trayIcon.Text = status.IsListening ? "ELTEVIO UVC - Listening" : "ELTEVIO UVC - Stopped";
            }
        });
    }

    private void OnErrorOccurred(object? sender, string error)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (_trayIcon == null)
            {
                return;
            }

            _trayIcon.BalloonTipTitle = "ELTEVIO UVC";
            _trayIcon.BalloonTipText = error.Length > 200 ? error[..200] : error;
            _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
            _trayIcon.ShowBalloonTip(5000);
        });
    }

    private void ExitApplication()
    {
        if (_mainWindow != null)
        {
            _mainWindow.AllowClose = true;
            _mainWindow.Close();
        }

        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }

        if (_controller != null)
        {
            _controller.StatusChanged -= OnStatusChanged;
            _controller.ErrorOccurred -= OnErrorOccurred;
            _controller.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        if (_singleInstanceMutex != null)
        {
            try
            {
                _singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            _singleInstanceMutex.Dispose();
        }

        base.OnExit(e);
    }
}
