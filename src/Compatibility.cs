// Compatibility for .NET Framework 4.8: the few newer .NET APIs the code calls that the Polyfill
// package does not supply.
namespace System.Collections.Generic
{
    public interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
    }
}

namespace System
{
    public static class FrameworkCompatibility
    {
        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(IO.Path)
        {
            /// <summary>Rooted at a drive and separator or a UNC share on Windows, at '/' elsewhere.</summary>
            public static bool IsPathFullyQualified(string path) => IO.Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal);
        }

        extension(ArgumentException)
        {
            public static void ThrowIfNullOrWhiteSpace(string argument,
                [Runtime.CompilerServices.CallerArgumentExpression(nameof(argument))] string paramName = null)
            {
                if (argument is null) throw new ArgumentNullException(paramName);
                if (string.IsNullOrWhiteSpace(argument)) throw new ArgumentException("The value cannot be empty or white space.", paramName);
            }
        }
    }
}
