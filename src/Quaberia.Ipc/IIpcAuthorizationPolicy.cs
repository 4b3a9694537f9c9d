using System.Threading;
using System.Threading.Tasks;

namespace Quaberia.Ipc;

/// <summary>
/// Decides, per call, whether the caller may invoke the named method.
/// </summary>
public interface IIpcAuthorizationPolicy
{
    /// <summary>
    /// Returns <c>true</c> to let the call proceed, <c>false</c> to refuse it.
    /// </summary>
    ValueTask<bool> AuthorizeAsync(IpcCallContext context, string method, CancellationToken cancellationToken);
}
