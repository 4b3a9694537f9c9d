namespace Quaberia.Insights.Gateway.Service.Enrolment;

/// <summary>Cloud coordinates established at enrolment.</summary>
/// <param name="GatewayId">Cloud-assigned gateway identifier.</param>
/// <param name="TenantId">Cloud-assigned tenant identifier.</param>
/// <param name="HubUrl">SignalR control-channel URL.</param>
/// <param name="TokenUrl">Device access-token authority URL.</param>
/// <param name="ConfigUrl">Gateway configuration document URL.</param>
/// <param name="KeyThumbprint">Registered key thumbprint, used to detect external key changes.</param>
public sealed record EnrolmentInfo(
    string GatewayId,
    string TenantId,
    string HubUrl,
    string TokenUrl,
    string ConfigUrl,
    string KeyThumbprint);
