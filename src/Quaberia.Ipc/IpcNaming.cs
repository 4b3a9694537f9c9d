using System;
using StreamJsonRpc;

namespace Quaberia.Ipc;

/// <summary>
/// Derives the per-interface wire method prefix.
/// </summary>
public static class IpcNaming
{
    /// <summary>
    /// The wire method prefix for <paramref name="contract"/> - the contract's simple
    /// name with the C#-interface <c>I</c> convention stripped, followed by a <c>.</c>
    /// separator (so <c>IFileSystem</c> becomes <c>FileSystem.</c>). Throws for a
    /// null contract.
    /// </summary>
    public static string PrefixFor(Type contract)
    {
        if (contract is null)
            throw new ArgumentNullException(nameof(contract));

        string name = contract.Name;
        // Requires a capital second letter so names such as "Item" keep their leading I; a
        // one-letter "I" is left unchanged.
        if (name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]))   // a C# interface name: "I" + capitalised word
            name = name[1..];

        // The dot is appended even when nothing was stripped, so "Item" gives "Item." and every
        // method name gets a separator.
        return name + ".";                        // separator always added
    }

    /// <summary>
    /// A method name transform that prepends <paramref name="contract"/>'s prefix
    /// (see <see cref="PrefixFor"/>) to each method name.
    /// </summary>
    public static Func<string, string> MethodTransform(Type contract) =>
        StreamJsonRpc.CommonMethodNameTransforms.Prepend(PrefixFor(contract));

    /// <summary>
    /// The on-the-wire name for <paramref name="methodName"/> on <paramref name="contract"/>:
    /// the contract prefix (see <see cref="PrefixFor"/>) plus the method name -
    /// e.g. <c>FileSystem.ExpandPath</c>.
    /// </summary>
    public static string WireMethodName(Type contract, string methodName) =>
        PrefixFor(contract) + methodName;
}
