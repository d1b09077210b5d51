/*
 * Runs ClipboardTextAction against a fake clipboard whose sequence number only the fake copy
 * sender raises, and checks the result and that the clipboard ends as "earlier" in every case.
 */
namespace Qingyi.Core.Tests;

public sealed class ClipboardTextActionTests
{
    [Theory]
    [InlineData("Mechanical seal", true, true)]
    [InlineData("", true, false)]
    [InlineData("Mechanical seal", false, false)]
    public async Task TryGetTextCopiesTheSelectionAndRestoresTheClipboard(
        string selection, bool copySent, bool success)
    {
        var clipboard = new FakeClipboard();
        var copySender = new FakeCopySender(clipboard, selection, copySent);

        var result = await new ClipboardTextAction(clipboard, copySender).TryGetTextAsync(CancellationToken.None);

        Assert.Equal(success, result.Success);
        Assert.Equal(success ? selection : string.Empty, result.Text);
        Assert.Equal(success, result.Message == string.Empty);
        Assert.Equal("earlier", clipboard.Text);
    }

    private sealed class FakeClipboard : IClipboardGateway
    {
        public string Text { get; set; } = "earlier";

        public uint SequenceNumber { get; set; }

        public ClipboardSnapshot Snapshot() => new(new Dictionary<string, object> { ["text"] = Text });

        public string ReadTextAfterCopy() => Text;

        /// <summary>
        /// Restore leaves the sequence number alone, and the action does not read it after
        /// restoring.
        /// </summary>
        public void Restore(ClipboardSnapshot snapshot) => Text = (string)snapshot.Formats["text"];
    }

    private sealed class FakeCopySender(FakeClipboard clipboard, string selection, bool copySent) : ICopySender
    {
        public bool TrySendCopy()
        {
            if (copySent && selection.Length > 0)
            {
                clipboard.Text = selection;
                clipboard.SequenceNumber++;
            }

            return copySent;
        }
    }
}
