/*
 * Declares clipboard snapshot, sequence number, read-after-copy and restore access, plus a copy
 * sender reporting success.
 */
namespace Qingyi.Core;

public interface IClipboardGateway
{
    ClipboardSnapshot Snapshot();
    uint SequenceNumber { get; }
    string ReadTextAfterCopy();
    void Restore(ClipboardSnapshot snapshot);
}

public interface ICopySender
{
    bool TrySendCopy();
}
