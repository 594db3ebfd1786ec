using Avalonia.Logging;

namespace BrariRo.Desktop.Tests;

/// <summary>
/// Collects the binding errors Avalonia logs while a screen is shown, so a test can fail on them.
/// Usage: <c>using var errors = BindingErrors.Capture(); ...show window...; Assert.Empty(errors.Messages);</c>
/// </summary>
public sealed class BindingErrors : ILogSink, IDisposable
{
    private static readonly System.Text.RegularExpressions.Regex Placeholder = new(@"\{[^}]+\}");
    private readonly ILogSink? _previous;
    public List<string> Messages { get; } = new();

    private BindingErrors() { _previous = Logger.Sink; Logger.Sink = this; }

    public static BindingErrors Capture() => new();

    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, Array.Empty<object?>());

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (!IsEnabled(level, area)) return;
        var text = messageTemplate;
        foreach (var value in propertyValues) text = Placeholder.Replace(text, value?.ToString() ?? "null", 1);
        lock (Messages) Messages.Add($"{source?.GetType().Name}: {text}");
    }

    public void Dispose() => Logger.Sink = _previous;
}
