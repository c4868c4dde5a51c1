/*
 * Reads the text selected in another application's foreground window and can later paste a
 * replacement over it. ReadAsync first tries UI Automation on a worker thread, which captures the
 * focused element's selection, paragraph, value and selection offset. If that yields no selection,
 * it plants a unique marker on the clipboard, sends Ctrl+C and polls for the target's copy.
 * ReplaceAsync re-reads the selection, checks that window, focus, process, text and automation
 * identity still match, and pastes with Ctrl+V. Where a value and offset were captured, it
 * compares the new value against the expected splice.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Phrasey.Windows;

/// <summary>
/// The instance holds the semaphore and the pending UIA task, and both are shared by every call on
/// that instance.
/// </summary>
internal sealed class SelectionService
{
    /// <summary>
    /// Count 1 serializes ReadAsync and ReplaceAsync, so the clipboard writes and synthesized
    /// chords of two calls never interleave.
    /// </summary>
    private readonly SemaphoreSlim clipboard = new(1, 1);

    // At most one UIA request is in flight. A startup-switch or timed-out provider
    // cannot become tens of abandoned COM calls; later reads reuse that attempt.
    private Task<AutomationInfo?>? pendingAutomation;
    /// <summary>
    /// A completed task is replaced, so a finished result is never served twice. On timeout the
    /// task keeps running while this call returns null, and cancellation surfaces as an exception
    /// from WaitAsync.
    /// </summary>
    private async Task<AutomationInfo?> AutomationAsync(CancellationToken cancellation)
    {
        if (pendingAutomation == null || pendingAutomation.IsCompleted)
            pendingAutomation = Task.Run(CaptureAutomation);
        try { return await pendingAutomation.WaitAsync(TimeSpan.FromMilliseconds(300), cancellation); }
        catch (TimeoutException) { return null; }
    }

    /// <summary>
    /// Runs on a thread-pool thread, and any exception becomes null.
    /// </summary>
    private static AutomationInfo? CaptureAutomation()
    {
        try
        {
            var origin = Native.GetForegroundWindow();
            var focused = System.Windows.Automation.AutomationElement.FocusedElement;
            Native.GetWindowThreadProcessId(origin, out var originProcess);
            // A focused element from a process other than the foreground window's is discarded, so
            // automation data only ever describes the hotkey's target.
            if (focused.Current.ProcessId != originProcess) return null;
            // Many applications do not set KeyboardFocus to the selected text container.
            // Bind to the focused element's native top-level window instead.
            var element = focused;
            var matches = false;
            // Climbs at most 24 control-view ancestors, and the first element with a native handle
            // decides the match. If none is found, matches stays false and the capture is dropped.
            for (var depth = 0; depth < 24 && element != null; depth++)
            {
                var native = new IntPtr(element.Current.NativeWindowHandle);
                if (native != IntPtr.Zero)
                {
                    matches = Native.GetAncestor(native, 2) == origin;
                    break;
                }
                element = System.Windows.Automation.TreeWalker.ControlViewWalker.GetParent(element);
            }
            if (!matches) return null;
            // A runtime id of [42, 7, 3] becomes "42.7.3", and ReplaceAsync compares these strings
            // to notice that the focused element was swapped.
            var runtimeId = string.Join(".", focused.GetRuntimeId());
            // Password fields return only the window and id, and no text is read.
            if (focused.Current.IsPassword) return new AutomationInfo(origin, runtimeId, true,
                null, null, null, null, null);
            string? selected = null, expanded = null, value = null;
            int? valueStart = null; bool? readOnly = null;
            if (focused.TryGetCurrentPattern(System.Windows.Automation.ValuePattern.Pattern, out var vp))
            {
                var valuePattern = (System.Windows.Automation.ValuePattern)vp;
                readOnly = valuePattern.Current.IsReadOnly;
                var current = valuePattern.Current.Value!;
                // If an overlong value is dropped, value stays null, which later disables both the
                // offset and the paste confirmation.
                if (current.Length <= 10_000) value = current;  // UIA value readback is bounded too
            }
            if (focused.TryGetCurrentPattern(System.Windows.Automation.TextPattern.Pattern, out var tp))
            {
                var textPattern = (System.Windows.Automation.TextPattern)tp;
                var ranges = textPattern.GetSelection();
                // Zero or several selection ranges leave selected null, and ReadOwnedAsync then
                // falls back to the clipboard.
                if (ranges.Length == 1)
                {
                    var range = ranges[0];
                    // Reading one character past the limit makes an oversized selection show up as
                    // length 10,001, so ReadOwnedAsync can reject it.
                    selected = range.GetText(10_001);
                    var paragraph = range.Clone();
                    paragraph.ExpandToEnclosingUnit(System.Windows.Automation.Text.TextUnit.Paragraph);
                    // The paragraph is kept only if it is at most 1,200 characters, differs from
                    // the trimmed selection and contains the selection verbatim. Selecting "cat"
                    // in "The cat sat." yields "The cat sat.".
                    var sentence = paragraph.GetText(1_201).Trim();
                    if (sentence.Length <= 1_200 && sentence != selected.Trim() &&
                        sentence.Contains(selected, StringComparison.Ordinal)) expanded = sentence;
                    // The ValuePattern's read-only flag wins, and the text attribute only fills it
                    // when unset. Non-bool attribute results are ignored.
                    if (range.GetAttributeValue(System.Windows.Automation.TextPattern.IsReadOnlyAttribute)
                        is bool textReadOnly) readOnly ??= textReadOnly;
                    if (value != null)
                    {
                        // The prefix spans from the document start to the selection start, so its
                        // length is the selection's offset. With value "Hello world" and selection
                        // "world", before is "Hello " and valueStart becomes 6.
                        var prefix = textPattern.DocumentRange.Clone();
                        prefix.MoveEndpointByRange(System.Windows.Automation.Text.TextPatternRangeEndpoint.End, range,
                            System.Windows.Automation.Text.TextPatternRangeEndpoint.Start);
                        var before = prefix.GetText(10_001);
                        if (before.Length <= value.Length &&
                            before.Length + selected.Length <= value.Length &&
                            value.Substring(before.Length, selected.Length) == selected)
                            valueStart = before.Length;
                    }
                }
            }
            // Foreground is re-checked after the slow UIA calls.
            return origin == Native.GetForegroundWindow()
                ? new AutomationInfo(origin, runtimeId, false, selected, expanded, value, valueStart, readOnly) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Holds the semaphore for the whole read, including any clipboard round trip.
    /// </summary>
    internal async Task<SelectedText> ReadAsync(IntPtr origin, CancellationToken cancellation)
    {
        await clipboard.WaitAsync(cancellation);
        try { return await ReadOwnedAsync(origin, cancellation); }
        finally { clipboard.Release(); }
    }

    private async Task<SelectedText> ReadOwnedAsync(IntPtr origin, CancellationToken cancellation)
    {
        // Fails at once if the hotkey's target window has already lost the foreground.
        if (origin == IntPtr.Zero || Native.GetForegroundWindow() != origin)
            throw Changed();
        Native.GetWindowThreadProcessId(origin, out var originProcess);
        if (originProcess == (uint)Environment.ProcessId)
            throw new IOException("Сначала выдели слово или предложение в другом приложении.");
        // The foreground window is not the input target for RDP, kiosks, remote
        // desktops, virtual machines, or many games. Use only its focused control.
        var focus = Native.FocusOf(origin);
        if (Native.IsPasswordControl(focus))
            throw new IOException("Это поле пароля. Выбери обычный текст.");
        // May return null, either on the 300 ms timeout or when nothing matched; every later use
        // is null-tolerant.
        var automation = await AutomationAsync(cancellation);
        if (automation?.Password ?? false)
            throw new IOException("Это поле пароля. Выбери обычный текст.");
        // The modifier wait can last up to 750 ms, hence the repeated foreground and focus check.
        await ReleaseModifiers(cancellation);
        if (Native.GetForegroundWindow() != origin ||
            Native.FocusOf(origin) != focus) throw Changed();
        // This path sends no keystroke and leaves the clipboard untouched.
        if (automation?.Window == origin && !string.IsNullOrWhiteSpace(automation.Selected))
        {
            // Reject oversized selections before translation work starts.
            // Clipboard capture bounds oversized text already copied to the clipboard.
            if (automation.Selected.Length > 10_000) throw new IOException("Выдели фрагмент до 10 000 символов.");
            return new SelectedText(origin, focus, originProcess, automation.Selected, automation);
        }
        // The snapshot runs before anything is written, so an unsupported format aborts with the
        // clipboard unchanged.
        var original = SnapshotClipboard();
        uint? owned = null;
        try
        {
            // A fresh GUID marker lets the loop tell "nothing was copied" apart from real text.
            var marker = "Phrasey-selection-" + Guid.NewGuid();
            Clipboard.SetText(marker);
            // Any sequence change after this point is attributed to the target's copy.
            owned = Native.GetClipboardSequenceNumber();
            // 0x43 is the virtual-key code of C.
            Native.Chord(0x43);
            // Polls every 20 ms for up to 700 ms.
            var deadline = Environment.TickCount64 + 700;
            while (Environment.TickCount64 < deadline)
            {
                await Task.Delay(20, cancellation);
                var sequence = Native.GetClipboardSequenceNumber();
                if (sequence != owned)
                {
                    var owner = Native.GetClipboardOwner();
                    Native.GetWindowThreadProcessId(owner, out var ownerProcess);
                    // A clipboard owner in another process means a foreign writer. Clearing owned
                    // makes the finally skip restoring, so that writer's data is not overwritten.
                    // An IntPtr.Zero owner is accepted.
                    if (owner != IntPtr.Zero && ownerProcess != originProcess)
                    {
                        owned = null; throw Changed();
                    }
                    // Tracks the target's write, so restore only fires while the clipboard still
                    // holds that copy.
                    owned = sequence;
                    // Breaking out of the loop lands in the "select first" error below, as does a
                    // timeout.
                    if (!Clipboard.ContainsText()) break;
                    var text = Clipboard.GetText();
                    if (text == marker || string.IsNullOrWhiteSpace(text)) break;
                    if (text.Length > 10_000) throw new IOException("Выдели фрагмент до 10 000 символов.");
                    if (Native.GetForegroundWindow() != origin ||
                        Native.FocusOf(origin) != focus) throw Changed();
                    if (automation?.Window != origin ||
                        automation.Selected != text) automation = null;  // a different fragment must not borrow a stale range
                    return new SelectedText(origin, focus, originProcess, text, automation);
                }
            }
            throw new IOException("Сначала выдели слово или предложение в другом приложении.");
        }
        finally { if (owned.HasValue) RestoreClipboard(original, owned); }
    }

    /// <summary>
    /// Copies every format eagerly so the data outlives later clipboard writes. Any unsupported
    /// type aborts the whole operation, and an empty clipboard yields an empty object that restore
    /// turns into Clear.
    /// </summary>
    private static DataObject SnapshotClipboard()
    {
        var result = new DataObject(); var data = Clipboard.GetDataObject();
        if (data == null) return result;  // genuinely empty: restore by clearing
        foreach (var format in data.GetFormats(false))
        {
            var value = data.GetData(format, false);
            if (value == null) continue;
            object clone = value switch
            {
                string text => text,
                string[] files => files.ToArray(),
                byte[] bytes => bytes.ToArray(),
                MemoryStream stream => new MemoryStream(stream.ToArray()),
                System.Windows.Media.Imaging.BitmapSource bitmap => bitmap.Clone(),
                System.Drawing.Bitmap bitmap => bitmap.Clone(),
                _ when value.GetType().IsPrimitive => value,
                _ => throw new IOException("Не удалось сохранить буфер обмена. Попробуй скопировать выделенную фразу вручную и повторить.")
            };
            result.SetData(format, clone, false);
        }
        return result;
    }

    /// <summary>
    /// Restores only when the sequence number still equals the last write this service knew of. A
    /// busy clipboard is left as is.
    /// </summary>
    private static void RestoreClipboard(DataObject data, uint? owned)
    {
        if (owned == null || Native.GetClipboardSequenceNumber() != owned.Value) return;
        try
        {
            if (data.GetFormats(false).Length == 0) Clipboard.Clear();
            else Clipboard.SetDataObject(data, true);
        }
        catch (ExternalException) { }
    }

    // Waits until Shift, Ctrl and Alt are released before synthesized input is sent.
    private static async Task ReleaseModifiers(CancellationToken cancellation)
    {
        // 750 ms budget, polled every 15 ms; the 0x8000 bit reports a key currently held down.
        var deadline = Environment.TickCount64 + 750;
        while (new int[] { 0x10, 0x11, 0x12 }.Any(key => (Native.GetAsyncKeyState(key) & 0x8000) != 0))
        {
            if (Environment.TickCount64 >= deadline)
                throw new IOException("Отпусти клавиши и повтори сочетание.");
            await Task.Delay(15, cancellation);
        }
    }

    /// <summary>
    /// Returns true only when automation confirms the paste, and false when the paste was sent but
    /// cannot be checked. It throws on any detected change or a mismatching value.
    /// </summary>
    internal async Task<bool> ReplaceAsync(SelectedText original, string replacement, CancellationToken cancellation)
    {
        await clipboard.WaitAsync(cancellation);
        // Exclusive access is retained across the focus re-read. Otherwise a
        // check-then-send window lets another fragment own Ctrl+V before the paste.
        try {
        // The re-read may itself do a Ctrl+C round trip, all inside the held semaphore.
        var fresh = await ReadOwnedAsync(original.Window, cancellation);
        if (fresh.Text != original.Text || fresh.Focus != original.Focus ||
            fresh.Process != original.Process) throw Changed();
        var before = original.Automation; var current = fresh.Automation;
        // Each field is compared only when both snapshots know it.
        if (before != null && current != null && (before.RuntimeId != current.RuntimeId ||
            (before.Start.HasValue && current.Start.HasValue &&
             before.Start != current.Start) || (before.Value != null && current.Value != null &&
             before.Value != current.Value))) throw Changed();
        if (current?.ReadOnly == true)
            throw new IOException("В этом месте текст нельзя заменить. Перевод можно скопировать.");
        var previous = SnapshotClipboard();
        uint? owned = null;
        try
        {
            if (Native.GetForegroundWindow() != original.Window ||
                Native.FocusOf(original.Window) != original.Focus) throw Changed();
            // The focus re-read itself can take the 300 ms UIA allowance. Paste the
            // clipboard that was proved immediately before synthesized input to minimize
            // the unavoidable focus TOCTOU window.
            Clipboard.SetText(replacement);
            // If SetText throws, owned stays null and nothing is restored.
            owned = Native.GetClipboardSequenceNumber();
            // 0x56 is the virtual-key code of V.
            Native.Chord(0x56);
            await Task.Delay(200, cancellation);
            // Confirmation needs both the pre-paste value and the offset.
            if (before?.Value == null || before.Start == null) return false;
            // A capture still pending from the re-read started before the paste and would read the
            // old value, so it leaves the paste unconfirmed instead of serving the check.
            if (pendingAutomation?.IsCompleted == false) return false;
            // With value "Hello world", start 6, text "world" and replacement "there", expected is
            // "Hello there". A null readback returns false.
            var after = (await AutomationAsync(cancellation))?.Value;
            var expected = before.Value[..before.Start.Value] + replacement +
                before.Value[(before.Start.Value + original.Text.Length)..];
            if (after != null && after != expected) throw new IOException("Перевод готов, но вставку не удалось подтвердить. Его можно скопировать.");
            return after == expected;
        }
        finally { RestoreClipboard(previous, owned); }
        }
        finally { clipboard.Release(); }
    }

    /// <summary>
    /// Shared by every path that detects moved focus, window, selection or clipboard ownership.
    /// </summary>
    private static IOException Changed() => new("Выделение изменилось. Перевод готов — его можно скопировать.");
}
