/*
 * Saves the clipboard's contents and sequence number, asks the copy sender to copy, then polls
 * every 20 ms for up to one second until the number changes and reads the new text. Each of these
 * gives a failure result: a copy that cannot be sent, no change before the deadline, or blank
 * text. The finally block puts the old contents back on every path, cancellation included.
 */
namespace Qingyi.Core;

/// <summary>模拟复制取得用户选中的文本，结束后恢复原剪贴板内容。</summary>
public sealed class ClipboardTextAction : TextAction
{
    private static readonly TimeSpan CopyTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(20);

    private readonly IClipboardGateway _clipboard;
    private readonly ICopySender _copySender;

    public ClipboardTextAction(IClipboardGateway clipboard, ICopySender copySender)
    {
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _copySender = copySender ?? throw new ArgumentNullException(nameof(copySender));
    }

    public async Task<TextActionResult> TryGetTextAsync(CancellationToken cancellationToken)
    {
        var snapshot = _clipboard.Snapshot();
        try
        {
            var sequenceNumber = _clipboard.SequenceNumber;
            if (!_copySender.TrySendCopy())
            {
                return new TextActionResult(false, string.Empty, "无法发送复制命令，请重试。");
            }

            var deadline = DateTime.UtcNow + CopyTimeout;
            while (_clipboard.SequenceNumber == sequenceNumber && DateTime.UtcNow < deadline)
            {
                await Task.Delay(PollInterval, cancellationToken);
            }

            // This is checked again because the loop can end on the deadline, and then the
            // clipboard still holds the user's old text.
            var text = _clipboard.SequenceNumber == sequenceNumber
                ? string.Empty
                : _clipboard.ReadTextAfterCopy();
            return string.IsNullOrWhiteSpace(text)
                ? new TextActionResult(false, string.Empty, "没有取到选中的文本，请先选中文字。")
                : new TextActionResult(true, text, string.Empty);
        }
        finally
        {
            _clipboard.Restore(snapshot);
        }
    }
}
