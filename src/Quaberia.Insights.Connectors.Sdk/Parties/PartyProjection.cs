/*
 * Carries one account projection as an immutable record extending ProjectionRecord: identity,
 * kind, roles, two statuses, contact details, an Address, an optional account code, currency,
 * payment terms and credit limit, an optional update time, and the account's ContactProjection
 * list. The constructor, the init-only properties and Deconstruct share one order of seventeen
 * values, so positional construction and deconstruction line up and a new field must take the same
 * slot in all three.
 */
using System;
using System.Collections.Generic;
using Quaberia.Insights.Contracts;

namespace Quaberia.Insights.Connectors.Sdk.Parties;

/// <summary>
/// A normalised account projection: one <c>PartyProjection</c> per
/// account in the source system, together with its contacts.
/// </summary>
public sealed record PartyProjection : ProjectionRecord
{
    /// <summary>
    /// Assigns every argument as given with no checks; Roles and Contacts keep the caller's list
    /// references, so later changes made to those lists show through this record.
    /// </summary>
    public PartyProjection(
        string Id,
        string EntityType,
        string SourceId,
        string Kind,
        string Name,
        IReadOnlyList<string> Roles,
        string Status,
        string SourceStatus,
        string? Email,
        string? Phone,
        Address Address,
        string? AccountCode,
        string? Currency,
        int? PaymentTermsDays,
        decimal? CreditLimit,
        DateTime? UpdatedUtc,
        IReadOnlyList<ContactProjection> Contacts)
    {
        this.Id = Id;
        this.EntityType = EntityType;
        this.SourceId = SourceId;
        this.Kind = Kind;
        this.Name = Name;
        this.Roles = Roles;
        this.Status = Status;
        this.SourceStatus = SourceStatus;
        this.Email = Email;
        this.Phone = Phone;
        this.Address = Address;
        this.AccountCode = AccountCode;
        this.Currency = Currency;
        this.PaymentTermsDays = PaymentTermsDays;
        this.CreditLimit = CreditLimit;
        this.UpdatedUtc = UpdatedUtc;
        this.Contacts = Contacts;
    }

    public string Id { get; init; }
    public string EntityType { get; init; }
    public string SourceId { get; init; }
    public string Kind { get; init; }
    public string Name { get; init; }
    /// <summary>
    /// Record equality compares Roles and Contacts with the lists' own Equals, which for
    /// List&lt;T&gt; or arrays is reference identity, so two projections built from equal but
    /// separate lists compare unequal.
    /// </summary>
    public IReadOnlyList<string> Roles { get; init; }
    public string Status { get; init; }
    public string SourceStatus { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
    public Address Address { get; init; }
    public string? AccountCode { get; init; }
    public string? Currency { get; init; }
    public int? PaymentTermsDays { get; init; }
    public decimal? CreditLimit { get; init; }
    public DateTime? UpdatedUtc { get; init; }
    /// <summary>
    /// Each ContactProjection compares by value, but the list holding them follows the same
    /// reference rule as Roles.
    /// </summary>
    public IReadOnlyList<ContactProjection> Contacts { get; init; }

    /// <summary>
    /// Returns the seventeen values in constructor order; Roles and Contacts come out as the same
    /// list references, not copies.
    /// </summary>
    public void Deconstruct(
        out string Id,
        out string EntityType,
        out string SourceId,
        out string Kind,
        out string Name,
        out IReadOnlyList<string> Roles,
        out string Status,
        out string SourceStatus,
        out string? Email,
        out string? Phone,
        out Address Address,
        out string? AccountCode,
        out string? Currency,
        out int? PaymentTermsDays,
        out decimal? CreditLimit,
        out DateTime? UpdatedUtc,
        out IReadOnlyList<ContactProjection> Contacts)
    {
        Id = this.Id;
        EntityType = this.EntityType;
        SourceId = this.SourceId;
        Kind = this.Kind;
        Name = this.Name;
        Roles = this.Roles;
        Status = this.Status;
        SourceStatus = this.SourceStatus;
        Email = this.Email;
        Phone = this.Phone;
        Address = this.Address;
        AccountCode = this.AccountCode;
        Currency = this.Currency;
        PaymentTermsDays = this.PaymentTermsDays;
        CreditLimit = this.CreditLimit;
        UpdatedUtc = this.UpdatedUtc;
        Contacts = this.Contacts;
    }
}
