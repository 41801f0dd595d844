using System.Collections.Concurrent;

namespace IXVEVO.SSF.Common
{
    public interface IForceable
    {
        /// <summary>
        /// When true, Program runs the scan again even if a finished result is cached.
        /// </summary>
        Boolean Force { get; set; }
    }

    /// <summary>Marks a parameter that a request may leave out.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionalParameterAttribute : Attribute
    {
    }

    public static class ErrorCodes
    {
        public const String AclmXmlEmpty = "AclmXmlEmpty";
        public const String AclmParseError = "AclmParseError";
        public const String AclmUnknownError = "AclmUnknownError";
        /// <summary>
        /// Controller puts this before the missing property's name, as "MissingParameter: Name".
        /// </summary>
        public const String MissingParameter = "MissingParameter";
    }

    public static class DebugLog
    {
        public static bool IsDebug;

        public static void LogDebugMessage(String message)
        {
            Console.WriteLine(message);
        }
    }

    public interface ICache<T>
    {
        T Get(String key);
        void Set(String key, T value);
    }

    /// <summary>Thread-safe in-memory cache; Get answers null when the key is absent.</summary>
    public class MemoryCache<T> : ICache<T>
    {
        private readonly ConcurrentDictionary<String, T> _items = new();

        public T Get(String key) => _items.GetValueOrDefault(key);

        /// <summary>
        /// Overwrites any earlier value for the key; the last writer wins.
        /// </summary>
        public void Set(String key, T value) => _items[key] = value;
    }

    /// <summary>A scan's state: Result holds its status text, issues or raw XML; Error the message of its failure.</summary>
    public class ScanResult
    {
        /// <summary>
        /// Runs from 0 to 100. Only 100 counts as finished, both in Program and in
        /// IsScanInProgress.
        /// </summary>
        public int Percent { get; set; }
        /// <summary>
        /// Compared with DateTime.UtcNow, so it must be UTC.
        /// </summary>
        public DateTime Time { get; set; }
        public Object Result { get; set; }
        public String Error { get; set; }
    }
}
