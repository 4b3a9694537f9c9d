/*
 * Registers five party tools as ToolDefinition entries under the group name parties, and keeps
 * their identifiers, titles and descriptions as string constants. Each definition takes its name
 * from Tools, the group from Name and its text from Descriptions, so these nested classes must
 * stay in step with Definitions. The three list tools share one set of numeric values and the two
 * single-record get tools another. Every entry is marked Implemented with a 30-second TimeSpan.
 */
namespace Quaberia.Insights.Contracts.Parties;

public static class PartiesToolGroup
{
    public const string Name = "parties";

    /// <summary>
    /// Adding a tool needs matching Tools and Descriptions constants; copying a neighbouring list
    /// or get entry keeps its numeric values the same as the others of its kind.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> Definitions =
    [
        new ToolDefinition(
            Tools.ListParties,
            Name,
            ToolStatus.Implemented,
            200,
            1048576,
            TimeSpan.FromSeconds(30),
            Descriptions.ListParties),
        new ToolDefinition(
            Tools.GetParty,
            Name,
            ToolStatus.Implemented,
            1,
            65536,
            TimeSpan.FromSeconds(30),
            Descriptions.GetParty),
        new ToolDefinition(
            Tools.ListContacts,
            Name,
            ToolStatus.Implemented,
            200,
            1048576,
            TimeSpan.FromSeconds(30),
            Descriptions.ListContacts),
        new ToolDefinition(
            Tools.GetContact,
            Name,
            ToolStatus.Implemented,
            1,
            65536,
            TimeSpan.FromSeconds(30),
            Descriptions.GetContact),
        new ToolDefinition(
            Tools.ListActivities,
            Name,
            ToolStatus.Implemented,
            200,
            1048576,
            TimeSpan.FromSeconds(30),
            Descriptions.ListActivities),
    ];

    /// <summary>
    /// Every name is the group Name, an underscore, then the operation, and some of these strings
    /// are also quoted literally inside Descriptions text.
    /// </summary>
    public static class Tools
    {
        public const string ListParties = "parties_list_parties";
        public const string GetParty = "parties_get_party";
        public const string ListContacts = "parties_list_contacts";
        public const string GetContact = "parties_get_contact";
        public const string ListActivities = "parties_list_activities";
    }

    /// <summary>
    /// Short readable labels, one for each Tools member under the same member name.
    /// </summary>
    public static class Titles
    {
        public const string ListParties = "List customers and suppliers";
        public const string GetParty = "Get customer or supplier";
        public const string ListContacts = "List contacts";
        public const string GetContact = "Get contact";
        public const string ListActivities = "List activities";
    }

    /// <summary>
    /// Descriptions name other tools by their literal strings, so renaming a Tools constant means
    /// editing these texts too; ListActivities also states the default period and where the
    /// resolved dates appear.
    /// </summary>
    public static class Descriptions
    {
        public const string ListParties =
            "Find customers, suppliers, prospects and partners by role and name. query searches id, name, account code and email. Use the returned id with parties_get_party; never guess ids.";
        public const string GetParty =
            "Read a customer/supplier/organisation profile, with policy-controlled personal fields.";
        public const string ListContacts =
            "List contact people and their organisation links. Filter by party_ids from parties_list_parties.";
        public const string GetContact =
            "Read one contact without implicitly retrieving all its communications.";
        public const string ListActivities =
            "Read bounded customer interaction summaries for the selected period (default last_30_days, in the company timezone; meta.effective_period carries the resolved dates). Some connectors require party_ids.";
    }
}
