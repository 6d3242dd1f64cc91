#if NETFRAMEWORK
// What .NET Framework 4.8 lacks and the Polyfill package doesn't bring: the app runs the core's
// net48 build under Mono, so these stand where the newer runtime has its own.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Collections.Generic
{
    /// <summary>
    /// A read-only view of a set. A class rather than the newer runtime's interface, because
    /// net48's HashSet can't implement an interface it doesn't know; a HashSet converts to it.
    /// </summary>
    public sealed class IReadOnlySet<T>(ISet<T> set) : IReadOnlyCollection<T>
    {
        public int Count => set.Count;
        public bool Contains(T item) => set.Contains(item);
        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => set.GetEnumerator();
        public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
    }
}

namespace System.Collections.Concurrent
{
    internal static class ConcurrentDictionaryShims
    {
        /// <summary>Removes the entry only while it still holds that value.</summary>
        public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> item)
            where TKey : notnull =>
            ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
    }
}

namespace System.IO
{
    internal static class PathShims
    {
        extension(Path)
        {
            /// <summary>A path that names its root: "/x", "C:\x" or a "\\server" share.</summary>
            public static bool IsPathFullyQualified(string path) =>
                path.StartsWith("/", StringComparison.Ordinal)
                || path.StartsWith(@"\\", StringComparison.Ordinal)
                || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/');
        }
    }
}

namespace System.IO.Pipes
{
    internal static class NamedPipeServerStreamAcl
    {
        /// <summary>net48 takes the pipe's access rules in the stream's own constructor.</summary>
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity? pipeSecurity, HandleInheritability inheritability = HandleInheritability.None) =>
            new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize,
                pipeSecurity, inheritability);
    }
}

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// Marks a partial method whose regex the newer runtime generates at build time; here the
    /// method's body builds it from this attribute once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options) : Attribute
    {
        public string Pattern => pattern;
        public RegexOptions Options => options;

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<MethodBase, Regex> Built = new();

        /// <summary>The regex of the calling partial method, from its attribute.</summary>
        public static Regex For(Type owner, [CallerMemberName] string method = "") =>
            Built.GetOrAdd(owner.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!, m =>
            {
                var attribute = m.GetCustomAttribute<GeneratedRegexAttribute>()!;
                return new Regex(attribute.Pattern, attribute.Options | RegexOptions.Compiled);
            });
    }
}

namespace QuaveNex.Services
{
    public static partial class SwapFiles
    {
        private static partial System.Text.RegularExpressions.Regex UndoTempPattern() =>
            System.Text.RegularExpressions.GeneratedRegexAttribute.For(typeof(SwapFiles));

        private static partial System.Text.RegularExpressions.Regex ReplaceBackupPattern() =>
            System.Text.RegularExpressions.GeneratedRegexAttribute.For(typeof(SwapFiles));
    }
}
#endif
