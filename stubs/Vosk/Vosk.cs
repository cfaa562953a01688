// Stand-in for the Vosk speech recogniser, which no package source here serves. It holds only the
// members UniversalVoiceCommandController calls and cannot recognise speech: it takes the audio
// and never reports a final result.
namespace Vosk;

public sealed class Model : IDisposable
{
    public Model(string modelPath)
    {
    }

    public void Dispose()
    {
    }
}

public sealed class VoskRecognizer : IDisposable
{
    public VoskRecognizer(Model model, float sampleRate, string grammar)
    {
    }

    public void SetWords(bool words)
    {
    }

    public bool AcceptWaveform(byte[] data, int length) => false;

    public string Result() => """{"text" : ""}""";

    public void Dispose()
    {
    }
}
