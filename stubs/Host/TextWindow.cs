/*
 * Stand-in for the MAUI platform host (WinUI / Android), which cannot run on this machine: the
 * window. It opens the App's window as the platform does (IApplication.CreateWindow), gives every
 * element a plain handler carrying the app's MauiContext, raises Loaded, Unloaded, Appearing and
 * Disappearing when a tab or page is shown or left, prints the current page as text (the Shell's
 * tabs, then each named view with what it shows), prints alerts, action sheets and prompts and
 * answers them with the next typed line, and acts on named views from typed commands.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace qrvCAT.Host;

sealed class TextWindow(UiThread ui)
{
    const string Help = "commands: tabs, tab NAME, go ROUTE, back, show, tap NAME, set NAME TEXT, pick NAME INDEX, toggle NAME, slide NAME VALUE, quit";
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// The page is printed a fixed 600 ms after each command instead of redrawn on every change, so
    /// anything that changes later shows only with the next command's output.
    /// </summary>
    static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(600);

    readonly object _answerLock = new();
    readonly SemaphoreSlim _ready = new(0);
    Action<string>? _answer;
    IMauiContext _context = null!;
    Window _window = null!;
    Shell _shell = null!;
    Page? _shown;

    /// <summary>Creates the app and its window on the UI thread.</summary>
    public void Open()
    {
        try
        {
            var app = MauiProgram.CreateMauiApp();
            _context = new MauiContext(app.Services);
            var application = app.Services.GetRequiredService<IApplication>();
            Attach((Element)application);
            _window = (Window)application.CreateWindow(new ActivationState(_context));
            Attach(_window);
            // Alerts, action sheets and prompts go to a proxy that prints them and takes the
            // answer from the next typed line, where the platform shows a dialog.
            var alerts = DispatchProxy.Create(typeof(Window).GetProperty("AlertManager", Any)!.PropertyType, typeof(AlertRelay));
            ((AlertRelay)alerts).Window = this;
            typeof(Window).GetProperty("AlertManager", Any)!.SetValue(_window, alerts);
            typeof(Window).GetField("_alertManagerResolved", Any)?.SetValue(_window, true);
            _shell = (Shell)_window.Page!;
            Attach(_shell);
            Console.WriteLine($"qrvCAT window \"{_window.Title}\" {_window.Width}x{_window.Height}. {Help}");
            ShowCurrent();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"! the app did not start: {ex}");
            ui.Stop();
            _ready.Release();
            return;
        }
        ui.DispatchDelayed(Settle, RenderAndRelease);
    }

    /// <summary>Called on the input thread for each typed line; false ends the host.</summary>
    public bool Accept(string line)
    {
        _ready.Wait();
        Action<string>? answer;
        lock (_answerLock) { answer = _answer; _answer = null; }
        if (answer is not null)
        {
            ui.Dispatch(() => answer(line));
        }
        else
        {
            if (line.Trim() == "quit") return false;
            ui.Dispatch(() => Execute(line.Trim()));
        }
        ui.DispatchDelayed(Settle, RenderAndRelease);
        return true;
    }

    void RenderAndRelease()
    {
        try { ShowCurrent(); Render(); }
        catch (Exception ex) { Console.WriteLine($"! {ex}"); }
        _ready.Release();
    }

    async void Execute(string line)
    {
        if (line.Length == 0) return;
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var verb = parts[0];
        string Arg(int i) => parts.Length > i ? parts[i] : throw new ArgumentException($"'{verb}' needs more: {Help}");
        try
        {
            switch (verb)
            {
                case "show": break;
                case "tabs": Console.WriteLine(Tabs()); break;
                case "tab": SelectTab(string.Join(' ', parts.Skip(1))); break;
                case "go": await _shell.GoToAsync(Arg(1)); break;
                case "back": await _shell.GoToAsync(".."); break;
                case "tap": TapCommand(line[3..].Trim()); break;
                case "set": SetText(Find(Arg(1)), parts.Length > 2 ? parts[2] : ""); break;
                case "pick": Pick(Find(Arg(1)), int.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
                case "toggle": Toggle(Find(Arg(1))); break;
                case "slide": Slide(Find(Arg(1)), double.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
                default: Console.WriteLine($"unknown command '{verb}'. {Help}"); break;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
        {
            Console.WriteLine(ex.Message);
        }
        ShowCurrent();
    }

    // ---- navigation ---------------------------------------------------------------------------

    IEnumerable<ShellSection> Sections => _shell.CurrentItem?.Items ?? Enumerable.Empty<ShellSection>();

    string Tabs() => "tabs: " + string.Join(" | ", Sections.Select(s =>
        s == _shell.CurrentItem.CurrentItem ? $"[{s.Title}]" : s.Title));

    void SelectTab(string name)
    {
        var section = Sections.FirstOrDefault(s => string.Equals(s.Title, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"no tab named '{name}'. {Tabs()}");
        _shell.CurrentItem.CurrentItem = section;
    }

    Page CurrentPage()
    {
        var section = _shell.CurrentItem.CurrentItem;
        Attach(section);
        Attach(section.CurrentItem);
        if (_shell.Navigation.ModalStack.LastOrDefault() is Page modal) return modal;
        if (section.Stack.Count > 1 && section.Stack[^1] is Page pushed) return pushed;
        return (Page)((IShellContentController)section.CurrentItem).GetOrCreateContent();
    }

    /// <summary>Leaves the page shown before and shows the current one, as the platform does.</summary>
    void ShowCurrent()
    {
        var page = CurrentPage();
        if (page != _shown)
        {
            if (_shown is not null)
            {
                Invoke(_shown, "SendDisappearing");
                foreach (var element in Tree(_shown).OfType<VisualElement>().Reverse())
                    if (LoadedFired(element)) Invoke(element, "SendUnloaded");
            }
            _shown = page;
            AttachTree(page);
            Invoke(page, "SendAppearing");
        }
        AttachTree(page);
    }

    void AttachTree(Page page)
    {
        foreach (var element in Tree(page))
        {
            // On plain net10.0 MAUI marks a view loaded as soon as it is in a window; the platform
            // loads it only once it has its handler, so a view loaded before that is loaded again.
            bool fresh = element.Handler is null;
            Attach(element);
            if (element is not VisualElement visual) continue;
            if (fresh && LoadedFired(visual)) Invoke(visual, "SendUnloaded");
            if (!LoadedFired(visual)) Invoke(visual, "SendLoaded");
        }
    }

    static bool LoadedFired(VisualElement element) =>
        (bool)typeof(VisualElement).GetProperty("IsLoadedFired", Any)!.GetValue(element)!;

    static IEnumerable<Element> Tree(Element root)
    {
        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var element in Tree(child))
                yield return element;
    }

    void Attach(Element element)
    {
        if (element.Handler is not null) return;
        IElementHandler handler = element is IView ? new PlainViewHandler() : new PlainElementHandler();
        handler.SetMauiContext(_context);
        element.Handler = handler;
    }

    static void Invoke(object target, string method, params object?[] args)
    {
        for (var type = target.GetType(); type is not null; type = type.BaseType)
            if (type.GetMethods(Any | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length) is { } found)
            {
                found.Invoke(target, args);
                return;
            }
        throw new MissingMethodException(target.GetType().Name, method);
    }

    // ---- views ----------------------------------------------------------------------------------

    /// <summary>The page's named views (x:Name or control fields) in declaration order.</summary>
    static IEnumerable<(string Name, Element View)> Named(Element owner) =>
        owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && !f.Name.StartsWith('<'))
            .Select(f => (f.Name.TrimStart('_'), f.GetValue(owner) as Element))
            .Where(v => v.Item2 is not null)!;

    /// <summary>The app's own controls on the page (FrequencyHeader and the like).</summary>
    static IEnumerable<Element> AppControls(Page page) =>
        Tree(page).Skip(1).Where(e => e is not Page && e.GetType().Assembly == typeof(MauiProgram).Assembly && Named(e).Any());

    Element Find(string name)
    {
        var page = CurrentPage();
        foreach (var owner in new Element[] { page }.Concat(AppControls(page)))
        {
            var prefix = owner == page ? "" : owner.GetType().Name + ".";
            foreach (var (n, view) in Named(owner))
                if (name == prefix + n || name == n) return view;
        }
        return page.FindByName(name) as Element
            ?? Tree(page).FirstOrDefault(b => b is IButtonController && Visible(b) && string.Equals(ActionName(b), name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"no view named '{name}' on {page.GetType().Name}");
    }

    void Render()
    {
        var page = CurrentPage();
        var text = new System.Text.StringBuilder();
        text.AppendLine(Tabs());
        var route = _shell.Navigation.ModalStack.Count > 0 ? " (modal)"
            : _shell.CurrentItem.CurrentItem.Stack.Count > 1 ? " (pushed; 'back' returns)" : "";
        text.AppendLine($"--- {page.GetType().Name} \"{page.Title}\"{route} ---");
        foreach (var control in AppControls(page))
        {
            var labels = Tree(control).OfType<Label>().Where(Visible).Select(l => l.Text);
            var joined = labels.All(l => l is null || l.Length <= 1) ? string.Concat(labels) : string.Join("  ", labels);
            text.AppendLine($"  {control.GetType().Name,-28} {joined}");
        }
        int hidden = 0;
        foreach (var (name, view) in Named(page))
        {
            var shown = Describe(view);
            if (shown is null) continue;
            if (!Visible(view)) { hidden++; continue; }
            text.AppendLine($"  {name,-28} {shown}");
        }
        if (hidden > 0) text.AppendLine($"  ({hidden} hidden views)");
        var named = Named(page).Select(n => n.View).ToHashSet();
        var buttons = Tree(page).Where(b => b is IButtonController && !named.Contains(b) && Visible(b)).Select(b => Describe(b));
        if (buttons.Any()) text.AppendLine($"  other buttons (tap by text): {string.Join(" ", buttons)}");
        Console.Write(text.ToString());
        Console.WriteLine("> ");
    }

    static bool Visible(Element view)
    {
        for (Element? e = view; e is not null and not Page; e = e.Parent)
            if (e is VisualElement { IsVisible: false }) return false;
        return true;
    }

    static string? Describe(Element view)
    {
        var off = view is VisualElement { IsEnabled: false } ? " (disabled)" : "";
        return view switch
        {
            Button b => $"[{b.Text}]{off}" + (b.FontAttributes.HasFlag(FontAttributes.Bold) ? " (highlighted)" : ""),
            ImageButton b => $"[{ActionName(b)}]{off}",
            Label l => Quote(l.Text ?? l.FormattedText?.ToString()),
            InputView i => Quote(i.Text) + (string.IsNullOrEmpty(i.Text) && i.Placeholder is { } p ? $" ({p})" : "") + off,
            Picker p => Items(p.Items.Cast<object>().Select(o => o.ToString() ?? ""), p.SelectedIndex, p.Title) + off,
            Switch s => (s.IsToggled ? "(on)" : "(off)") + off,
            CheckBox c => (c.IsChecked ? "[x]" : "[ ]") + off,
            RadioButton r => (r.IsChecked ? "(•) " : "( ) ") + r.Content + off,
            Slider s => $"{s.Value:0.###} ({s.Minimum:0.###}..{s.Maximum:0.###}){off}",
            DatePicker d => $"{d.Date:yyyy-MM-dd}{off}",
            TimePicker t => $"{t.Time}{off}",
            ItemsView => List(view),
            GraphicsView g => $"<{g.Drawable?.GetType().Name ?? "graphics"}>",
            View v when v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() => "(tap)",
            _ => null,
        };
    }

    static string Quote(string? text) => $"\"{text?.Replace("\n", " / ")}\"";

    static string Items(IEnumerable<string> items, int selected, string? title)
    {
        var list = items.ToList();
        if (list.Count == 0) return $"(no items{(title is null ? "" : ": " + title)})";
        var shown = list.Select((s, i) => i == selected ? $"[{i}:{s}]" : $"{i}:{s}");
        return string.Join("  ", shown.Take(16)) + (list.Count > 16 ? $"  … {list.Count} items" + (selected >= 16 ? $", selected [{selected}:{list[selected]}]" : "") : "");
    }

    /// <summary>Each item through the list's own template: the texts its labels show.</summary>
    static string List(Element view)
    {
        var items = ItemViews(view).ToList();
        if (items.Count == 0) return "(empty list)";
        var selected = (view as SelectableItemsView)?.SelectedItem;
        var lines = items.Take(20).Select((element, i) =>
        {
            var texts = Tree(element).OfType<Label>().Where(Visible).Select(l => l.Text).Where(t => !string.IsNullOrWhiteSpace(t));
            var actions = Tree(element).Where(e => e is IButtonController).Select(b => $"[{ActionName(b)}]");
            return $"\n      {(Equals(element.BindingContext, selected) ? "*" : " ")}{i}: {string.Join(" · ", texts)} {string.Join(" ", actions)}";
        });
        return $"{items.Count} item(s){string.Concat(lines)}";
    }

    /// <summary>The list's items, each built from its item template and bound to its item.</summary>
    static IEnumerable<Element> ItemViews(Element view)
    {
        var list = (ItemsView)view;
        foreach (var item in list.ItemsSource?.Cast<object>() ?? [])
        {
            // Items are built afresh from the template on each call and never get a handler, so
            // they raise no Loaded, unlike items the platform realises.
            var element = list.ItemTemplate?.CreateContent() as Element ?? new Label { Text = item.ToString() };
            element.BindingContext = item;
            yield return element;
        }
    }

    // ---- commands on views ----------------------------------------------------------------------

    static void Tap(Element view)
    {
        switch (view)
        {
            // A tap on a disabled button throws with a message here, where the platform ignores
            // it.
            case IButtonController b when view is VisualElement { IsEnabled: true }: b.SendClicked(); return;
            case IButtonController: throw new InvalidOperationException("that button is disabled");
            case Entry e: e.SendCompleted(); return;
        }
        var tap = (view as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault()
            ?? throw new InvalidOperationException($"{view.GetType().Name} cannot be tapped");
        Invoke(tap, "SendTapped", view, null);
    }

    /// <summary>tap NAME (a name or a button's text), or tap LIST INDEX ACTION.</summary>
    void TapCommand(string rest)
    {
        Element view;
        try { view = Find(rest); }
        catch (ArgumentException) when (rest.Split(' ', 2) is [var list, var action] && Find(list) is ItemsView)
        {
            TapItem(Find(list), action);
            return;
        }
        Tap(view);
    }

    /// <summary>tap LIST INDEX ACTION: a button in one item of a list, as its template shows it.</summary>
    static void TapItem(Element list, string indexAndAction)
    {
        var parts = indexAndAction.Split(' ', 2);
        var item = ItemViews(list).ElementAtOrDefault(int.Parse(parts[0], CultureInfo.InvariantCulture))
            ?? throw new ArgumentException("no item with that index");
        var action = parts.Length > 1 ? parts[1] : "";
        var button = Tree(item).OfType<IButtonController>().FirstOrDefault(b => ActionName((Element)b).Contains(action, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"no '{action}' in that item");
        button.SendClicked();
    }

    static string ActionName(Element button) => button switch
    {
        Button b => b.Text ?? "",
        _ => SemanticProperties.GetDescription(button) ?? (button as ImageButton)?.Source?.ToString() ?? "",
    };

    static void SetText(Element view, string text)
    {
        if (view is not InputView input) throw new InvalidOperationException($"{view.GetType().Name} takes no text");
        input.Text = text;
    }

    static void Pick(Element view, int index)
    {
        switch (view)
        {
            case Picker p when index >= -1 && index < p.Items.Count: p.SelectedIndex = index; return;
            case SelectableItemsView s: s.SelectedItem = s.ItemsSource?.Cast<object>().ElementAtOrDefault(index); return;
            case Picker: throw new ArgumentException("no item with that index");
            default: throw new InvalidOperationException($"{view.GetType().Name} has nothing to pick");
        }
    }

    static void Toggle(Element view)
    {
        switch (view)
        {
            case Switch s: s.IsToggled = !s.IsToggled; return;
            case CheckBox c: c.IsChecked = !c.IsChecked; return;
            case RadioButton r: r.IsChecked = true; return;
            default: throw new InvalidOperationException($"{view.GetType().Name} cannot be toggled");
        }
    }

    static void Slide(Element view, double value)
    {
        if (view is not Slider slider) throw new InvalidOperationException($"{view.GetType().Name} is not a slider");
        slider.Value = value;
    }

    // ---- alerts ---------------------------------------------------------------------------------

    void Ask(string text, Action<string> answer)
    {
        Console.WriteLine(text);
        lock (_answerLock) _answer = answer;
    }

    /// <summary>
    /// The alert is accepted when the line matches its accept text or is y or yes; any other line,
    /// and any alert without an accept button, gives false.
    /// </summary>
    internal void Alert(AlertArguments a) => Ask(
        $"ALERT {a.Title}: {a.Message}\n  answer: {(a.Accept is null ? a.Cancel : $"{a.Accept} / {a.Cancel}")}",
        line => a.SetResult(a.Accept is not null && (string.Equals(line.Trim(), a.Accept, StringComparison.OrdinalIgnoreCase)
            || line.Trim().ToLowerInvariant() is "y" or "yes")));

    internal void ActionSheet(ActionSheetArguments a)
    {
        var buttons = (a.Buttons ?? []).Where(b => b is not null).ToList();
        if (a.Destruction is not null) buttons.Add(a.Destruction);
        // A number picks the button at that index, else a button whose text matches ignoring case,
        // else the cancel text; with buttons Save and destruction Delete, 1 gives Delete.
        Ask($"CHOOSE {a.Title}: " + string.Join("  ", buttons.Select((b, i) => $"{i}:{b}")) + $"  (else {a.Cancel})",
            line => a.SetResult(int.TryParse(line, out var i) && i >= 0 && i < buttons.Count ? buttons[i]
                : buttons.FirstOrDefault(b => string.Equals(b, line.Trim(), StringComparison.OrdinalIgnoreCase)) ?? a.Cancel));
    }

    /// <summary>
    /// The whole typed line is returned as the result, so a prompt here is never cancelled.
    /// </summary>
    internal void Prompt(PromptArguments a) => Ask(
        $"PROMPT {a.Title}: {a.Message} [{a.InitialValue}]  (type the text)", line => a.SetResult(line));

    public class AlertRelay : DispatchProxy
    {
        internal TextWindow Window = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method?.Name)
            {
                case "RequestAlert": Window.Alert((AlertArguments)args![1]!); break;
                case "RequestActionSheet": Window.ActionSheet((ActionSheetArguments)args![1]!); break;
                case "RequestPrompt": Window.Prompt((PromptArguments)args![1]!); break;
            }
            return null;
        }
    }

    /// <summary>
    /// Each handler holds a bare object as its platform view and an empty property mapper, so
    /// property changes reach no native control; only focus and scroll requests are acted on.
    /// </summary>
    sealed class PlainViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView>(), Commands)
    {
        static IView? _focused;

        // As the platform does: a scroll view takes the requested position and reports the scroll
        // finished, which ends the app's ScrollToAsync; a focus request moves the focus and says so.
        static readonly CommandMapper<IView, PlainViewHandler> Commands = new()
        {
            [nameof(IView.Focus)] = (_, view, request) =>
            {
                // Only one view holds focus: the previous one is cleared before the new one is
                // set, and the request always reports success.
                if (_focused is not null && _focused != view) _focused.IsFocused = false;
                (_focused = view).IsFocused = true;
                (request as FocusRequest)?.TrySetResult(true);
            },
            [nameof(IScrollView.RequestScrollTo)] = (_, view, request) =>
            {
                if (view is not IScrollView scroll || request is not ScrollToRequest to) return;
                // The offsets are taken at once, with no animation, and ScrollFinished completes
                // the waiting ScrollToAsync.
                scroll.HorizontalOffset = to.HorizontalOffset;
                scroll.VerticalOffset = to.VerticalOffset;
                scroll.ScrollFinished();
            },
        };

        protected override object CreatePlatformView() => new();
    }

    sealed class PlainElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement>())
    {
        protected override object CreatePlatformElement() => new();
    }
}
