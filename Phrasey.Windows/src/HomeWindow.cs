/*
 * Builds the main WPF window in code. It has a status panel with a progress bar and a retry
 * button, a hotkey-conflict warning, a Ctrl+Shift/Alt+Shift checkbox, two language pickers, a
 * launch-at-login checkbox and a vocabulary button. Every control writes through
 * PhraseyApplication (SavePreferences, RegisterHotkeys, SetLaunchAtLogin, Prepare) and reads its
 * shown state back from app.Preferences. The application pushes state in through Update and
 * SetConflict. OnClosing decides between hiding and really closing by app.Quitting.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Phrasey.Core;

namespace Phrasey.Windows;

/// <summary>
/// The home window: the translator's status, the settings, the hotkeys and the way to the
/// vocabulary. The program keeps one and shows it again, so closing only hides it.
/// </summary>
internal sealed class HomeWindow : Window
{
    private readonly PhraseyApplication app;
    private readonly TextBlock status = UiFactory.Text("", 14);
    private readonly ProgressBar progress = new() { Height = 4, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button retry;
    /// <summary>
    /// Stays collapsed until the application calls SetConflict(true).
    /// </summary>
    private readonly TextBlock conflict = UiFactory.Text("Другая программа уже использует эти сочетания клавиш. Выбери другие ниже.", 14, UiFactory.Warning);
    private readonly TextBlock keys = UiFactory.Text("", 14);
    private readonly CheckBox control = new() { Content = "Сочетания с Ctrl+Shift вместо Alt+Shift", Margin = new Thickness(0, 12, 0, 0) };
    private readonly CheckBox launch = new() { Content = "Запускать Phrasey при входе в Windows", Margin = new Thickness(0, 8, 0, 0) };

    internal HomeWindow(PhraseyApplication app)
    {
        this.app = app;
        UiFactory.Configure(this, "Phrasey", 520);
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        StackPanel body = new() { Margin = new Thickness(28) };

        StackPanel brand = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
        brand.Children.Add(UiFactory.Mascot(48));
        TextBlock title = UiFactory.Text("Phrasey", 26, null, true);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(12, 0, 0, 0);
        brand.Children.Add(title);
        body.Children.Add(brand);

        StackPanel state = new();
        state.Children.Add(status);
        state.Children.Add(progress);
        retry = UiFactory.Button("Повторить загрузку", () => app.Prepare(), true);
        retry.HorizontalAlignment = HorizontalAlignment.Left;
        retry.Margin = new Thickness(0, 12, 0, 0);
        state.Children.Add(retry);
        body.Children.Add(UiFactory.Group(state, 16));

        conflict.Margin = new Thickness(0, 16, 0, 0);
        conflict.Visibility = Visibility.Collapsed;
        body.Children.Add(conflict);

        body.Children.Add(Heading("Сочетания клавиш"));
        body.Children.Add(keys);
        control.IsChecked = app.Preferences.ControlHotkeys;
        // After saving and re-registering, the box is set again from app.Preferences rather than
        // kept as clicked, so it shows the value in effect after both calls. ShowKeys then redraws
        // the key list from that same value.
        control.Click += (_, _) =>
        {
            app.SavePreferences(app.Preferences with { ControlHotkeys = control.IsChecked == true });
            app.RegisterHotkeys();
            control.IsChecked = app.Preferences.ControlHotkeys;
            ShowKeys();
        };
        body.Children.Add(control);

        body.Children.Add(Heading("Языки"));
        // Each picker's change function reads app.Preferences only when a selection is made, so
        // the new record keeps whatever the other language holds at that moment, not at
        // construction.
        body.Children.Add(LanguageChoice("Читаю на языке", app.Preferences.ReadingLanguage, code => app.Preferences with { ReadingLanguage = code }));
        body.Children.Add(LanguageChoice("Пишу на языке", app.Preferences.WritingLanguage, code => app.Preferences with { WritingLanguage = code }));

        body.Children.Add(Heading("Запуск"));
        launch.IsChecked = app.Preferences.LaunchAtLogin;
        // When SetLaunchAtLogin throws, the box goes back to the stored preference and an error
        // dialog shows. On success it keeps the clicked state.
        launch.Click += async (_, _) =>
        {
            try
            {
                await app.SetLaunchAtLogin(launch.IsChecked == true);
            }
            catch
            {
                launch.IsChecked = app.Preferences.LaunchAtLogin;
                UiFactory.Error(this, "Не удалось изменить автозапуск. Попробуй ещё раз.");
            }
        };
        body.Children.Add(launch);

        body.Children.Add(UiFactory.Divider(20));
        Button vocabulary = UiFactory.Button("Мой словарь", () => app.ShowVocabulary(), false);
        vocabulary.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(vocabulary);

        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ShowKeys();
        // Shows the state current at construction, since later changes arrive only through calls
        // to Update.
        Update(app.Preparation);
    }

    internal void Update(Preparation value)
    {
        // Every call first resets to the busy look (visible indeterminate bar, hidden retry, muted
        // text), so each case below sets only what differs.
        progress.Visibility = Visibility.Visible;
        progress.IsIndeterminate = true;
        retry.Visibility = Visibility.Collapsed;
        status.Foreground = UiFactory.Muted;
        switch (value.Phase)
        {
            case "downloading":
                // Integer division gives whole mebibytes rounded down, e.g. Received 5,500,000
                // shows as 5.
                status.Text = $"Загружаю переводчик: {value.Received / 1048576} из {value.Total / 1048576} МБ";
                // With Total at zero or below, the size is unknown, so the bar spins. Otherwise it
                // shows a percentage on the default 0–100 scale, e.g. 52,428,800 of 104,857,600
                // gives 50.
                progress.IsIndeterminate = value.Total <= 0;
                progress.Value = value.Total > 0 ? 100.0 * value.Received / value.Total : 0;
                break;
            case "checking":
                status.Text = "Проверяю файл переводчика…";
                break;
            case "loading":
                status.Text = "Запускаю переводчик…";
                break;
            case "ready":
                status.Text = "Переводчик готов. Выдели текст в любой программе и нажми сочетание клавиш.";
                status.Foreground = UiFactory.Green;
                progress.Visibility = Visibility.Collapsed;
                break;
            // Any phase not listed is treated as a failure: its error text, or a fixed fallback
            // when that is null, with the retry button shown.
            default:
                status.Text = value.Error ?? "Не удалось подготовить переводчик.";
                status.Foreground = UiFactory.Warning;
                progress.Visibility = Visibility.Collapsed;
                retry.Visibility = Visibility.Visible;
                break;
        }
    }

    internal void SetConflict(bool value)
    {
        conflict.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling and hiding keeps this window object for reuse. Only when app.Quitting is true
        // does the close go through.
        if (!app.Quitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void ShowKeys()
    {
        // The modifiers come from the saved preference, not from the checkbox.
        string modifiers = app.Preferences.ControlHotkeys ? "Ctrl+Shift" : "Alt+Shift";
        keys.Text = $"{modifiers}+1 — перевести выделенное на язык чтения\n{modifiers}+2 — перевести на язык письма и заменить выделенное\n{modifiers}+3 — проверить выделенное";
    }

    private static TextBlock Heading(string text)
    {
        TextBlock heading = UiFactory.Text(text, 12, UiFactory.Muted, true);
        heading.Margin = new Thickness(0, 24, 0, 8);
        return heading;
    }

    private StackPanel LanguageChoice(string label, string code, Func<string, Preferences> change)
    {
        // SelectedItem is set here, before the SelectionChanged handler is attached, so the
        // initial selection does not trigger a save.
        ComboBox choice = new() { ItemsSource = Core.Language.All, DisplayMemberPath = "Name", SelectedItem = Core.Language.Find(code), Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        choice.SelectionChanged += (_, _) => app.SavePreferences(change(((Core.Language)choice.SelectedItem).Code));
        StackPanel row = new() { Margin = new Thickness(0, 0, 0, 10) };
        TextBlock caption = UiFactory.Text(label, 13);
        caption.Margin = new Thickness(0, 0, 0, 4);
        row.Children.Add(caption);
        row.Children.Add(choice);
        return row;
    }
}
