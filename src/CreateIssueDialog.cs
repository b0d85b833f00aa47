using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using outlook2jira.Settings;

namespace outlook2jira
{
    /// <summary>
    /// Owner of CreateIssueWebView. Holds the mail's attachment files and adds them to the issue
    /// that the web view reports as created.
    /// </summary>
    public class CreateIssueDialog : Form
    {
        private static O2JSettings _userProperties = O2JSettings.Settings;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly int _index;
        private readonly string[] _attachments;

        public CreateIssueDialog(int index, string[] attachments)
        {
            _index = index;
            _attachments = attachments;
        }

        public void AddAttachmentsAfterIssueCreation(string issueKey)
        {
            using (HttpClient client = new HttpClient())
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(_userProperties.getJiraUsername(_index) + ":" + _userProperties.getJiraPassword(_index))));
                // Jira refuses attachments without this header (XSRF check).
                client.DefaultRequestHeaders.Add("X-Atlassian-Token", "no-check");
                foreach (string file in _attachments)
                {
                    content.Add(new ByteArrayContent(File.ReadAllBytes(file)), "file", Path.GetFileName(file));
                }

                string url = _userProperties.getJiraUrl(_index) + "/rest/api/2/issue/" + issueKey + "/attachments";
                // Sent off the UI thread and waited for, so that the files are added before the window closes.
                HttpResponseMessage response = Task.Run(() => client.PostAsync(url, content)).Result;
                if (_userProperties.isLogging())
                {
                    _logger.Debug("AddAttachmentsAfterIssueCreation: " + issueKey + ", " + _attachments.Length + " file(s): " + response.StatusCode);
                }
            }
        }
    }
}
