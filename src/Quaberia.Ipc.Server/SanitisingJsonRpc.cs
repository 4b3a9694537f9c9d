using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Quaberia.Ipc.Server;

/// <summary>
/// Raw StreamJsonRpc detail goes to the SERVER log with a correlation ID; the response carries
/// only that ID - no stack traces, no payload fields.
/// </summary>
internal class SanitisingJsonRpc : JsonRpc
{
    private readonly ILogger _logger;

    public SanitisingJsonRpc(IJsonRpcMessageHandler handler, ILogger logger) : base(handler)
    {
        _logger = logger;
    }

    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
    {
        // LocalRpcException carries error details meant for the client, so it passes through
        // unchanged.
        if (exception is LocalRpcException)
        {
            return base.CreateErrorDetails(request, exception);
        }

        // Eight hex characters are enough to find the matching server log line, for example
        // "3f9a0c1e".
        string correlationId = Guid.NewGuid().ToString("N")[..8];
        _logger.LogError(
            exception,
            "IPC {Method} failed; reference {Reference}.",
            request.Method,
            correlationId);

        return new JsonRpcError.ErrorDetail
        {
            Code = JsonRpcErrorCode.InternalError,
            Message = "The request failed on the server (reference " + correlationId + ")."
        };
    }
}
