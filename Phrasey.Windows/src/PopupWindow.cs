using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Phrasey.Core;

namespace Phrasey.Windows;

/// <summary>
/// Always-on-top popup shown next to the pointer without taking focus, so the selection and focus
/// in the user's app stay where they were.
/// </summary>
sealed class PopupWindow : Window
{
    const int WM_MOUSEACTIVATE = 0x0021;
    const int MA_NOACTIVATE = 3;

    readonly StackPanel body = new StackPanel { Margin = new Thickness(20) };
    readonly TextBlock source = UiFactory.Text("", 14.0, UiFactory.Muted);
    readonly TextBlock result = UiFactory.Text("", 22.0, null, semibold: true);
    readonly TextBlock notice = UiFactory.Text("", 12.0, UiFactory.Muted);
    readonly StackPanel extra = new StackPanel();
    readonly StackPanel actions = new StackPanel();
    readonly ProgressBar loading = new ProgressBar
    {
        Height = 3,
        IsIndeterminate = true,
        Margin = new Thickness(0,16,0,12)
    };
    readonly Button save;
    readonly Action dismiss;
    Native.Point anchor;
    internal Action CopyRequested, SaveRequested, MeaningRequested, ExamplesRequested;

    internal PopupWindow(Action dismiss)
    {
        this.dismiss = dismiss;
        UiFactory.Configure(this, "Phrasey — перевод", 376);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false;
        // ShowActivated false plus the WM_MOUSEACTIVATE hook keep both showing and clicking from
        // activating the window.
        ShowActivated = false;
        Topmost = true;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        // Caps height to the work area minus a 40-pixel margin, but never below 220, so very small
        // screens still get a usable popup.
        MaxHeight = Math.Max(220.0, SystemParameters.WorkArea.Height - 40.0);

        Content = new Border
        {
            Background = UiFactory.Surface,
            CornerRadius = new CornerRadius(14),
            BorderBrush = UiFactory.Line,
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer { Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
        };

        var top = new DockPanel { LastChildFill = true, Margin = new Thickness(0,0,0,14) };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(toolbar, Dock.Right);
        toolbar.Children.Add(UiFactory.Icon("M6,5 L15,5 L15,18 L6,18 Z M3,14 L3,2 L12,2 L12,5", "Скопировать перевод",
            () => CopyRequested?.Invoke()));
        save = UiFactory.Icon("M4,2 L14,2 L14,18 L9,14 L4,18 Z", "Сохранить в словарь", () => SaveRequested?.Invoke());
        toolbar.Children.Add(save);
        toolbar.Children.Add(UiFactory.Icon("M3,3 L15,15 M15,3 L3,15", "Закрыть перевод", dismiss));
        top.Children.Add(toolbar);
        // Toolbar buttons must not take keyboard focus, or a click would pull focus away from the
        // user's app.
        foreach (Button b in toolbar.Children) b.Focusable = false;

        var brand = new StackPanel { Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(UiFactory.Mascot(27));
        var mark = UiFactory.Text("PHRASEY", 12.0, UiFactory.Muted, semibold: true);
        mark.Margin = new Thickness(7,0,0,0);
        mark.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(mark);
        top.Children.Add(brand);

        body.Children.Add(top);
        body.Children.Add(source);
        result.Margin = new Thickness(0,8,0,8);
        body.Children.Add(result);
        body.Children.Add(loading);
        System.Windows.Automation.AutomationProperties.SetLiveSetting(notice,
            System.Windows.Automation.AutomationLiveSetting.Polite);
        body.Children.Add(notice);
        body.Children.Add(actions);
        body.Children.Add(extra);

        // The native handle exists only once SourceInitialized fires, so non-activating styles and
        // the message hook are attached here.
        SourceInitialized += (_, _) =>
        {
            Native.NonActivating(this);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(HandleMouseActivate);
        };
        // SizeToContent grows the window as content arrives, so it is repositioned against the
        // stored anchor to stay on screen.
        SizeChanged += (_, _) => { if (IsVisible) Native.PositionPopup(this, anchor); };
        // Closing is cancelled and routed to dismiss, so the same window is hidden and reused
        // rather than destroyed.
        Closing += (_, e) => { e.Cancel = true; dismiss(); };
    }

    /// <summary>
    /// Answering MA_NOACTIVATE makes a mouse click act on the popup without activating it; other
    /// messages pass through unhandled.
    /// </summary>
    static IntPtr HandleMouseActivate(IntPtr handle, int message, IntPtr wparam, IntPtr lparam, ref bool handled)
    {
        if (message == WM_MOUSEACTIVATE)
        {
            handled = true;
            return new IntPtr(MA_NOACTIVATE);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Returns zero while hidden, so callers can compare it with a foreground handle without
    /// matching an invisible window.
    /// </summary>
    internal nint VisibleHandle => IsVisible ? new WindowInteropHelper(this).Handle : IntPtr.Zero;

    /// <summary>
    /// Resets every section for a new request and captures the anchor once, so later resizes stay
    /// near the original pointer spot.
    /// </summary>
    internal void Begin(string message)
    {
        anchor = Native.PopupAnchor();
        source.Text = "";
        result.Text = "";
        notice.Text = message;
        loading.Visibility = Visibility.Visible;
        actions.Children.Clear();
        extra.Children.Clear();
        // Saving is disabled until a translation exists to save.
        save.IsEnabled = false;
        if (!IsVisible) Show();
        // Layout is forced first so positioning uses the real height, not the one left from the
        // previous content.
        UpdateLayout();
        Native.PositionPopup(this, anchor);
    }

    internal void SetSource(string value)
    {
        // Text longer than 280 characters is cut to 277 plus an ellipsis, so the shown string is
        // at most 278 characters.
        source.Text = value.Length > 280 ? value[..277] + "…" : value;
    }

    internal void ShowTranslation(string text, string target, bool replacing = false)
    {
        result.Text = text;
        loading.Visibility = Visibility.Collapsed;
        notice.Text = $"AUTO → {target.ToUpperInvariant()}";
        save.IsEnabled = true;
        actions.Children.Clear();
        // When replacing, the meaning and examples buttons are left out; only the translation text
        // and notice change.
        if (!replacing)
        {
            actions.Children.Add(UiFactory.Divider(16.0));
            actions.Children.Add(QuietButton("Что это значит?", () => MeaningRequested?.Invoke()));
            actions.Children.Add(QuietButton("Примеры", () => ExamplesRequested?.Invoke()));
        }
    }

    internal void ShowCorrection(Correction correction, Action apply)
    {
        result.Text = correction.Corrected;
        loading.Visibility = Visibility.Collapsed;
        notice.Text = correction.Explanation;
        actions.Children.Clear();
        // Apply is offered only when the correction changes something.
        if (correction.HasChanges)
            actions.Children.Add(QuietButton("Применить исправление", apply, primary: true));
    }

    static Button QuietButton(string text, Action action, bool primary = false)
    {
        var button = primary ? UiFactory.Button(text, action, true) : UiFactory.QuietButton(text, action);
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        // Action buttons stay unfocusable for the same reason as the toolbar, keeping focus in the
        // target app.
        button.Focusable = false;
        button.Margin = new Thickness(0,4,0,4);
        if (!primary)
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Padding = new Thickness(0,6,0,6);
        }
        return button;
    }

    internal void Notice(string value)
    {
        notice.Text = value;
    }

    internal void ShowFailure(string message, Action retry = null)
    {
        loading.Visibility = Visibility.Collapsed;
        notice.Text = message;
        actions.Children.Clear();
        if (retry != null)
            actions.Children.Add(QuietButton("Попробовать ещё раз", retry));
    }

    internal void ExtraLoading(string message)
    {
        extra.Children.Clear();
        extra.Children.Add(UiFactory.Divider(16.0));
        extra.Children.Add(UiFactory.Text(message, 13.0, UiFactory.Muted));
        extra.Children.Add(new ProgressBar
        {
            Height = 3,
            IsIndeterminate = true,
            Margin = new Thickness(0,10,0,4)
        });
    }

    internal void Meaning(string text)
    {
        extra.Children.Clear();
        extra.Children.Add(UiFactory.Divider(16.0));
        extra.Children.Add(UiFactory.Text(text, 14.0, null));
        // Hiding only clears the extra section; the translation and actions stay as they are.
        extra.Children.Add(QuietButton("Скрыть пояснение", () => extra.Children.Clear()));
    }

    internal void Examples(UsageExample[] values)
    {
        extra.Children.Clear();
        // An empty array shows no examples, only the hide button.
        foreach (var value in values)
        {
            extra.Children.Add(UiFactory.Divider(16.0));
            extra.Children.Add(UiFactory.Text(value.Sentence, 14.0, null));
            extra.Children.Add(UiFactory.Text(value.Translation, 13.0, UiFactory.Muted));
        }
        extra.Children.Add(QuietButton("Скрыть примеры", () => extra.Children.Clear()));
    }

    internal void ExtraFailure(string message, Action retry)
    {
        extra.Children.Clear();
        extra.Children.Add(UiFactory.Divider(16.0));
        extra.Children.Add(UiFactory.Text(message, 13.0, UiFactory.Muted));
        extra.Children.Add(QuietButton("Попробовать ещё раз", retry));
    }

    internal void Saved(bool value)
    {
        var description = value ? "Сохранено в словарь" : "Сохранить в словарь";
        save.ToolTip = description;
        System.Windows.Automation.AutomationProperties.SetName(save, description);
        // Colouring only applies when the icon content is a Path; otherwise only tooltip and
        // accessible name change.
        if (save.Content is System.Windows.Shapes.Path path)
        {
            path.Stroke = value ? UiFactory.Green : UiFactory.Muted;
            path.Fill = value ? UiFactory.Green : System.Windows.Media.Brushes.Transparent;
        }
    }
}
