/*
 * Answers read-only party, contact and activity queries from projections supplied by an
 * IPartiesProjectionReader, turning a tool id and JSON arguments into contract result objects.
 * ExecuteAsync picks a handler by tool id. List handlers filter rows in memory, pass them to
 * ReferencePaging.SortAndPage and map the returned page rows into records stamped with the
 * connection id. Get handlers find one item by id and throw a not-found error that names the
 * matching list query. No state is kept between calls, and each call asks the reader for its
 * projections again.
 */
using System.Text.Json;
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Parties;

namespace Quaberia.Insights.Connectors.Sdk.Parties;

// Query dispatcher for the Parties connector domain: arguments, filtering,
// sorting, paging, and persisted projection reads.
public static class PartiesQueryHandler
{
    public const int DefaultPageSize = 50;

    /// <summary>
    /// Party and contact handlers get the full party list loaded before dispatch. The activity
    /// handler gets the reader itself, because it needs both parties and activities. Unknown tool
    /// ids throw PluginQueryException with code query_not_supported.
    /// </summary>
    public static async Task<object> ExecuteAsync(
        string toolId,
        string connectionId,
        JsonElement args,
        IPartiesProjectionReader reader,
        CancellationToken ct) => toolId switch
    {
        "parties_list_parties" => ListParties(connectionId, args, await reader.GetPartiesAsync(ct)),
        "parties_get_party" => GetParty(connectionId, args, await reader.GetPartiesAsync(ct)),
        "parties_list_contacts" => ListContacts(connectionId, args, await reader.GetPartiesAsync(ct)),
        "parties_get_contact" => GetContact(connectionId, args, await reader.GetPartiesAsync(ct)),
        "parties_list_activities" => await ListActivitiesAsync(connectionId, args, reader, ct),
        _ => throw new PluginQueryException("query_not_supported", $"Query '{toolId}' is not supported by this connector.")
    };

    private static PartyList ListParties(
        string connectionId,
        JsonElement args,
        IReadOnlyList<PartyProjection> parties)
    {
        var query = QueryArgs.OptionalString(args, "query");
        // When roles or statuses are not supplied, the defaults come from PartyRoles.All and
        // PartyStatuses.All.
        var roles = QueryArgs.OptionalStringArray(args, "roles", PartyRoles.All);
        var statuses = QueryArgs.OptionalStringArray(args, "statuses", PartyStatuses.All);

        // A party is kept when the text query matches its id, name, account code or email, it
        // holds at least one requested role, and its status is requested. An empty roles or
        // statuses list turns that filter off.
        var filtered = parties
            .Where(p => ReferencePaging.Matches(query, p.Id, p.Name, p.AccountCode, p.Email))
            .Where(p => roles.Count == 0 || p.Roles.Any(roles.Contains))
            .Where(p => statuses.Count == 0 || statuses.Contains(p.Status))
            .ToList();

        // Id and UpdatedUtc are the selectors given to SortAndPage, which returns the page rows
        // together with the page info placed on the list.
        var sorted = ReferencePaging.SortAndPage(
            args,
            filtered,
            p => p.Id,
            p => p.UpdatedUtc);

        var items = new List<Party>();
        items.AddRange(sorted.Rows.Select(p => ToParty(connectionId, p)));
        return new PartyList(items, sorted.Page);
    }

    private static Party GetParty(
        string connectionId,
        JsonElement args,
        IReadOnlyList<PartyProjection> parties)
    {
        var id = QueryArgs.RequiredString(args, "party_id");
        // String equality here is ordinal. If ids repeat, the first party in reader order wins.
        var party = parties.FirstOrDefault(p => p.Id == id)
                    ?? throw ReferencePaging.NotFound("party", id, "parties_list_parties");

        return ToParty(connectionId, party);
    }

    private static ContactList ListContacts(
        string connectionId,
        JsonElement args,
        IReadOnlyList<PartyProjection> parties)
    {
        var query = QueryArgs.OptionalString(args, "query");
        // Unlike roles, no default list is passed here, so party_ids has no fallback values.
        var partyIds = QueryArgs.OptionalStringArray(args, "party_ids");

        // Contacts are flattened into (party, contact) pairs so each contact keeps its owning
        // party. Because the query also matches the party name, searching a company name returns
        // all of its contacts.
        var contacts = parties
            .Where(p => partyIds.Count == 0 || partyIds.Contains(p.Id))
            .SelectMany(p => p.Contacts.Select(c => (Party: p, Contact: c)))
            .Where(x => ReferencePaging.Matches(query,
                x.Contact.Id, x.Contact.Name, x.Contact.Email, x.Party.Name))
            .ToList();

        // Contacts carry no timestamp of their own, so the owning party's UpdatedUtc is used for
        // sorting.
        var sorted = ReferencePaging.SortAndPage(
            args,
            contacts,
            x => x.Contact.Id,
            x => x.Party.UpdatedUtc);

        var items = new List<Contact>();
        items.AddRange(sorted.Rows.Select(x => ToContact(connectionId, x.Party, x.Contact)));
        return new ContactList(items, sorted.Page);
    }

