// Stand-in for the Eto platform that Rhino brings: starting the headless platform on its UI thread,
// running that thread, and the windows and dialogs it shows.
using System.ComponentModel;
using Eto.Forms;

namespace EtoHeadless;

/// <summary>A modal dialog that was shown: its title, what it said (a <see cref="Headless.Dump"/>) and the button that answered it.</summary>
public sealed record ShownDialog(string Title, string Text, string Answer);

/// <summary>A file dialog that was shown ("Open", "Save" or "Folder"), its title and the path it returned (null: cancelled).</summary>
public sealed record ShownFileDialog(string Kind, string Title, string? Path);

public static partial class Headless
{
    private static readonly object Gate = new();
    private static UiThread? _ui;
    private static readonly List<Window> OpenWindows = new();
    private static readonly Queue<string> DialogAnswers = new();
    private static readonly Queue<string?> FileDialogAnswers = new();
    private static readonly List<ShownDialog> Dialogs = new();
    private static readonly List<ShownFileDialog> FileDialogs = new();
    private static Window? _lastBroughtToFront;
    private static int _bringToFrontCount;

    internal static UiThread Ui => _ui ?? throw new InvalidOperationException("Call Headless.Start() first.");

    /// <summary>Creates the headless platform and the Eto Application on a new UI thread (once) and returns.</summary>
    public static void Start()
    {
        lock (Gate)
        {
            if (_ui is not null) return;
            var platform = new HeadlessPlatform();
            Eto.Platform.Initialize(platform);
            _ui = new UiThread(() => _ = new Application(platform));
        }
    }

    public static bool IsUiThread => _ui?.IsCurrent == true;

    /// <summary>Runs code on the UI thread and waits for it; its exception is rethrown here.</summary>
    public static void OnUi(Action action)
    {
        Start();
        Ui.Invoke(action);
    }

    public static T OnUi<T>(Func<T> func)
    {
        T result = default!;
        OnUi(() => { result = func(); });
        return result;
    }

    /// <summary>
    /// Waits until nothing is queued on the UI thread and no async void handler is pending (timer
    /// ticks do not count), then throws what escaped a queued action or async void handler meanwhile.
    /// </summary>
    public static void RunUntilIdle(TimeSpan? limit = null)
    {
        Start();
        Ui.WaitUntilIdle(limit ?? TimeSpan.FromSeconds(20));
    }

    /// <summary>Lets the UI thread run (timers tick) for the given time, then waits until idle.</summary>
    public static void Run(TimeSpan duration, TimeSpan? limit = null)
    {
        Start();
        if (IsUiThread) throw new InvalidOperationException("Headless.Run cannot be called on the UI thread.");
        Thread.Sleep(duration);
        RunUntilIdle(limit);
    }

