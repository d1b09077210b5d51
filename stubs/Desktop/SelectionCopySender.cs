// Stand-in for the Ctrl+C keystroke that the desktop program sends to the foreground window:
// it puts the given selected text on the clipboard stand-in; with nothing selected it changes nothing.
using Qingyi.Core;

namespace Qingyi.Stubs;

public sealed class SelectionCopySender : ICopySender
{
    private readonly InMemoryClipboard _clipboard;
    private readonly string _selectedText;

    public SelectionCopySender(InMemoryClipboard clipboard, string selectedText)
    {
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _selectedText = selectedText ?? throw new ArgumentNullException(nameof(selectedText));
    }

    public bool TrySendCopy()
    {
        if (_selectedText.Length > 0)
        {
            _clipboard.SetText(_selectedText);
        }

        return true;
    }
}
