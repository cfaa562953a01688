using System.IO;
using System.Text.Json;

namespace UniversalVoiceCommand.Services;

/// <summary>
/// Appends one JSON line per event to a file named after the local date, one write at a time.
/// </summary>
public sealed class StructuredLogger
{
    private readonly string _directory;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public StructuredLogger(string directory)
    {
        _directory = directory;
    }

    public async Task WriteAsync(string eventType, object data, CancellationToken cancellationToken)
    {
        var line = JsonSerializer.Serialize(new { timestamp = DateTimeOffset.Now, @event = eventType, data }) + Environment.NewLine;
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, $"{DateTime.Now:yyyy-MM-dd}.jsonl");
            await File.AppendAllTextAsync(path, line, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
