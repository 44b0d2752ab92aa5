using System;

namespace Quadatro.SignerLibrary.Services;

/// <summary>
/// Уровень логирования
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Ordered by rising severity, so a numeric comparison can filter by threshold.
    /// </summary>
    Debug,
    Information,
    Warning,
    Error
}

/// <summary>
/// Простой интерфейс логирования (альтернатива ILogger)
/// </summary>
public interface ISimpleLogger
{
    /// <summary>
    /// Messages use named {Placeholder} templates filled in order from args.
    /// </summary>
    void LogDebug(string message, params object[] args);
    void LogInformation(string message, params object[] args);
    void LogWarning(string message, params object[] args);
    void LogWarning(Exception ex, string message, params object[] args);
    void LogError(string message, params object[] args);
    void LogError(Exception ex, string message, params object[] args);
}

/// <summary>
/// The logger of one category: T names the class that logs.
/// </summary>
public interface ISimpleLogger<T> : ISimpleLogger
{
}
