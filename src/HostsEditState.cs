/*
 * Tracks the last accepted hosts text. Any differing text is dirty, and a reload is allowed only
 * when the text is clean or discarding is requested.
 */
namespace FennoRio.TcpTweaker;

// Unsaved-changes state of the hosts-file editor.
public sealed class HostsEditState
{
    public string SavedText { get; private set; } = "";
    public bool IsDirty(string text) => text != SavedText;
    public bool CanReload(string text, bool discard) => discard || !IsDirty(text);
    public void Accept(string text) => SavedText = text;
}
