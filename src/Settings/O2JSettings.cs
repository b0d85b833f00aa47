using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace outlook2jira.Settings
{
    /// <summary>
    /// The user's settings, read once from O2JSettings.json beside the program: the two flags and
    /// the Jira connections, which the dialogs address by their index.
    /// </summary>
    public class O2JSettings
    {
        public static O2JSettings Settings = JsonConvert.DeserializeObject<O2JSettings>(
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "O2JSettings.json")));

        public bool Logging { get; set; }
        public bool Debug { get; set; }
        public List<JiraConnection> Jira { get; set; }

        public bool isLogging() { return Logging; }
        public bool isDebug() { return Debug; }
        public string getJiraUrl(int index) { return Jira[index].Url; }
        public string getJiraUsername(int index) { return Jira[index].Username; }
        public string getJiraPassword(int index) { return Jira[index].Password; }
        public string getJiraDeploymentType(int index) { return Jira[index].DeploymentType; }
        public string getCopyDateToCFDate(int index) { return Jira[index].CopyDateToCFDate; }
    }

    public class JiraConnection
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>Constants.DEPLOYMENT_TYPE_SERVER or Constants.DEPLOYMENT_TYPE_CLOUD.</summary>
        public string DeploymentType { get; set; }
        /// <summary>Id of the custom field that takes the mail's date.</summary>
        public string CopyDateToCFDate { get; set; }
    }
}
