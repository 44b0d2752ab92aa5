/*
 * Writes each log entry to the console as one line: local timestamp, four-letter level, the short
 * name of T, and the message with its named placeholders filled by position from args. Entries
 * below the minimum level are dropped, and any failure while formatting or writing is swallowed so
 * logging never interrupts the caller. SimpleLoggerFactory creates loggers from a process-wide
 * default level that applies only to loggers created after it is set.
 */
using System;
using Quadatro.SignerLibrary.Dto;

namespace Quadatro.SignerLibrary.Services
{
    public class SimpleLogger<T> : ISimpleLogger<T>
    {
        /// <summary>
        /// Static in a generic class, so there is one lock per T: entries from loggers of the same
        /// T never interleave their colour changes, but loggers of different T are not serialized
        /// against each other.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly string _categoryName;
        private readonly LogLevel _minLevel;

        public SimpleLogger(LogLevel minLevel = LogLevel.Information)
        {
            // Only the simple type name, without namespace, appears in entries.
            _categoryName = typeof(T).Name;
            _minLevel = minLevel;
        }

        public void LogDebug(string message, params object[] args)
        {
            Log(LogLevel.Debug, null, message, args);
        }

        public void LogInformation(string message, params object[] args)
        {
            Log(LogLevel.Information, null, message, args);
        }

        public void LogWarning(string message, params object[] args)
        {
            Log(LogLevel.Warning, null, message, args);
        }

        public void LogWarning(Exception ex, string message, params object[] args)
        {
            Log(LogLevel.Warning, ex, message, args);
        }

        public void LogError(string message, params object[] args)
        {
            Log(LogLevel.Error, null, message, args);
        }

        public void LogError(Exception ex, string message, params object[] args)
        {
            Log(LogLevel.Error, ex, message, args);
        }

        private void Log(LogLevel level, Exception ex, string message, params object[] args)
        {
            // Compares the enum's numeric values, so the filter depends on LogLevel's numeric
            // order.
            if (level < _minLevel) return;

            try
            {
                string formattedMessage = FormatMessage(message, args);
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Upper-cased and cut to four characters: Information gives INFO, Warning gives
                // WARN, Error gives ERRO. A level name shorter than four characters would throw
                // here and the entry would be lost.
                string levelStr = level.ToString().ToUpper().Substring(0, 4);

                string logEntry = $"[{timestamp}] [{levelStr}] [{_categoryName}] {formattedMessage}";

                if (ex != null)
                {
                    logEntry += $"{Environment.NewLine}Exception: {ex}";
                }

                lock (_lock)
                {
                    // The previous colour is restored inside the lock, so the next entry for this
                    // T starts from it.
                    var originalColor = Console.ForegroundColor;
                    Console.ForegroundColor = GetColorForLevel(level);
                    Console.WriteLine(logEntry);
                    Console.ForegroundColor = originalColor;
                }
            }
            catch
            {
                // Logging hatası signing flow'ı durdurmamalı
            }
        }

        private string FormatMessage(string message, object[] args)
        {
            // Without args the message is written as it is, braces included, and string.Format is
            // not called.
            if (args == null || args.Length == 0)
                return message;

            try
            {
                // .NET Framework uyumlu format için {Key} yerine {0}, {1}, {2} kullan
                string formattedMessage = message;
                
                // Eğer mesajda {Key} formatı varsa, {0} formatına çevir
                int searchFrom = 0;
                // For "Signing {FilePath}, Format={Format}" with two args, the first pair becomes
                // {0}, the search resumes after it, and the second becomes {1}, giving "Signing
                // {0}, Format={1}". Anything between the braces is discarded, including a format
                // specifier such as :F2.
                for (int i = 0; i < args.Length; i++)
                {
                    // Mesajdaki sıradaki {...} parametresini bul
                    int startIndex = formattedMessage.IndexOf('{', searchFrom);
                    // Each search starts after the "{i}" just written, so every placeholder is
                    // renumbered in turn.
                    if (startIndex >= 0)
                    {
                        int endIndex = formattedMessage.IndexOf('}', startIndex);
                        // An opening brace with no later closing one is left as it is;
                        // string.Format then throws and the raw message is returned.
                        if (endIndex > startIndex)
                        {
                            // {...} formatını {i} formatıyla değiştir
                            string placeholder = "{" + i + "}";
                            formattedMessage = formattedMessage.Substring(0, startIndex) +
                                              placeholder +
                                              formattedMessage.Substring(endIndex + 1);
                            searchFrom = startIndex + placeholder.Length;
                        }
                    }
                }
                
                // Args beyond the placeholders are ignored; placeholders beyond the args stay
                // named, make string.Format throw, and leave the message unformatted.
                return string.Format(formattedMessage, args);
            }
            catch
            {
                // Format hatası - orijinal mesajı döndür
                return message;
            }
        }

        private ConsoleColor GetColorForLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    return ConsoleColor.Gray;
                case LogLevel.Information:
                    return ConsoleColor.White;
                case LogLevel.Warning:
                    return ConsoleColor.Yellow;
                case LogLevel.Error:
                    return ConsoleColor.Red;
                // Any level without its own case prints in white, like Information.
                default:
                    return ConsoleColor.White;
            }
        }
    }

    /// <summary>
    /// Simple logger factory
    /// </summary>
    public static class SimpleLoggerFactory
    {
        /// <summary>
        /// Read only when a logger is created; changing it leaves existing loggers at the level
        /// they copied in their constructor.
        /// </summary>
        private static LogLevel _defaultLevel = LogLevel.Information;

        public static void SetMinimumLevel(LogLevel level)
        {
            _defaultLevel = level;
        }

        public static ISimpleLogger<T> CreateLogger<T>()
        {
            return new SimpleLogger<T>(_defaultLevel);
        }

        public static ISimpleLogger<T> CreateLogger<T>(LogLevel minLevel)
        {
            // Uses the given level for this one logger instead of the default.
            return new SimpleLogger<T>(minLevel);
        }
    }
}
