/*
 * These tests run UniversalVoiceCommandController against a random temporary folder, covering
 * settings persistence and the missing-speech-model error. Each test instance gets its own folder
 * path. Dispose removes the folder if any test created it.
 */
using System.IO;
using UniversalVoiceCommand.Models;
using UniversalVoiceCommand.Services;

namespace UniversalVoiceCommand.Tests;

public sealed class ControllerTests : IDisposable
{
    /// <summary>
    /// The path is only chosen here and is not created, so each test starts with an empty,
    /// nonexistent folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    [Fact]
    public async Task Settings_AreWrittenOnFirstStart_AndSavedValuesAreReadBack()
    {
        var controller = new UniversalVoiceCommandController(_folder);
        await controller.InitializeAsync();
        Assert.True(File.Exists(controller.ConfigPath));

        // The saved values are written to the JSON file, and a second controller over the same
        // folder reads them back. The file is expected to store the enum by name, not by number.
        // The application list is expected to hold exactly as many rules as the defaults.
        controller.Config.CooldownMs = 1234;
        controller.Config.UnknownAppFallback = UnknownAppFallback.UiAutomationOnly;
        await controller.SaveConfigAsync(controller.Config, false);
        var second = new UniversalVoiceCommandController(_folder);
        await second.InitializeAsync();

        Assert.Contains("\"UiAutomationOnly\"", File.ReadAllText(second.ConfigPath));
        Assert.Equal((1234, UnknownAppFallback.UiAutomationOnly), (second.Config.CooldownMs, second.Config.UnknownAppFallback));
        Assert.Equal(VoiceCommandDefaults.DefaultApplications().Count, second.Config.Applications.Count);
    }

    [Fact]
    public async Task MalformedSettings_MakeInitializeThrow()
    {
        // The folder is created by hand because File.WriteAllText needs it, and InitializeAsync
        // has not run yet.
        Directory.CreateDirectory(_folder);
        var controller = new UniversalVoiceCommandController(_folder);
        File.WriteAllText(controller.ConfigPath, "{ \"CooldownMs\": ");

        await Assert.ThrowsAnyAsync<Exception>(controller.InitializeAsync);
    }

    [Fact]
    public async Task StartListening_WithoutTheSpeechModel_ThrowsNamingItAndStops()
    {
        // InitializeAsync is not called here, so the path is set on the controller's starting
        // Config.
        var controller = new UniversalVoiceCommandController(_folder);
        controller.Config.SpeechModelPath = Path.Combine(_folder, "missing-model");

        var error = await Assert.ThrowsAsync<DirectoryNotFoundException>(controller.StartListeningAsync);

        Assert.Contains("missing-model", error.Message);
        Assert.Equal((false, "Stopped"), (controller.Status.IsListening, controller.Status.ListeningStatus));
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }
}
