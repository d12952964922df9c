/*
 * Builds the app's modal dialogs in code from one shared frame: a window centred on its owner,
 * with a heading, a close button and a scrolling body panel that each dialog fills with labels,
 * entry boxes and buttons. Each public dialog method creates its window, shows it with ShowDialog
 * and turns the way it closed into its return value: true only when an action set DialogResult, or
 * a chosen HelpChoice, or an amount or null. Brushes are bound by resource key, while styles and
 * icon geometries are fetched with FindResource, which throws if the key is absent from
 * application resources. The import and journal dialogs call the core through CoreBridge while
 * they are open, disable the pressed button for the length of the call, and show CoreIssue texts
 * in the dialog or in a message box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Aldemex.Windows;

internal static class Dialogs
{
    /// Человеческое имя транспорта; кодовые значения этим переводятся.
    public static string Transport(string name) => name switch
    {
        "h3" => "HTTP/3",
        "h3-h2" => "HTTP/3 с резервным HTTP/2",
        _ => "HTTP/2"
    };

    /// <summary>
    /// Every notice uses the same caption and the information icon, and offers only an OK button,
    /// so the caller gets no choice back.
    /// </summary>
    public static void Warn(Window owner, string message) =>
        MessageBox.Show(owner, message, "Aldemex VPN", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Adapts a parameterless action to the Click event; async lambdas passed here run without
    /// being awaited, so they catch their own CoreIssue failures.
    /// </summary>
    public static Button Button(string title, Action action)
    {
        var button = new Button { Content = title };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Returns the window together with its body panel so callers add content to the body and then
    /// call ShowDialog themselves; the close button's text is configurable because some dialogs use
    /// it as "Cancel" or "Continue".
    /// </summary>
    private static (Window Window, StackPanel Body) Panel(Window owner, string title, string close = "Закрыть")
    {
        var window = new Window
        {
            Title = title,
            Owner = owner,
            Width = 486,
            Height = 442,
            MinWidth = 350,
            MinHeight = 285,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel();
        var card = new Border
        {
            CornerRadius = new CornerRadius(24),
            Margin = new Thickness(12),
            BorderThickness = new Thickness(1),
            Child = root
        };
        // SetResourceReference binds dynamically, so these brushes follow later changes to the
        // Surface and Outline resources, unlike the one-time FindResource lookups.
        card.SetResourceReference(Border.BackgroundProperty, "Surface");
        card.SetResourceReference(Border.BorderBrushProperty, "Outline");

        var header = new DockPanel { Margin = new Thickness(20, 8, 14, 8) };
        // Closing without setting DialogResult makes ShowDialog return false, which every boolean
        // dialog here treats as declined.
        var dismiss = Button(close, window.Close);
        // IsCancel lets the Escape key trigger this button, so Escape also closes the window as a
        // decline.
        dismiss.IsCancel = true;
        dismiss.Style = (Style)Application.Current.FindResource("Link");
        DockPanel.SetDock(dismiss, Dock.Right);
        header.Children.Add(dismiss);
        var heading = new TextBlock
        {
            Text = title,
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        // Marks the title as a level-one heading for screen readers; visually it is only a bold
        // TextBlock.
        System.Windows.Automation.AutomationProperties.SetHeadingLevel(heading,
            System.Windows.Automation.AutomationHeadingLevel.Level1);
        header.Children.Add(heading);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var divider = new Border { Height = 1 };
        divider.SetResourceReference(Border.BackgroundProperty, "Outline");
        DockPanel.SetDock(divider, Dock.Top);
        root.Children.Add(divider);

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 20) };
        // Added last, so the DockPanel's last-child fill gives the scroll area all space left
        // under the header and divider.
        root.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        window.Content = card;
        return (window, body);
    }

    /// <summary>
    /// Headings get 5 units above and 4 below so they sit close to their text, while body text gets
    /// 12 below and the muted colour; the label is returned so callers can change its text or size
    /// later.
    /// </summary>
    private static TextBlock Label(StackPanel panel, string text, bool heading = false)
    {
        var label = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
            FontSize = heading ? 14 : 13,
            Margin = new Thickness(0, heading ? 5 : 0, 0, heading ? 4 : 12)
        };
        if (!heading)
            label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        panel.Children.Add(label);
        return label;
    }
    public static void AddPrivacy(StackPanel panel, bool title)
    {
        // The confirm dialog passes false because its window title already names the section,
        // while the instructions dialog passes true and enlarges the heading to 22.
        if (title)
        {
            var heading = Label(panel, "Конфиденциальность VPN", heading: true);
            heading.FontSize = 22;
            heading.Margin = new Thickness(0, 0, 0, 18);
        }
        Label(panel, "Выдача ключа", heading: true);
        Label(panel, "После входа приложение получает баланс и список серверов подписки. Для выбранного сервера сохраняется отдельный ключ. Windows защищает ключи и сессию аккаунта с помощью DPAPI.");
        Label(panel, "Передача трафика", heading: true);
        Label(panel, "При подключении сервер обрабатывает ключ доступа и трафик, который идёт через VPN, чтобы установить соединение и доставить пакеты. Прямые соединения идут через сеть устройства.");
        Label(panel, "Диагностика", heading: true);
        Label(panel, "Журнал на устройстве хранится до 30 дней. Он содержит сведения о состоянии соединения, ошибках и объёме переданных данных. Вы сами выбираете, кому отправить журнал.");
    }

    public static bool ConfirmPrivacy(Window owner)
    {
        var (window, body) = Panel(owner, "Конфиденциальность VPN", close: "Отмена");
        AddPrivacy(body, title: false);

        // Setting DialogResult closes the modal window, so only this button makes ConfirmPrivacy
        // return true; Cancel, Escape or the window's close box return false.
        var accept = Button("Продолжить", () => window.DialogResult = true);
        accept.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        body.Children.Add(accept);

        return window.ShowDialog() == true;
    }

    public static bool CatalogUnavailable(Window owner, string message)
    {
        // Here the dismiss button reads "Continue" and returns false, while the support button
        // returns true, so the caller acts on true by opening support.
        var (window, body) = Panel(owner, "Обновление подписки", "Продолжить");
        window.Height = 300;
        Label(body, message);
        body.Children.Add(Button("Написать в поддержку · @aldemex", () => window.DialogResult = true));
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// None is what Help returns when the window is closed without choosing an action.
    /// </summary>
    internal enum HelpChoice
    {
        None,
        Support,
        Instructions,
        Downloads,
        Journal,
        Share
    }

    public static HelpChoice Help(Window owner, bool showDiagnostics)
    {
        var (window, body) = Panel(owner, "Помощь", "Закрыть");
        // Captured by each action's lambda and read after ShowDialog returns, because Help closes
        // the window rather than setting DialogResult.
        var selected = HelpChoice.None;
        var list = new StackPanel();
        var frame = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Child = list
        };
        frame.SetResourceReference(Border.BackgroundProperty, "Paper");
        frame.SetResourceReference(Border.BorderBrushProperty, "Outline");
        body.Children.Add(frame);
        // Builds one row: a tinted icon tile, a bold title over muted detail text, and a chevron,
        // laid out in an Auto, Star and Auto grid so the text takes the middle width.
        void AddAction(string title, string detail, string iconKey, HelpChoice destination)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = new System.Windows.Shapes.Path
            {
                Style = (Style)Application.Current.FindResource("ActionIcon"),
                Data = (Geometry)Application.Current.FindResource(iconKey),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Tint");
            var iconFrame = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(11),
                Margin = new Thickness(0, 0, 11, 0),
                Child = icon
            };
            iconFrame.SetResourceReference(Border.BackgroundProperty, "AccentQuiet");
            content.Children.Add(iconFrame);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var heading = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold };
            var description = new TextBlock
            {
                Text = detail, FontSize = 13, Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Normal
            };
            description.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            text.Children.Add(heading);
            text.Children.Add(description);
            Grid.SetColumn(text, 1);
            content.Children.Add(text);
            var chevron = new System.Windows.Shapes.Path
            {
                Style = (Style)Application.Current.FindResource("ActionIcon"),
                Data = (Geometry)Application.Current.FindResource("NextIcon"),
                Width = 14,
                Height = 14,
                Margin = new Thickness(10, 0, 0, 0)
            };
            chevron.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Muted");
            Grid.SetColumn(chevron, 2);
            content.Children.Add(chevron);
            // The title is passed as button text but then replaced by the grid, so the automation
            // name below keeps the row readable by screen readers.
            var button = Button(title, () => { selected = destination; window.Close(); });
            button.Content = content;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0, 0, 0, 4);
            System.Windows.Automation.AutomationProperties.SetName(button, title);
            list.Children.Add(button);
        }
        AddAction("Поддержка", "Telegram · @aldemex", "SupportIcon", HelpChoice.Support);
        AddAction("Как подключиться", "Вход, выбор сервера и подключение", "HelpIcon", HelpChoice.Instructions);
        AddAction("Клиенты для других ОС", "Страница загрузок Aldemex", "GlobeIcon", HelpChoice.Downloads);
        // The journal and share entries exist only when the caller asks for diagnostics, so
        // Journal and Share can be returned only in that case.
        if (showDiagnostics)
        {
            AddAction("Журнал диагностики", "События подключения", "JournalIcon", HelpChoice.Journal);
            AddAction("Поделиться журналом", "Файл JSONL", "ShareIcon", HelpChoice.Share);
        }
        window.ShowDialog();
        return selected;
    }

    public static void Instructions(Window owner)
    {
        var (window, body) = Panel(owner, "Как подключиться", "Закрыть");
        Label(body, "Первое подключение", heading: true);
        // Static guidance followed by the full privacy section, shown with its own large heading.
        Label(body, "Войдите по электронной почте или Telegram ID, введите код и выберите сервер. При загрузке списка приложение сохранит ключи доступных серверов. Готовый файл можно выбрать через «Импортировать профиль из файла».");
        Label(body, "Нажмите «Подключить VPN». Windows использует сетевой адаптер Aldemex. Отключиться можно на главном экране.");
        AddPrivacy(body, title: true);
        window.ShowDialog();
    }

    public static void Details(Window owner, ProfileInfo profile)
    {
        var (window, body) = Panel(owner, "Сведения о профиле", "Закрыть");
        // Skips a row whose value is null or empty; Transport and the ECH row always produce text,
        // so they always appear, while Origin, Endpoint and an empty DNS list can be left out.
        void Row(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            Label(body, name, heading: true);
            Label(body, value);
        }
        Row("Выход", profile.Origin);
        Row("Адрес подключения", profile.Endpoint);
        Row("Транспорт", Transport(profile.Transport));
        Row("Внутреннее имя (ECH)", profile.RequireECH ? "Обязательная защита" : "Обычный TLS");
        // A null DNS list becomes an empty array, so it joins to an empty string and the DNS row
        // is hidden.
        Row("DNS-серверы", string.Join(", ", profile.Dns ?? Array.Empty<string>()));
        window.ShowDialog();
    }

    /// <summary>
    /// Adds a heading and a text box preset to the given value, naming the box after its label for
    /// screen readers.
    /// </summary>
    private static TextBox Entry(StackPanel body, string label, string value)
    {
        Label(body, label, heading: true);
        var box = new TextBox { Text = value, Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 8) };
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        body.Children.Add(box);
        return box;
    }

    /// Один диалог: адрес конечной точки, DNS и при необходимости PEM-файл.
    public static bool Import(Window owner, CoreBridge bridge, string file, ProfileInfo profile)
    {
        var (window, body) = Panel(owner, "Импорт профиля", "Отмена");
        // The endpoint box exists only for profiles that need an endpoint; otherwise endpoint
        // stays null and null is sent in its place.
        var canEditEndpoint = profile.NeedsEndpoint;
        var endpoint = canEditEndpoint ? Entry(body, "Адрес подключения", profile.Endpoint) : null;
        string? pem = null;
        // Kept to detect whether the user edited the DNS text, which decides below whether a new
        // preview is needed.
        var initialDns = string.Join(", ", profile.Dns ?? Array.Empty<string>());
        var dns = Entry(body, "DNS-серверы", initialDns);
        Label(body, "Укажите IP-адреса через запятую. Запросы для российских доменов из базы идут через сеть устройства, остальные — через VPN.");
        if (profile.NeedsPem)
        {
            Label(body, "Сертификат выхода", heading: true);
            var pemInfo = Label(body, "Выберите PEM-файл, который выдал владелец выхода.");
            body.Children.Add(Button("Выбрать PEM", () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Сертификат PEM|*.pem;*.crt|Все файлы|*.*"
                };
                if (dialog.ShowDialog(window) != true)
                    return;
                // Only the path is stored; the file is handed to the core on the next Save, and
                // pem stays null if the user cancels the picker.
                pem = dialog.FileName;
                pemInfo.Text = "Сертификат выбран.";
            }));
        }
        else if (profile.EmbeddedCertificate)
        {
            Label(body, "Сертификат выхода включён в профиль.");
        }

        // Starts collapsed and becomes visible only when a CoreIssue is caught, showing that
        // issue's text.
        var error = Label(body, "");
        error.Visibility = Visibility.Collapsed;
        var save = new Button { Content = "Сохранить", Margin = new Thickness(0, 8, 0, 0) };
        save.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        // True until the first preview runs; after that every Save previews again with the current
        // inputs.
        var originalPending = true;
        // Save is disabled during the calls to the core so repeated clicks cannot start
        // overlapping preview or import requests.
        save.Click += async (_, _) =>
        {
            save.IsEnabled = false;
            try
            {
                if (!originalPending || canEditEndpoint || profile.NeedsPem ||
                    dns.Text.Trim() != initialDns)
                {
                    originalPending = false;
                    // The preview call sends the file, the chosen PEM path, the trimmed endpoint
                    // and the trimmed DNS text, so the core checks exactly what will be imported.
                    var preview = (await bridge.Call("preview", path: file, pem: pem,
                        endpoint: endpoint?.Text.Trim(), dns: dns.Text.Trim())).Preview;
                    // A missing preview, or one still needing an endpoint or PEM, is turned into a
                    // CoreIssue so it lands in the same error label as failures from the core.
                    if (preview == null)
                        throw new CoreIssue("invalid_profile");
                    if (preview.NeedsEndpoint)
                        throw new CoreIssue("missing_endpoint");
                    if (preview.NeedsPem)
                        throw new CoreIssue("missing_pem");
                }
                // If the user closed the dialog while the preview was awaited, the import is not
                // started and no result is set on the closed window.
                if (!window.IsVisible)
                    return;
                await bridge.Call("import");
                // Reached only after a successful import, so Import returns true only when the
                // profile was saved; a window closed during the import gets no result.
                if (window.IsVisible)
                    window.DialogResult = true;
            }
            catch (CoreIssue issue)
            {
                error.Text = issue.Text;
                error.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs after success, error or an early return, so the button is never left
                // disabled.
                save.IsEnabled = true;
            }
        };
        body.Children.Add(save);
        return window.ShowDialog() == true;
    }

    /// Выбор суммы пополнения с готовыми вариантами.
    public static long? TopUp(Window owner)
    {
        var (window, body) = Panel(owner, "Пополнение баланса", close: "Отмена");
        var amount = Entry(body, "Сумма, ₽", "");
        var choices = new WrapPanel();
        body.Children.Add(choices);
        // Preset buttons only fill the amount box; the amount is still validated when "Go to
        // payment" is pressed.
        foreach (var value in new[] { "180", "360", "540" })
        {
            var button = Button($"{value} ₽", () => amount.Text = value);
            button.Margin = new Thickness(0, 0, 6, 6);
            choices.Children.Add(button);
        }
        var error = Label(body, "");

        // Written by TryParse inside the pay action and read after ShowDialog, so the value
        // returned is the one that passed the check.
        long result = 0;
        var pay = Button("Перейти к оплате", () =>
        {
            // The integer parse rejects "12.5" and "abc", and the positive check rejects "0" or
            // "-5", which shows the error; "360" gives 360 and closes the dialog.
            if (long.TryParse(amount.Text.Trim(), out result) && result > 0)
            {
                window.DialogResult = true;
                return;
            }
            error.Text = "Введите положительную сумму в рублях.";
        });
        pay.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        body.Children.Add(pay);
        // Cancel, Escape or closing the window return null, never 0.
        return window.ShowDialog() == true ? result : null;
    }

    /// До 100 строк диагностики.
    public static async Task Journal(Window owner, CoreBridge bridge)
    {
        // The first fetch happens before any window is built, so a failure here propagates to the
        // caller and no dialog opens.
        var reply = await bridge.Call("journal");
        var (window, body) = Panel(owner, "Журнал диагностики", "Закрыть");
        Label(body, "Последние 100 событий, время UTC. Файл для отправки включает журнал за последние 30 суток.");

        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        body.Children.Add(actions);
        var display = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            AcceptsReturn = true
        };
        display.SetResourceReference(Control.ForegroundProperty, "Ink");
        System.Windows.Automation.AutomationProperties.SetName(display, "События журнала");
        body.Children.Add(display);
        // A null or empty list shows a placeholder, so the box never appears blank without an
        // explanation.
        void Show(string[]? lines)
        {
            display.Text = lines is { Length: > 0 } ? string.Join(Environment.NewLine, lines) :
                "В журнале пока нет событий.";
        }
        Show(reply.Lines);

        var refresh = new Button { Content = "Обновить", Margin = new Thickness(0, 0, 6, 0) };
        // Disabling the button during the fetch prevents overlapping journal requests, and the
        // finally block always re-enables it.
        refresh.Click += async (_, _) =>
        {
            refresh.IsEnabled = false;
            try
            {
                var updated = await bridge.Call("journal");
                Show(updated.Lines);
            }
            catch (CoreIssue issue)
            {
                // Failures are shown only while the journal window is open, since it serves as the
                // message box's owner.
                if (window.IsVisible)
                    Warn(window, issue.Text);
            }
            finally
            {
                refresh.IsEnabled = true;
            }
        };
        actions.Children.Add(refresh);
        // Share and save errors of type CoreIssue are reported the same way as refresh errors,
        // only while the window is visible.
        actions.Children.Add(Button("Поделиться", async () =>
        {
            try { await JournalShare.Open(window, bridge); }
            catch (CoreIssue issue) { if (window.IsVisible) Warn(window, issue.Text); }
        }));
        actions.Children.Add(Button("Сохранить файл…", async () =>
        {
            try { await JournalShare.Save(window, bridge); }
            catch (CoreIssue issue) { if (window.IsVisible) Warn(window, issue.Text); }
        }));
        window.ShowDialog();
    }
}
