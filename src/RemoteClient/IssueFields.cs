using System.Collections.Generic;

namespace outlook2jira.RemoteClient
{
    /// <summary>
    /// The fields taken from the mail for the new issue.
    /// </summary>
    public class IssueFields
    {
        public string Summary { get; set; }
        public string Description { get; set; }
        public List<CustomField> CustomField { get; set; } = new List<CustomField>();
    }

    public class CustomField
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }
}
