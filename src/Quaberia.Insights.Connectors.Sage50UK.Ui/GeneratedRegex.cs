using System.Reflection;
using System.Text.RegularExpressions;

// net48 has no regex source generator and no served package brings one: the attribute is declared
// here, and the one [GeneratedRegex] method the linked files declare gets its body, which compiles
// the attribute's own pattern once at run time.

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute(string pattern) : Attribute
    {
        public string Pattern { get; } = pattern;
    }
}

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource
{
    public static partial class Sage50Discovery
    {
        private static readonly Regex Dsn = new(typeof(Sage50Discovery)
            .GetMethod(nameof(DsnPattern), BindingFlags.NonPublic | BindingFlags.Static)!
            .GetCustomAttribute<GeneratedRegexAttribute>()!.Pattern);

        private static partial Regex DsnPattern() => Dsn;
    }
}
