/*
 * Runs a single-instance tray program that reads the selected text in another window on a hotkey,
 * translates or proofreads it with a local engine, and shows the result in a popup. Main claims a
 * named mutex, and a later launch only signals the activation event so the running instance shows
 * its home window. Initialize builds preferences, vocabulary, engine, popup, hotkeys and tray,
 * then starts engine preparation. Each hotkey run resets the per-popup fields and takes a new
 * serial value. Every awaited result is dropped once serial has moved, so Dismiss, which bumps
 * serial and cancels both token sources, voids all in-flight work.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Phrasey.Core;
using WinForms = System.Windows.Forms;

namespace Phrasey.Windows;

internal sealed class PhraseyApplication : Application
{
    /// <summary>
    /// Per-user folder for preferences.json, vocabulary.json and the Models directory; Initialize
    /// creates it before anything reads from it.
    /// </summary>
    private readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Phrasey");
    /// <summary>
    /// Cancelled only by Quit; request tokens are linked to it, so quitting also cancels any
    /// running hotkey work and preparation.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly SelectionService selection = new();
    private CancellationTokenSource? request;
    /// <summary>
    /// Linked to request, so dismissing the popup or starting a new hotkey run also cancels a
    /// pending meaning or examples lookup.
    /// </summary>
    private CancellationTokenSource? extraRequest;
    private TranslationEngine? engine;
    private HomeWindow? home;
    private VocabularyWindow? vocabularyWindow;
    private PopupWindow? popup;
    private WinForms.NotifyIcon? tray;
    private Native.Hotkeys? hotkeys;
    private Native.PopupDismissal? dismissal;
    private SelectedText? selected;
    private Translation? translated;
    private UsageExample[] examples = [];
    private string? meaning;
    private bool saved;
    private bool preparing;
    /// <summary>
    /// Generation counter: RunHotkey and Dismiss increment it, and async steps compare their
    /// captured copy against it before touching the popup.
    /// </summary>
    private int serial;
    /// <summary>
    /// Language of the current popup's translation; Save stores it in the vocabulary entry.
    /// </summary>
    private string target = "ru";
    internal Preferences Preferences { get; private set; } = new("ru", "en", false, false);
    internal Preparation Preparation { get; private set; } = new("loading", 0, 0, null);
    internal bool Quitting { get; private set; }
    internal VocabularyStore? Vocabulary { get; private set; }
    private RegisteredWaitHandle? instanceWait;

    [STAThread]
    public static void Main()
    {
        using Mutex mutex = new(true, @"Local\Phrasey.Desktop", out bool first);
        using EventWaitHandle activated = new(false, EventResetMode.AutoReset, @"Local\Phrasey.Activate");
        // Another instance already holds the mutex: wake it through the event and exit without
        // starting a UI.
        if (!first)
        {
            activated.Set();
            return;
        }
        // Closing windows must not end the process, because the program lives in the tray until
        // Quit calls Shutdown.
        PhraseyApplication app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += (_, _) => app.Initialize(activated);
        app.Run();
        // Reached after Run returns; the mutex is still owned by this thread, which created it
        // with initial ownership.
        mutex.ReleaseMutex();
    }

    private async void Initialize(EventWaitHandle activated)
    {
        try
        {
            UiFactory.Initialize();
            Directory.CreateDirectory(data);
            Preferences = Preferences.Load(Path.Combine(data, "preferences.json"));
            // The system startup setting overrides the saved value; if reading it fails, startup
            // continues with the option off.
            try
            {
                Preferences = Preferences with { LaunchAtLogin = await StartupIntegration.ReadEnabledAsync() };
            }
            catch
            {
                Preferences = Preferences with { LaunchAtLogin = false };
            }
            Vocabulary = new VocabularyStore(Path.Combine(data, "vocabulary.json"));
            engine = new TranslationEngine(
                Path.Combine(data, "Models", "Qwen3-4B-Instruct-2507"),
                new LlamaSession(Path.Combine(AppContext.BaseDirectory, "Runtime", "llama-server.exe"), Native.AttachRuntime));
            // Progress is raised while PrepareAsync runs inside Task.Run, so updates are
            // marshalled to the UI thread before the state and home window change.
            engine.Progress += value => Dispatcher.BeginInvoke(() =>
            {
                Preparation = value;
                home?.Update(value);
            });
            popup = new PopupWindow(Dismiss)
            {
                CopyRequested = Copy,
                SaveRequested = () => Save(),
                MeaningRequested = () => _ = LoadExtra(false),
                ExamplesRequested = () => _ = LoadExtra(true)
            };
            // The hotkey id becomes the RunHotkey mode: 2 translates into the writing language and
            // replaces the selection, 3 proofreads, any other value translates into the reading
            // language.
            hotkeys = new Native.Hotkeys(id => _ = RunHotkey(id));
            tray = new WinForms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
                Text = "Phrasey",
                Visible = true
            };
            WinForms.ContextMenuStrip menu = new();
            // Menu clicks arrive through WinForms, so each action is queued on the WPF dispatcher.
            menu.Items.Add("Phrasey", null, (_, _) => Dispatcher.BeginInvoke(ShowHome));
            menu.Items.Add("Мой словарь", null, (_, _) => Dispatcher.BeginInvoke(ShowVocabulary));
            menu.Items.Add(new WinForms.ToolStripSeparator());
            menu.Items.Add("Выйти", null, (_, _) => Dispatcher.BeginInvoke(Quit));
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (_, _) => Dispatcher.BeginInvoke(ShowHome);
            // Registered as repeating (executeOnlyOnce false), so every signal from a later launch
            // on the auto-reset event shows home again.
            instanceWait = ThreadPool.RegisterWaitForSingleObject(activated, (_, _) => Dispatcher.BeginInvoke(ShowHome), null, Timeout.Infinite, false);
            RegisterHotkeys();
            // With --background the program starts in the tray only.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--background") < 0)
            {
                ShowHome();
            }
            Prepare();
        }
        catch (Exception error)
        {
            MessageBox.Show(
                "Phrasey не смог запуститься: " + error.Message,
                "Phrasey",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown(1);
        }
    }

    /// <summary>
    /// On a hotkey conflict with no home window yet, home is opened so the conflict is visible;
    /// ShowHome creates it, then the flag is set.
    /// </summary>
    internal void RegisterHotkeys()
    {
        bool registered = hotkeys!.Register(Preferences.ControlHotkeys);
        home?.SetConflict(!registered);
        if (!registered && home is null)
        {
            ShowHome();
            home?.SetConflict(true);
        }
    }

    /// <summary>
    /// Preferences change in memory only after the file write succeeds, so a failed save keeps the
    /// previous values.
    /// </summary>
    internal void SavePreferences(Preferences value)
    {
        try
        {
            value.Save(Path.Combine(data, "preferences.json"));
            Preferences = value;
        }
        catch
        {
            UiFactory.Error(home, "Не удалось сохранить настройки. Проверь свободное место на диске.");
        }
    }

    /// <summary>
    /// If changing the system setting throws, nothing is saved and the exception reaches the
    /// caller.
    /// </summary>
    internal async Task SetLaunchAtLogin(bool enabled)
    {
        await StartupIntegration.SetEnabledAsync(enabled);
        SavePreferences(Preferences with { LaunchAtLogin = enabled });
    }

    /// <summary>
    /// The home window is created once and then only hidden and shown; the vocabulary window is
    /// hidden so only one of the two is up.
    /// </summary>
    internal void ShowHome()
    {
        vocabularyWindow?.Hide();
        home ??= new HomeWindow(this);
        home.Show();
        home.Activate();
    }

    /// <summary>
    /// The reference is cleared when the window closes, so the next call builds a fresh window
    /// instead of showing a closed one.
    /// </summary>
    internal void ShowVocabulary()
    {
        Dismiss();
        home?.Hide();
        if (vocabularyWindow is null)
        {
            vocabularyWindow = new VocabularyWindow(this);
            vocabularyWindow.Closed += (_, _) => vocabularyWindow = null;
        }
        vocabularyWindow.Refresh();
        vocabularyWindow.Show();
        vocabularyWindow.Activate();
    }

    /// <summary>
    /// The preparing flag stops a second call, such as a retry, from starting a parallel
    /// preparation, and a ready engine is skipped. A cancellation from Quit is silent; any other
    /// error becomes a failed state with a friendly message.
    /// </summary>
    internal async void Prepare()
    {
        if (preparing || engine!.Ready)
        {
            return;
        }
        preparing = true;
        try
        {
            await Task.Run(() => engine.PrepareAsync(lifetime.Token));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Preparation = new Preparation("failed", 0, 0, Friendly(error));
            home?.Update(Preparation);
        }
        finally
        {
            preparing = false;
        }
    }

    private async Task RunHotkey(int mode)
    {
        if (Quitting)
        {
            return;
        }
        // Taken before the popup appears and can change focus, so the selection is read from the
        // window the user was in.
        var origin = Native.GetForegroundWindow();
        Dismiss();
        // Dismiss has already bumped serial, so with serial at 4 it becomes 5 and this run owns 6.
        int version = ++serial;
        request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        CancellationToken cancellation = request.Token;
        selected = null;
        translated = null;
        meaning = null;
        examples = [];
        saved = false;
        target = mode == 2 ? Preferences.WritingLanguage : Preferences.ReadingLanguage;
        popup!.Begin(mode == 3 ? "Проверяю выделенное…" : "Читаю выделенное…");
        dismissal = new Native.PopupDismissal(() => popup!.VisibleHandle, () => Dispatcher.BeginInvoke(Dismiss));
        // Lets the popup render its first notice before the selection read starts.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            SelectedText input = await selection.ReadAsync(origin, cancellation);
            // A newer hotkey run or a dismissal happened during the read; this run must not touch
            // the popup.
            if (version != serial)
            {
                return;
            }
            selected = input;
            popup.SetSource(input.Text);
            popup.Notice(engine!.Ready ? "Перевожу…" : "Готовлю переводчик…");
            if (mode == 3)
            {
                Correction correction = await Task.Run(() => engine.ProofreadAsync(input.Text, Preferences.ReadingLanguage, cancellation));
                if (version != serial)
                {
                    return;
                }
                // The correction is written back only when the user asks. translated holds the
                // corrected text so Copy and Save work on it.
                popup.ShowCorrection(correction, () => _ = Apply(input, correction.Corrected, version, cancellation));
                translated = new Translation(correction.Corrected, "en");
            }
            else
            {
                Translation result = await Task.Run(() => engine.TranslateAsync(input.Text, target, input.Context, cancellation));
                if (version != serial)
                {
                    return;
                }
                translated = result;
                popup.ShowTranslation(result.Text, target, mode == 2);
                // Writing mode replaces the selection right away, without waiting for a click.
                if (mode == 2)
                {
                    await Apply(input, result.Text, version, cancellation);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (version == serial)
            {
                popup.ShowFailure(Friendly(error));
            }
        }
    }

    /// <summary>
    /// On a successful replace the popup closes. Otherwise the user is asked to check the field and
    /// copy the text by hand.
    /// </summary>
    private async Task Apply(SelectedText input, string text, int version, CancellationToken cancellation)
    {
        try
        {
            popup!.Notice("Заменяю выделенное…");
            bool replaced = await selection.ReplaceAsync(input, text, cancellation);
            if (version != serial)
            {
                return;
            }
            if (replaced)
            {
                Dismiss();
            }
            else
            {
                popup.Notice("Проверь текст в поле. Если он не изменился, скопируй перевод кнопкой сверху.");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (version == serial)
            {
                popup!.ShowFailure(Friendly(error));
            }
        }
    }

    private async Task LoadExtra(bool showExamples)
    {
        // Needs a finished result and a live request; after Dismiss, request is null, so nothing
        // runs.
        if (selected is null || translated is null || request is null)
        {
            return;
        }
        // Only one extra lookup at a time: asking for examples cancels a pending meaning lookup
        // and the reverse.
        extraRequest?.Cancel();
        extraRequest?.Dispose();
        extraRequest = CancellationTokenSource.CreateLinkedTokenSource(request.Token);
        CancellationToken cancellation = extraRequest.Token;
        int version = serial;
        SelectedText input = selected;
        string native = Preferences.ReadingLanguage;
        popup!.ExtraLoading(showExamples ? "Подбираю три примера…" : "Разбираю смысл…");
        try
        {
            if (showExamples)
            {
                UsageExample[] result = await Task.Run(() => engine!.ExamplesAsync(input.Text, input.Context, native, cancellation));
                if (version != serial || cancellation.IsCancellationRequested)
                {
                    return;
                }
                examples = result;
                popup.Examples(result);
            }
            else
            {
                string result = await Task.Run(() => engine!.ExplainAsync(input.Text, input.Context, native, cancellation));
                if (version != serial || cancellation.IsCancellationRequested)
                {
                    return;
                }
                meaning = result;
                popup.Meaning(result);
            }
            // If the entry was already saved, it is saved again with updating set, so the
            // vocabulary picks up the new meaning or examples without a second notice.
            if (saved)
            {
                Save(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (version == serial && !cancellation.IsCancellationRequested)
            {
                // The retry action repeats the same kind of lookup.
                popup.ExtraFailure(Friendly(error), () => _ = LoadExtra(showExamples));
            }
        }
    }

    private void Copy()
    {
        if (translated is null)
        {
            return;
        }
        try
        {
            Clipboard.SetText(translated.Text);
            popup!.Notice("Перевод скопирован");
        }
        catch
        {
            popup!.Notice("Буфер обмена сейчас занят. Попробуй ещё раз.");
        }
    }

    /// <summary>
    /// Builds the entry from the current selection, translation, target, meaning and examples.
    /// updating suppresses the notice when LoadExtra re-saves.
    /// </summary>
    private void Save(bool updating = false)
    {
        if (selected is null || translated is null)
        {
            return;
        }
        try
        {
            Vocabulary!.Save(VocabularyEntry.Create(selected.Text, translated.Text, translated.SourceLanguage, target, selected.Context, meaning, examples));
            saved = true;
            popup!.Saved(true);
            if (!updating)
            {
                popup.Notice("Сохранено в словарь");
            }
            vocabularyWindow?.Refresh();
        }
        catch (Exception error)
        {
            popup!.Notice(Friendly(error));
        }
    }

    private void Dismiss()
    {
        // Bumping serial first makes every pending continuation see a stale version. Cancel comes
        // before Dispose so running tasks observe the cancellation.
        serial++;
        request?.Cancel();
        extraRequest?.Cancel();
        request?.Dispose();
        extraRequest?.Dispose();
        request = null;
        extraRequest = null;
        dismissal?.Dispose();
        dismissal = null;
        popup?.Hide();
    }

    /// <summary>
    /// IOException messages are shown as they are; download failures get a retry hint; everything
    /// else gets a generic message.
    /// </summary>
    private static string Friendly(Exception error) =>
        error switch
        {
            IOException => error.Message,
            HttpRequestException => "Не удалось загрузить переводчик. Проверь интернет и нажми «Повторить загрузку».",
            UnauthorizedAccessException => "Не удалось сохранить данные Phrasey. Проверь доступ к папке и свободное место.",
            _ => "Не получилось завершить действие. Попробуй ещё раз."
        };

    private void Quit()
    {
        // Guarded because the tray menu and session end can both call Quit.
        if (Quitting)
        {
            return;
        }
        Quitting = true;
        Dismiss();
        // Stops preparation and any linked request before the engine that serves them is disposed.
        lifetime.Cancel();
        instanceWait?.Unregister(null);
        hotkeys?.Dispose();
        // Hidden before disposal so the icon leaves the notification area.
        tray?.Visible = false;
        tray?.Dispose();
        Native.CloseJobs();
        engine?.Dispose();
        // Ends Run, which lets Main release the mutex.
        Shutdown();
    }

    /// <summary>
    /// With explicit shutdown mode, logoff would not otherwise run this cleanup.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        Quit();
        base.OnSessionEnding(e);
    }
}
