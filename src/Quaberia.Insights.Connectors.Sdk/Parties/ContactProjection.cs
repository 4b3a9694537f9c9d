/*
 * Carries one contact's identifiers, name, optional email, phone and job title, and two status
 * strings as an immutable record whose equality compares all eight properties.
 */
namespace Quaberia.Insights.Connectors.Sdk.Parties;

/// <summary>
/// One contact attached to an account projection.
/// </summary>
public sealed record ContactProjection
{
    /// <summary>
    /// Stores each argument unchanged and unchecked; a copy with one field changed comes from a
    /// with-expression through the init setters, such as contact with { Email = null }.
    /// </summary>
    public ContactProjection(
        string Id,
        string SourceId,
        string Name,
        string? Email,
        string? Phone,
        string? JobTitle,
        string Status,
        string SourceStatus)
    {
        this.Id = Id;
        this.SourceId = SourceId;
        this.Name = Name;
        this.Email = Email;
        this.Phone = Phone;
        this.JobTitle = JobTitle;
        this.Status = Status;
        this.SourceStatus = SourceStatus;
    }

    public string Id { get; init; }
    public string SourceId { get; init; }
    public string Name { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
    public string? JobTitle { get; init; }
    public string Status { get; init; }
    public string SourceStatus { get; init; }

    /// <summary>
    /// Yields values in constructor order, so var (id, sourceId, name, ...) = contact mirrors
    /// construction; a new field needs the same position in both.
    /// </summary>
    public void Deconstruct(
        out string Id,
        out string SourceId,
        out string Name,
        out string? Email,
        out string? Phone,
        out string? JobTitle,
        out string Status,
        out string SourceStatus)
    {
        Id = this.Id;
        SourceId = this.SourceId;
        Name = this.Name;
        Email = this.Email;
        Phone = this.Phone;
        JobTitle = this.JobTitle;
        Status = this.Status;
        SourceStatus = this.SourceStatus;
    }
}
