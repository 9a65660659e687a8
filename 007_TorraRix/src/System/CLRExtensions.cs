/*
 * Extension helpers for strings, value types, tasks and exceptions, placed in the System namespace
 * so they apply wherever System is imported.
 */
using System.Collections.Generic;
using System.Reflection;

namespace System
{
    public static class CLRExtensions
    {
        public static bool IsNullOrEmpty(this String val) => string.IsNullOrEmpty(val);
        public static bool IsNullOrWhiteSpace(this String val) => string.IsNullOrWhiteSpace(val);
        public static TorraRix.Security.Cryptography.CryptoTransform FromBase64String(this String val) => TorraRix.Security.Cryptography.CryptoTransform.FromBase64String(val);
        /// <summary>
        /// Parsing ignores case, so "red" parses to a member named Red; an unknown name throws.
        /// </summary>
        public static T ToEnum<T>(this String val) { return (T)Enum.Parse(typeof(T), val, true); }
        /// <summary>
        /// A value equal to default(T) is replaced, so GetValueOrDefault(0, 5) gives 5 and a real 0
        /// cannot be kept.
        /// </summary>
        public static T GetValueOrDefault<T>(this T val, T defaultValue) where T : struct => val.IsDefault() ? defaultValue : val;
        public static bool IsDefault<T>(this T val) where T : struct => default(T).Equals(val);
        /// <summary>
        /// Returns true both for null and for a value equal to default(T), such as (int?)0.
        /// </summary>
        public static bool IsNullOrDefault<T>(this T? val) where T : struct => val != null ? default(T).Equals(val) : true;
        /// <summary>
        /// char and byte count as numeric; short, sbyte, ushort and nullable forms do not.
        /// </summary>
        public static bool IsNumeric(this Type type) => type == typeof(int) || type == typeof(long) || type == typeof(double) || type == typeof(decimal) || type == typeof(float) || type == typeof(uint) || type == typeof(ulong) || type == typeof(char) || type == typeof(byte);

        /// <summary>
        /// Reads Result by reflection so callers need not know T; it gives null when the runtime
        /// type has no public Result property.
        /// </summary>
        public static object GetResult(this System.Threading.Tasks.Task task) => task.GetType().GetProperty("Result")?.GetValue(task);
        public static string GetFullMessage(this Exception ex, bool includeStackTrace = false, string delimiter = " - ")
        {
            var current = ex;
            var messages = new List<string>();
            // Walks only the InnerException chain: an outer "A" wrapping "B" gives "A - B". For an
            // AggregateException only its first inner exception is followed.
            while (current != null)
            {
                messages.Add(current.Message);
                if (includeStackTrace) messages.Add(current.StackTrace);
                current = current.InnerException;
            }
            return string.Join(delimiter, messages);
        }
    }
}