    /// <summary>
    /// Lets the UI thread run until the condition (checked on the UI thread) holds, e.g. for work
    /// started with a discarded Task that RunUntilIdle cannot see.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, TimeSpan? limit = null, string? what = null)
    {
        var deadline = DateTime.UtcNow + (limit ?? TimeSpan.FromSeconds(20));
        while (true)
        {
            RunUntilIdle(limit);
            if (OnUi(condition)) return;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Waited {(limit ?? TimeSpan.FromSeconds(20)).TotalSeconds:0.#} s for {what ?? "the condition"}.");
            Thread.Sleep(20);
        }
    }

    /// <summary>Open (shown, not closed) windows, oldest first, including a modal dialog while it is shown.</summary>
    public static IReadOnlyList<Window> Windows { get { lock (Gate) return OpenWindows.ToArray(); } }

    public static Window? LastBroughtToFront { get { lock (Gate) return _lastBroughtToFront; } }

    public static int BringToFrontCount { get { lock (Gate) return _bringToFrontCount; } }

    /// <summary>The next modal dialog is answered by clicking its button with this text.</summary>
    public static void AnswerNextDialog(string buttonText) { lock (Gate) DialogAnswers.Enqueue(buttonText); }

    /// <summary>The next file dialog returns this path (Ok), or is cancelled when it is null.</summary>
    public static void AnswerNextFileDialog(string? path) { lock (Gate) FileDialogAnswers.Enqueue(path); }

    /// <summary>Modal dialogs shown so far, newest last.</summary>
    public static IReadOnlyList<ShownDialog> ShownDialogs { get { lock (Gate) return Dialogs.ToArray(); } }

    public static IReadOnlyList<ShownFileDialog> ShownFileDialogs { get { lock (Gate) return FileDialogs.ToArray(); } }

    /// <summary>Forgets queued answers, recorded dialogs and recorded UI-thread exceptions (between tests).</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            DialogAnswers.Clear();
            FileDialogAnswers.Clear();
            Dialogs.Clear();
            FileDialogs.Clear();
            _lastBroughtToFront = null;
            _bringToFrontCount = 0;
        }
        _ui?.ClearErrors();
    }

    internal static void Shown(Handler handler, Window window)
    {
        handler.SetSilently("Visible", true);
        handler.SetSilently("Closed", false);
        lock (Gate) if (!OpenWindows.Contains(window)) OpenWindows.Add(window);
        Widgets.Raise(window, "OnShown", EventArgs.Empty);
        foreach (var (control, _) in Walk(window)) Widgets.Raise(control, "OnShown", EventArgs.Empty);
    }

    internal static void Close(Handler handler, Window window)
    {
        if (handler.Get("Closed") is true) return;
        var closing = new CancelEventArgs();
        Widgets.Raise(window, "OnClosing", closing);
        if (closing.Cancel) return;
        Hide(handler, window);
        Widgets.Raise(window, "OnClosed", EventArgs.Empty);
    }

    internal static void Hide(Handler handler, Window window, bool closed = true)
    {
        handler.SetSilently("Visible", false);
        handler.SetSilently("Closed", closed);
        lock (Gate) OpenWindows.Remove(window);
    }

    internal static void BringToFront(Window window)
    {
        lock (Gate)
        {
            _lastBroughtToFront = window;
            _bringToFrontCount++;
        }
    }

    // A modal dialog: answered at once with the next queued button text, else closed as Escape would.
    internal static void ShowModal(Handler handler, Dialog dialog)
    {
        Shown(handler, dialog);
        var title = dialog.Title ?? "";
        var text = Dump(dialog);
        var answers = new List<string>();
        try
        {
            while (handler.Get("Closed") is not true)
            {
                string? answer;
                lock (Gate) DialogAnswers.TryDequeue(out answer);
                if (answer is not null)
                {
                    answers.Add(answer);
                    var matches = Buttons(dialog).Where(b => b.Button.Text == answer).ToList();
                    if (matches.Count == 0)
                        throw new InvalidOperationException(
                            $"Dialog \"{title}\" has no button \"{answer}\"; it shows: {string.Join(", ", Buttons(dialog).Select(b => "[" + b.Button.Text + "]"))}.");
                    if (!matches[0].Enabled) throw new InvalidOperationException($"Button \"{answer}\" of dialog \"{title}\" is disabled.");
                    matches[0].Button.PerformClick();
                    continue;
                }
                answers.Add("Escape");
                if (dialog.AbortButton is { Enabled: true, Visible: true } abort) abort.PerformClick();
                if (handler.Get("Closed") is not true) Close(handler, dialog);
                if (handler.Get("Closed") is not true) Hide(handler, dialog);
            }
        }
        finally
        {
            if (handler.Get("Closed") is not true) Hide(handler, dialog);
            lock (Gate) Dialogs.Add(new ShownDialog(title, text, string.Join(", ", answers)));
        }
    }

    private static IEnumerable<(Button Button, bool Enabled)> Buttons(Dialog dialog) =>
        Walk(dialog).Where(c => c.Control is Button).Select(c => ((Button)c.Control, c.Enabled));

    internal static DialogResult ShowCommonDialog(Handler handler, CommonDialog dialog)
    {
        var kind = dialog switch
        {
            OpenFileDialog => "Open",
            SaveFileDialog => "Save",
            SelectFolderDialog => "Folder",
            _ => dialog.GetType().Name,
        };
        string? path = null;
        lock (Gate)
        {
            if (dialog is FileDialog or SelectFolderDialog) FileDialogAnswers.TryDequeue(out path);
            FileDialogs.Add(new ShownFileDialog(kind, handler.Get("Title") as string ?? "", path));
        }
        if (path is null) return DialogResult.Cancel;
        handler.SetSilently(dialog is SelectFolderDialog ? "Directory" : "FileName", path);
        return DialogResult.Ok;
    }
}
