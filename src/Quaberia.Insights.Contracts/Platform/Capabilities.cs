namespace Quaberia.Insights.Contracts.Platform;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// capabilities result
/// </summary>
/// <param name="Connection">connection</param>
/// <param name="GroupCodes">group codes</param>
/// <param name="GroupContracts">group contracts</param>
/// <param name="Tools">tools</param>
public sealed record CapabilitiesResult(
    [property: JsonPropertyName("connection")] ConnectionInfo Connection,
    [property: JsonPropertyName("group_codes")] IReadOnlyList<string> GroupCodes,
    [property: JsonPropertyName("group_contracts")] IReadOnlyList<GroupContract> GroupContracts,
    [property: JsonPropertyName("tools")] IReadOnlyList<ToolCapability> Tools);

/// <summary>
/// group contract
/// </summary>
/// <param name="GroupCode">group code</param>
/// <param name="ContractVersion">contract version</param>
public sealed record GroupContract(
    [property: JsonPropertyName("group_code")] string GroupCode,
    [property: JsonPropertyName("contract_version")] string ContractVersion);

/// <summary>
/// tool capability
/// </summary>
/// <param name="ToolCode">tool code</param>
/// <param name="ContractVersion">contract version</param>
/// <param name="GroupCode">group code</param>
/// <param name="Availability">availability</param>
/// <param name="MaximumPageSize">maximum page size</param>
/// <param name="EarliestAvailableDate">earliest available date</param>
/// <param name="SupportedOutputFields">supported output fields</param>
/// <param name="SupportedParameterValues">supported parameter values</param>
/// <param name="Limitations">limitations</param>
public sealed record ToolCapability(
    [property: JsonPropertyName("tool_code")] string ToolCode,
    [property: JsonPropertyName("contract_version")] string ContractVersion,
    [property: JsonPropertyName("group_code")] string GroupCode,
    [property: JsonPropertyName("availability")] string Availability,
    [property: JsonPropertyName("maximum_page_size")] int MaximumPageSize,
    [property: JsonPropertyName("earliest_available_date")] DateOnly? EarliestAvailableDate,
    [property: JsonPropertyName("supported_output_fields")] IReadOnlyList<string> SupportedOutputFields,
    [property: JsonPropertyName("supported_parameter_values")] IReadOnlyList<ParameterValues> SupportedParameterValues,
    [property: JsonPropertyName("limitations")] IReadOnlyList<string> Limitations);

/// <summary>
/// parameter values
/// </summary>
/// <param name="Parameter">parameter</param>
/// <param name="Values">values</param>
public sealed record ParameterValues(
    [property: JsonPropertyName("parameter")] string Parameter,
    [property: JsonPropertyName("values")] IReadOnlyList<string> Values);
