// Stand-in for the Windows clipboard that the desktop program wraps: formats held in memory,
// with a sequence number that changes on every write, as the OS clipboard's does.
using Qingyi.Core;

namespace Qingyi.Stubs;

public sealed class InMemoryClipboard : IClipboardGateway
{
    private const string TextFormat = "UnicodeText";

    private readonly Dictionary<string, object> _formats = [];

    public uint SequenceNumber { get; private set; }

    public void SetText(string text)
    {
        _formats.Clear();
        _formats[TextFormat] = text;
        SequenceNumber++;
    }

    public ClipboardSnapshot Snapshot() => new(new Dictionary<string, object>(_formats));

    public string ReadTextAfterCopy() =>
        _formats.TryGetValue(TextFormat, out var text) ? (string)text : string.Empty;

    public void Restore(ClipboardSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _formats.Clear();
        foreach (var (format, data) in snapshot.Formats)
        {
            _formats[format] = data;
        }

        SequenceNumber++;
    }
}
