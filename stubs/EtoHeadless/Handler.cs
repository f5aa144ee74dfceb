// Stand-in for the Eto platform that Rhino brings: one DispatchProxy handler for every Eto handler
// interface. It keeps property values, raises the widget's On{Property}Changed after a change and
// does the few things a real platform does for windows, dialogs, timers, bitmaps and the application.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;

namespace EtoHeadless;

public class Handler : DispatchProxy, IDisposable
{
    private readonly Dictionary<string, object?> _values = new();
    private Type _interface = typeof(object);
    private SD.Bitmap? _image;

    internal static object Create(Type handlerInterface)
    {
        var proxy = DispatchProxy.Create(handlerInterface, typeof(Handler));
        ((Handler)proxy)._interface = handlerInterface;
        return proxy;
    }

    internal Widget? Widget => _values.GetValueOrDefault("Widget") as Widget;

    /// <summary>The decoded image behind an Eto <see cref="Bitmap"/>.</summary>
    internal SD.Bitmap? Image => _image;

    internal object? Get(string name) => _values.TryGetValue(name, out var value) ? value : null;

    internal void SetSilently(string name, object? value) => _values[name] = value;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method is null) return null;
        args ??= [];
        var name = method.Name;
        if (name.StartsWith("get_") && args.Length == 0) return GetProperty(name[4..], method.ReturnType);
        if (name.StartsWith("set_") && args.Length == 1)
        {
            SetProperty(name[4..], args[0]);
            return null;
        }
        return Call(name, args, method.ReturnType);
    }

    private object? GetProperty(string name, Type type)
    {
        if (_image is not null && name == "Size") return new Size(_image.Width, _image.Height);
        // ClientSize is read and written here as the whole Size, with no frame or title bar taken
        // off as a real window's client area would.
        if (name == "ClientSize") name = "Size";
        if (name == "Width") return ((Size)GetProperty("Size", typeof(Size))!).Width;
        if (name == "Height") return ((Size)GetProperty("Size", typeof(Size))!).Height;
        // Filenames holds at most the one FileName here, even where a real open-file dialog with
        // multiple selection returns several paths.
        if (name == "Filenames") return GetProperty("FileName", typeof(string)) is string { Length: > 0 } file ? new[] { file } : Array.Empty<string>();
        if (name == "VisualControls") return Widget is Container container ? container.Controls : Array.Empty<Control>();
        if (_values.TryGetValue(name, out var value)) return value ?? (type == typeof(string) ? "" : null);
        return DefaultValue(name, type);
    }

    /// <summary>
    /// Scale, RealScale and LogicalPixelSize default to 1 and a font's Size to 12 here, whatever
    /// screen or font a real platform would report.
    /// </summary>
    private object? DefaultValue(string name, Type type) => name switch
    {
        _ when type == typeof(string) => "",
        "Visible" => !typeof(Window.IHandler).IsAssignableFrom(_interface),
        "Enabled" or "RecurseToChildren" or "Resizable" or "Closeable" or "Maximizable" or "Minimizable" or "ShowInTaskbar" => true,
        "SelectedIndex" or "CurrentFilterIndex" => -1,
        "Checked" when type == typeof(bool?) => (bool?)false,
        "MinValue" when type == typeof(double) => double.MinValue,
        "MaxValue" when type == typeof(double) => double.MaxValue,
        "Increment" or "Interval" or "Opacity" or "LogicalPixelSize" or "Scale" or "RealScale" => Convert.ChangeType(1, type),
        "Size" when typeof(Font.IHandler).IsAssignableFrom(_interface) => 12f,
        "LineHeight" when typeof(Font.IHandler).IsAssignableFrom(_interface) => 14f,
        "CommonModifier" => Keys.Control,
        "AlternateModifier" => Keys.Alt,
        _ => type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null,
    };

    private void SetProperty(string name, object? value)
    {
        if (name == "Visible" && Widget is Window window && value is bool show && show != (bool)GetProperty("Visible", typeof(bool))!)
        {
            if (show) Headless.Shown(this, window);
            else Headless.Hide(this, window, closed: false);
            return;
        }
        if (name is "Width" or "Height" or "ClientSize")
        {
            var size = (Size)GetProperty("Size", typeof(Size))!;
            value = name == "Width" ? new Size((int)value!, size.Height) : name == "Height" ? new Size(size.Width, (int)value!) : value;
            name = "Size";
        }
        if (name == "Value" && value is double number && typeof(NumericStepper.IHandler).IsAssignableFrom(_interface))
            value = Math.Clamp(number, (double)GetProperty("MinValue", typeof(double))!, (double)GetProperty("MaxValue", typeof(double))!);
        var old = _values.TryGetValue(name, out var previous) ? previous : DefaultValue(name, value?.GetType() ?? typeof(object));
        _values[name] = value;
        if (name == "DataStore") WatchDataStore(old, value);
        if (name == "Widget" || Equals(Normalize(old), Normalize(value))) return;
        if (Widget is { } widget) Widgets.Raise(widget, "On" + name + "Changed", EventArgs.Empty, optional: true);
    }

    private static object? Normalize(object? value) => value is "" ? null : value;

    private object? Call(string name, object?[] args, Type returnType)
    {
        switch (name)
        {
            case "Create" when typeof(Bitmap.IHandler).IsAssignableFrom(_interface):
                _image = CreateImage(args);
                return null;
            case "Create" when typeof(Font.IHandler).IsAssignableFrom(_interface):
                if (args.Length > 1 && args[1] is float or double) _values["Size"] = Convert.ToSingle(args[1]);
                return null;
            case "Save" when _image is not null:
                SaveImage(args[0]!, (ImageFormat)args[1]!);
                return null;
            case "GetPixel" when _image is not null:
                var pixel = _image.GetPixel((int)args[0]!, (int)args[1]!);
                return Color.FromArgb(pixel.R, pixel.G, pixel.B, pixel.A);
            case "Clone" when _image is not null:
                using (var stream = new MemoryStream())
                {
                    var area = args[0] is Rectangle r ? new SD.Rectangle(r.X, r.Y, r.Width, r.Height) : new SD.Rectangle(0, 0, _image.Width, _image.Height);
                    using (var part = _image.Clone(area, _image.PixelFormat)) part.Save(stream, SD.Imaging.ImageFormat.Png);
                    stream.Position = 0;
                    return new Bitmap(stream);
                }
            case "MeasureString" when args[0] is string text:
                var fontSize = (float)GetProperty("Size", typeof(float))!;
                // A rough estimate rather than measuring glyphs as a real platform does: ten
                // characters at the default font size 12 give 10 × 12 × 0.55 = 66 wide and 12 ×
                // 1.2 = 14.4 high.
                return new SizeF(text.Length * fontSize * 0.55f, fontSize * 1.2f);
            case "Append" when args[0] is string appended:
                SetProperty("Text", (string)GetProperty("Text", typeof(string))! + appended);
                return null;
            case "Invoke" when args.Length == 1 && args[0] is Action action:
                Headless.Ui.Invoke(action);
                return null;
            case "AsyncInvoke" when args[0] is Action queued:
                Headless.Ui.Enqueue(queued);
                return null;
            case "Start" when Widget is UITimer timer:
                Headless.Ui.StartTimer(timer, (double)GetProperty("Interval", typeof(double))!);
                return null;
            case "Stop" when Widget is UITimer timer:
                Headless.Ui.StopTimer(timer);
                return null;
            case "Show" when Widget is Window window:
                Headless.Shown(this, window);
                return null;
            case "Close" when Widget is Window window:
                Headless.Close(this, window);
                return null;
            case "BringToFront" when Widget is Window window:
                Headless.BringToFront(window);
                return null;
            case "ShowModal" when Widget is Dialog dialog:
                Headless.ShowModal(this, dialog);
                return null;
            case "ShowModalAsync" when Widget is Dialog dialog:
                Headless.ShowModal(this, dialog);
                return Task.CompletedTask;
            case "ShowDialog" when Widget is CommonDialog common:
                return Headless.ShowCommonDialog(this, common);
        }
        // Any other handler method does nothing here and only returns a completed Task or the
        // value DefaultValue gives for its name and return type, where a real platform would carry
        // the call out.
        if (returnType == typeof(Task)) return Task.CompletedTask;
        return DefaultValue(name, returnType);
    }

    private static SD.Bitmap CreateImage(object?[] args)
    {
        switch (args)
        {
            case [string path]:
                return Decode(new MemoryStream(File.ReadAllBytes(path)));
            case [Stream stream]:
                return Decode(stream);
            case [int width, int height, _]:
                return new SD.Bitmap(width, height);
            case [Image { Handler: Handler { Image: { } source } }, int width, int height, _]:
                return new SD.Bitmap(source, width, height);
            default:
                throw new NotSupportedException("Headless Bitmap: unsupported constructor.");
        }
    }

    private static SD.Bitmap Decode(Stream stream)
    {
        using var decoded = SD.Image.FromStream(stream);
        return new SD.Bitmap(decoded);
    }

    private void SaveImage(object target, ImageFormat format)
    {
        var sdFormat = format switch
        {
            ImageFormat.Jpeg => SD.Imaging.ImageFormat.Jpeg,
            ImageFormat.Bitmap => SD.Imaging.ImageFormat.Bmp,
            ImageFormat.Gif => SD.Imaging.ImageFormat.Gif,
            ImageFormat.Tiff => SD.Imaging.ImageFormat.Tiff,
            _ => SD.Imaging.ImageFormat.Png,
        };
        if (target is Stream stream) _image!.Save(stream, sdFormat);
        else _image!.Save((string)target, sdFormat);
    }

    // A real list control drops or moves its selection when its items change.
    private void WatchDataStore(object? old, object? value)
    {
        if (old is INotifyCollectionChanged oldItems) oldItems.CollectionChanged -= OnItemsChanged;
        if (value is INotifyCollectionChanged newItems) newItems.CollectionChanged += OnItemsChanged;
        var count = value is IEnumerable items ? items.Cast<object>().Count() : 0;
        if ((int)GetProperty("SelectedIndex", typeof(int))! >= count) SetProperty("SelectedIndex", -1);
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var selected = (int)GetProperty("SelectedIndex", typeof(int))!;
        if (selected < 0) return;
        var next = e.Action switch
        {
            NotifyCollectionChangedAction.Reset => -1,
            NotifyCollectionChangedAction.Remove when e.OldStartingIndex == selected => -1,
            NotifyCollectionChangedAction.Remove when e.OldStartingIndex < selected => selected - (e.OldItems?.Count ?? 1),
            NotifyCollectionChangedAction.Add when e.NewStartingIndex <= selected => selected + (e.NewItems?.Count ?? 1),
            NotifyCollectionChangedAction.Replace when e.NewStartingIndex == selected => -1,
            _ => selected,
        };
        if (next != selected) SetProperty("SelectedIndex", next);
    }

    public void Dispose()
    {
        if (Widget is UITimer timer) Headless.Ui.StopTimer(timer);
        _image?.Dispose();
        _image = null;
    }
}

/// <summary>Raising a widget's protected On... methods, as a platform's callbacks do.</summary>
internal static class Widgets
{
    private static readonly ConcurrentDictionary<(Type, string, Type), MethodInfo?> Methods = new();

    public static void Raise(object widget, string method, EventArgs args, bool optional = false)
    {
        var found = Methods.GetOrAdd((widget.GetType(), method, args.GetType()), key =>
        {
            for (var type = key.Item1; type is not null; type = type.BaseType)
            {
                var candidate = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == key.Item2 && m.GetParameters() is [var p] && p.ParameterType.IsAssignableFrom(key.Item3));
                if (candidate is not null) return candidate;
            }
            return null;
        });
        if (found is null)
        {
            if (optional) return;
            throw new MissingMethodException(widget.GetType().Name, method);
        }
        try
        {
            found.Invoke(widget, [args]);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            ExceptionDispatchInfo.Throw(ex.InnerException);
        }
    }
}
