/*
 * Sends Microsoft.Extensions.Logging entries to Android logcat. The provider shortens each
 * category to its last dot-separated segment and creates an AndroidLogger that shares one tag.
 * Each logger puts that short category in front of the message and picks the logcat priority that
 * matches the level. When an exception is present, it is passed along as a Java Throwable.
 */
using Microsoft.Extensions.Logging;

namespace TapPresenza.Platforms.Android;

/// <summary>
/// Forwards all MAUI ILogger entries to Android's log system (logcat) with a configurable tag.
/// </summary>
public sealed class AndroidLoggerProvider : ILoggerProvider
{
    private readonly string _tag;

    public AndroidLoggerProvider(string tag = "TapPresenza") => _tag = tag;

    public ILogger CreateLogger(string categoryName)
    {
        // Keeps only the text after the last dot, so "TapPresenza.Services.AuthService" becomes
        // "AuthService". A name with no dot is used whole.
        var shortName = categoryName.LastIndexOf('.') is var i and >= 0 ? categoryName[(i + 1)..] : categoryName;
        return new AndroidLogger(_tag, shortName);
    }

    /// <summary>
    /// Nothing to release, because the loggers hold only two strings.
    /// </summary>
    public void Dispose() { }
}

internal sealed class AndroidLogger : ILogger
{
    private readonly string _tag;
    private readonly string _category;

    public AndroidLogger(string tag, string category)
    {
        _tag = tag;
        _category = category;
    }

    /// <summary>
    /// Every level except None is enabled, so any minimum-level filtering must come from the
    /// logging configuration.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    /// <summary>
    /// Scopes are not recorded, and callers receive null instead of a disposable.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
        Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        var message = $"[{_category}] {formatter(state, exception)}";
        // Wraps the .NET exception so that logcat can print its stack trace next to the message.
        var javaException = exception is not null ? Java.Lang.Throwable.FromException(exception) : null;

        if (javaException is not null)
            switch (logLevel)
            {
                // Critical maps to Wtf. A level outside these six writes nothing.
                case LogLevel.Trace:       global::Android.Util.Log.Verbose(_tag, javaException, message); break;
                case LogLevel.Debug:       global::Android.Util.Log.Debug(_tag, javaException, message);   break;
                case LogLevel.Information: global::Android.Util.Log.Info(_tag, javaException, message);    break;
                case LogLevel.Warning:     global::Android.Util.Log.Warn(_tag, javaException, message);    break;
                case LogLevel.Error:       global::Android.Util.Log.Error(_tag, javaException, message);   break;
                case LogLevel.Critical:    global::Android.Util.Log.Wtf(_tag, javaException, message);     break;
            }
        else
            switch (logLevel)
            {
                case LogLevel.Trace:       global::Android.Util.Log.Verbose(_tag, message); break;
                case LogLevel.Debug:       global::Android.Util.Log.Debug(_tag, message);   break;
                case LogLevel.Information: global::Android.Util.Log.Info(_tag, message);    break;
                case LogLevel.Warning:     global::Android.Util.Log.Warn(_tag, message);    break;
                case LogLevel.Error:       global::Android.Util.Log.Error(_tag, message);   break;
                case LogLevel.Critical:    global::Android.Util.Log.Wtf(_tag, message);     break;
            }
    }
}