    private static Contact GetContact(
        string connectionId,
        JsonElement args,
        IReadOnlyList<PartyProjection> parties)
    {
        var id = QueryArgs.RequiredString(args, "contact_id");
        // Parties are scanned in reader order. If two parties hold the same contact id, the
        // contact under the earlier party is returned.
        foreach (var party in parties)
        {
            var contact = party.Contacts.FirstOrDefault(c => c.Id == id);
            if (contact is not null)
                return ToContact(connectionId, party, contact);
        }

        throw ReferencePaging.NotFound("contact", id, "parties_list_contacts");
    }

    private static async Task<ActivityList> ListActivitiesAsync(
        string connectionId,
        JsonElement args,
        IPartiesProjectionReader reader,
        CancellationToken ct)
    {
        var query = QueryArgs.OptionalString(args, "query");
        var partyIds = QueryArgs.OptionalStringArray(args, "party_ids");
        var ownerIds = QueryArgs.OptionalStringArray(args, "owner_ids");
        var types = QueryArgs.OptionalStringArray(args, "types", ActivityTypes.All);
        var from = OptionalUtc(args, "occurred_from_utc");
        var to = OptionalUtc(args, "occurred_to_utc");

        // The ordinal dictionary only supplies party names for activity references. ToDictionary
        // throws if two parties share an id.
        var parties = (await reader.GetPartiesAsync(ct)).ToDictionary(p => p.Id, StringComparer.Ordinal);
        // party_ids goes to the reader and is applied again in memory, so the result does not
        // depend on what the reader filters. Once party_ids or owner_ids is given, activities with
        // no party or owner are dropped. The time window includes from and excludes to, so 09:00
        // to 10:00 keeps 09:00 but not 10:00.
        var activities = (await reader.GetActivitiesAsync(partyIds, ct))
            .Where(a => partyIds.Count == 0 || a.PartyId is not null && partyIds.Contains(a.PartyId))
            .Where(a => ownerIds.Count == 0 || a.OwnerId is not null && ownerIds.Contains(a.OwnerId))
            .Where(a => types.Count == 0 || types.Contains(a.ActivityType))
            .Where(a => from is null || a.OccurredUtc >= from)
            .Where(a => to is null || a.OccurredUtc < to)
            .Where(a => ReferencePaging.Matches(query, a.Id, a.Subject, a.Summary))
            .ToList();

        // The raw JSON text of the period argument is passed to SortAndPage as an extra pin. The
        // object check matters because TryGetProperty throws on JSON values that are not objects.
        var periodPin = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("period", out var period)
            ? period.GetRawText()
            : null;
        var sorted = ReferencePaging.SortAndPage(
            args,
            activities,
            a => a.Id,
            a => a.UpdatedUtc,
            periodPin);

        var items = new List<Activity>();
        items.AddRange(sorted.Rows.Select(a => ToActivity(connectionId, a, parties)));
        return new ActivityList(items, sorted.Page);
    }

    /// <summary>
    /// Parsing uses the invariant culture. AdjustToUniversal converts a value that has an offset,
    /// so 10:00+02:00 becomes 08:00 UTC. Text that cannot be parsed makes DateTime.Parse throw a
    /// FormatException.
    /// </summary>
    private static DateTime? OptionalUtc(JsonElement args, string name)
    {
        var value = QueryArgs.OptionalString(args, name);
        return value is null
            ? null
            : DateTime.Parse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal);
    }

    /// <summary>
    /// The credit limit becomes Money only when both the amount and the currency are present.
    /// Otherwise it is null.
    /// </summary>
    private static Party ToParty(string connectionId, PartyProjection p) =>
        new(p.Id, new(connectionId, p.EntityType, p.SourceId), p.UpdatedUtc, p.Kind,
            p.Name, p.Roles, p.Status, p.SourceStatus, p.Email, p.Phone, p.Address,
            p.AccountCode, p.Currency, p.PaymentTermsDays,
            p.CreditLimit is null || p.Currency is null
                ? null
                : Money.Of(p.CreditLimit.Value, p.Currency));

    /// <summary>
    /// The source reference uses the fixed entity type "contact", and the timestamp is the party's
    /// UpdatedUtc. The party link carries the party's id and name.
    /// </summary>
    private static Contact ToContact(
        string connectionId,
        PartyProjection party,
        ContactProjection c) =>
        new(c.Id,
            new(connectionId, "contact", c.SourceId),
            party.UpdatedUtc,
            c.Name,
            new(party.Id, "party", party.Name),
            c.Email,
            c.Phone,
            c.JobTitle,
            c.Status,
            c.SourceStatus);

    /// <summary>
    /// If an activity's party is not in the dictionary, the party reference keeps its id with a
    /// null name instead of failing. The owner name comes from the activity itself.
    /// </summary>
    private static Activity ToActivity(
        string connectionId,
        ActivityProjection a,
        IReadOnlyDictionary<string, PartyProjection> parties) =>
        new(a.Id,
            new(connectionId, a.EntityType, a.SourceId),
            a.UpdatedUtc,
            a.PartyId is null ? null : new(a.PartyId, "party", parties.GetValueOrDefault(a.PartyId)?.Name),
            a.OwnerId is null ? null : new(a.OwnerId, "user", a.OwnerName),
            a.ActivityType,
            a.Subject,
            a.OccurredUtc,
            a.DueUtc,
            a.Status,
            a.SourceStatus,
            a.Summary);
}
