/*
 * Hosts a hidden web view that opens the Jira create-issue page for one configured connection,
 * fills summary, description and custom fields through injected scripts, then shows the trimmed
 * form for the user to submit. The server setup sends Basic credentials as request headers. The
 * cloud setup, when prefilling fails, drives the sign-in page through a chain of timer ticks on
 * one shared timer and reopens the create page once sign-in navigates on. After the form is shown,
 * each navigation is checked: a jump to a browse URL passes the issue key to the owning dialog and
 * closes; staying on the create page re-trims it. Event handlers unsubscribe themselves on entry,
 * so each subscription fires once and the next step re-arms what it needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Newtonsoft.Json;
using outlook2jira.RemoteClient;
using outlook2jira.Settings;

namespace outlook2jira
{
    public partial class CreateIssueWebView : Form
    {
        /// <summary>
        /// Shared by all instances; every per-connection value below is looked up through it with
        /// _index.
        /// </summary>
        private static O2JSettings _userProperties = O2JSettings.Settings;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Copied from settings once in the constructor, so later settings changes do not affect an
        /// open form.
        /// </summary>
        private string _jiraUsername;
        private string _jiraPassword;
        private string _jiraUrl;
        private string _projectId;
        private string _issueTypeId;
        private IssueFields _fields;
        private bool _assignToUser;
        private bool _logging;
        private bool _debug;

        private WebBrowser _newWindowBrowser;
        /// <summary>
        /// Limits the server-side retry in ReloadCreateIssueDialogOnce to one reload per form.
        /// </summary>
        private bool _reloadedCreateIssueDialog;
        /// <summary>
        /// One timer at a time drives the cloud sign-in steps; each step stops it and removes its
        /// own Tick handler before arming the next.
        /// </summary>
        private DispatcherTimer _dispatcherTimer;

        /// <summary>
        /// Seconds between the automated sign-in steps.
        /// </summary>
        private const int DISPATCHER_TIMESPAN = 2;
        /// <summary>
        /// Selects which configured Jira connection (URL, credentials, deployment type, date field)
        /// this form uses.
        /// </summary>
        private readonly int _index;

        /// <summary>
        /// Localized strings for the error message boxes.
        /// </summary>
        private System.Resources.ResourceManager _resMan = new System.Resources.ResourceManager("outlook2jira.WinFormStrings",
            System.Reflection.Assembly.GetExecutingAssembly());

        public CreateIssueWebView(int index, string projectId, string issueTypeId, IssueFields fields, bool assignToUser)
        {
            _index = index;
            _logging = _userProperties.isLogging();
            _debug = _userProperties.isDebug();

            // Lower-cased so the prefix check against the lower-cased page source after cloud
            // sign-in compares like with like.
            _jiraUrl = _userProperties.getJiraUrl(_index).ToLower();
            _jiraUsername = _userProperties.getJiraUsername(_index);
            _jiraPassword = _userProperties.getJiraPassword(_index);
            _issueTypeId = issueTypeId;
            _projectId = projectId;
            _fields = fields;
            _assignToUser = assignToUser;

            // webView1 exists only after InitializeComponent, so the script switch and navigation
            // must follow it; navigation starts before the form is shown.
            InitializeComponent();
            webView1.IsJavaScriptEnabled = true;
            OpenCreateIssueDialog();
        }

        /// <summary>
        /// Re-entered after cloud sign-in and on the one server reload; each call subscribes the
        /// handlers again, which stays balanced only because each handler removes itself when it
        /// fires.
        /// </summary>
        public void OpenCreateIssueDialog()
        {
            // Debug keeps the view visible throughout, letting every automated step be watched.
            if (_debug)
            {
                webView1.Visible = true;
            }
            else
            {
                webView1.Visible = false;
            }

            if (_userProperties.getJiraDeploymentType(_index).Equals(Constants.DEPLOYMENT_TYPE_SERVER))
            {
                webView1.ContentLoading += SetCookies;
            }
            webView1.NavigationCompleted += SetSummaryAndDescription;

            // Opens the create page already scoped to the chosen project and issue type through
            // the pid and issuetype query parameters.
            string url = _jiraUrl + "/secure/CreateIssue.jspa?pid=" + _projectId + "&issuetype=" + _issueTypeId;
            // Cloud relies on an existing browser session; if that is missing, prefilling fails
            // and the sign-in flow starts from the catch below.
            if (_userProperties.getJiraDeploymentType(_index).Equals(Constants.DEPLOYMENT_TYPE_CLOUD))
            {
                webView1.Navigate(url);
            }
            else // DEPLOYMENT_TYPE_SERVER
            {
                Dictionary<string, string> heads = new Dictionary<string, string>();
                // Basic credentials are base64 of UTF-8 "username:password", sent with this
                // request only.
                heads.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_jiraUsername + ":" + _jiraPassword)));
                heads.Add("X-Atlassian-Token", "no-check");

                Uri uri = new Uri(url);
                webView1.Navigate(uri, HttpMethod.Get, null, heads);
            }
        }

        /// <summary>
        /// Runs once on the first content load of a server page, setting the cookie through the
        /// page so Jira renders plain text areas that accept the .value writes below.
        /// </summary>
        private void SetCookies(object sender, WebViewControlContentLoadingEventArgs e)
        {
            webView1.ContentLoading -= SetCookies;

            // switch off rich text functionality of Jira
            string script = "document.cookie = 'jira.editor.user.mode=source';";
            webView1.InvokeScriptAsync("eval", new[] { script });
        }

        /// <summary>
        /// Fires on the first navigation completion; an element missing from the loaded page, such
        /// as a sign-in page, makes the scripts throw and routes into the catch.
        /// </summary>
        private async void SetSummaryAndDescription(object sender, WebViewControlNavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                _logger.Debug("SetSummaryAndDescription Web Error Status: " + e.WebErrorStatus);
                // Execution continues after the message, so a failed load still reaches the
                // prefill attempt and its fallback.
                MessageBox.Show(string.Format(_resMan.GetString("webViewBrowserError"), e.WebErrorStatus), _resMan.GetString("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            if (_logging)
            {
                _logger.Debug("SetSummaryAndDescription: Navigating to: " + e.Uri);
            }

            // Removed before the awaits so later navigations, such as the form submit, never
            // re-run the prefill.
            webView1.NavigationCompleted -= SetSummaryAndDescription;

            try
            {
                // JsonConvert.ToString yields an escaped double-quoted literal, so quotes and line
                // breaks in the mail text cannot break the script.
                string scriptDescription = string.Format("document.getElementById('description').value = {0};", JsonConvert.ToString(_fields.Description));
                await webView1.InvokeScriptAsync("eval", new[] { scriptDescription });
                string scriptSummary = string.Format("document.getElementById('summary').value = {0};", JsonConvert.ToString(_fields.Summary));
                await webView1.InvokeScriptAsync("eval", new[] { scriptSummary });
                // Not awaited; SetCustomfields catches per field and finally reveals the form
                // itself.
                SetCustomfields();
            }
            catch (Exception ex)
            {
                _logger.Debug("Could not set summary and description: " + ex.Message);
                // Cloud failures start automated sign-in; server failures get a single reload,
                // since credentials already travel in the headers.
                if (_userProperties.getJiraDeploymentType(_index).Equals(Constants.DEPLOYMENT_TYPE_CLOUD))
                {
                    if (_logging)
                    {
                        _logger.Debug("SetSummaryAndDescription: Go to Cloud Login Page");
                    }
                    OpenJiraCloudLoginPage();
                }
                else // DEPLOYMENT_TYPE_SERVER
                {
                    if (_logging)
                    {
                        _logger.Debug("SetSummaryAndDescription: Reload Create Issue Dialog");
                    }
                    ReloadCreateIssueDialogOnce("SetSummaryAndDescription");
                }
            }
        }

        private void OpenJiraCloudLoginPage()
        {
            webView1.Visible = false;
            webView1.NavigationCompleted += LoginToJiraCloud;
            // The username is escaped so characters such as '@' and '+' survive in the query
            // string.
            Uri uri = new Uri("https://id.atlassian.com/login?email=" + Uri.EscapeDataString(_jiraUsername));
            webView1.Navigate(uri);
        }

        /// <summary>
        /// Waits DISPATCHER_TIMESPAN seconds after the sign-in page loads before clicking, leaving
        /// time for the page to be ready.
        /// </summary>
        private void LoginToJiraCloud(object sender, WebViewControlNavigationCompletedEventArgs e)
        {
            webView1.NavigationCompleted -= LoginToJiraCloud;

            // start countdown to click login button on cloud login page
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += new EventHandler(DispatcherTimerClickLoginFirstTime);
            _dispatcherTimer.Interval = TimeSpan.FromSeconds(DISPATCHER_TIMESPAN);
            _dispatcherTimer.Start();
        }

        private void DispatcherTimerClickLoginFirstTime(object sender, EventArgs e)
        {
            _dispatcherTimer.Stop();
            // A new delegate for the same instance method compares equal, so this removes the
            // handler added earlier.
            _dispatcherTimer.Tick -= new EventHandler(DispatcherTimerClickLoginFirstTime);

            int cnt = 0;
            // The first click leads to the password step; if it throws, cnt records that.
            try
            {
                string scriptLogin = "document.getElementById('login-submit').click();";
                webView1.InvokeScript("eval", new[] { scriptLogin });

                // start countdown for entering password after login button click
                _dispatcherTimer = new DispatcherTimer();
                _dispatcherTimer.Tick += new EventHandler(DispatcherTimerEnterPassword);
                _dispatcherTimer.Interval = TimeSpan.FromSeconds(DISPATCHER_TIMESPAN);
                _dispatcherTimer.Start();
            }
            catch
            {
                cnt++;
            }

            try
            {
                // Subscribed before clicking 'continue' so the navigation that click starts is
                // seen; it is added whichever of the two clicks works.
                webView1.NavigationStarting += WaitForCloudLoginCompleted;
                string scriptContinue = "document.getElementById('continue').click();";
                webView1.InvokeScript("eval", new[] { scriptContinue });
            }
            catch
            {
                cnt++;
            }

            // Only when both scripts threw, meaning neither button was found, is the page shown
            // for manual sign-in.
            if (cnt == 2)
            {
                webView1.Visible = true;
            }
        }

        private void DispatcherTimerEnterPassword(object sender, EventArgs e)
        {
            _dispatcherTimer.Stop();
            _dispatcherTimer.Tick -= new EventHandler(DispatcherTimerEnterPassword);

            try
            {
                // The password is inserted as an escaped string literal, so quotes in it do not
                // end the script.
                string script = string.Format("document.getElementById('password').value = {0};", JsonConvert.ToString(_jiraPassword));
                webView1.InvokeScript("eval", new[] { script });

                // start countdown to click login button on login page second time
                _dispatcherTimer.Tick += new EventHandler(DispatcherTimerClickLoginSecondTime);
                _dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
                _dispatcherTimer.Start();
            }
            catch
            {
                // No password field, so the view is shown and the user can sign in by hand.
                webView1.Visible = true;
            }
        }

        private void DispatcherTimerClickLoginSecondTime(object sender, EventArgs e)
        {
            _dispatcherTimer.Stop();
            _dispatcherTimer.Tick -= new EventHandler(DispatcherTimerClickLoginSecondTime);

            try
            {
                string script = "document.getElementById('login-submit').click();";
                webView1.InvokeScript("eval", new[] { script });
            }
            catch
            {

            }

            // start countdown to check if login was unsuccessful
            _dispatcherTimer.Tick += new EventHandler(DispatcherTimerCheckForCloudLoginFailure);
            // The 6-second interval is also the marker WaitForCloudLoginCompleted uses to
            // recognize this stage, so both places must change together.
            _dispatcherTimer.Interval = TimeSpan.FromSeconds(6);
            _dispatcherTimer.Start();
        }

        private void DispatcherTimerCheckForCloudLoginFailure(object sender, EventArgs e)
        {
            _dispatcherTimer.Stop();
            _dispatcherTimer.Tick -= new EventHandler(DispatcherTimerCheckForCloudLoginFailure);

            // Six seconds after the final click the page should be on the Jira site; any other
            // source counts as a failed sign-in and closes the form.
            if (!webView1.Source.AbsoluteUri.ToLower().StartsWith(_jiraUrl))
            {
                if (_logging)
                {
                    _logger.Debug("CheckForCloudLoginIssues: Could not login to Jira Cloud.");
                }
                MessageBox.Show(_resMan.GetString("cloudWebLoginFailed"), _resMan.GetString("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                CleanupAndClose();
            }
        }

        private void WaitForCloudLoginCompleted(object sender, WebViewControlNavigationStartingEventArgs e)
        {
            // Any starting navigation cancels the pending failure check, the only step that waits
            // 6 s; an earlier step still runs when the sign-in page moves on to its next page. The
            // timer can still be null if this fires before the first tick.
            if (_dispatcherTimer != null && _dispatcherTimer.Interval == TimeSpan.FromSeconds(6))
            {
                _dispatcherTimer.Stop();
                _dispatcherTimer.Tick -= new EventHandler(DispatcherTimerCheckForCloudLoginFailure);
            }

            // Reaching the start page means sign-in succeeded; the create page is then reopened
            // and its completion runs the prefill again.
            if (e.Uri.AbsoluteUri.StartsWith("https://start.atlassian"))
            {
                if (_logging)
                {
                    _logger.Debug("WaitForCloudLoginCompleted: Jira Cloud Login completed");
                }
                webView1.NavigationStarting -= WaitForCloudLoginCompleted;
                _dispatcherTimer.Stop();
                webView1.Stop();
                OpenCreateIssueDialog();
            }
        }

        /// <summary>
        /// The first call reloads the page; later calls only log, which prevents an endless reload
        /// loop when the page never shows its fields.
        /// </summary>
        private void ReloadCreateIssueDialogOnce(string methodName)
        {
            if (!_reloadedCreateIssueDialog)
            {
                _reloadedCreateIssueDialog = true;
                OpenCreateIssueDialog();
            }
            if (_logging)
            {
                _logger.Debug(methodName + ": Could not set description. Probably CreateIssue page could not be displayed (SSL issue, Jira license, ...)");
            }
        }

        private async void SetCustomfields()
        {
            if (_logging)
            {
                _logger.Debug("SetCustomsfields: Set customfields");
            }

            // Each field is written separately, so one missing element only skips that field.
            foreach (CustomField customField in _fields.CustomField)
            {
                try
                {
                    // The configured copy-date field gets date conversion; any other field, or
                    // this one with an empty value, takes the plain-value path.
                    if (customField.Id.Equals(_userProperties.getCopyDateToCFDate(_index)) && !string.IsNullOrEmpty(customField.Value))
                    {
                        if (_logging)
                        {
                            _logger.Debug("SetCustomsfields: Setting copy date customfield " + customField.Id);
                        }

                        // 2018-11-30T00:25:00.000+0100
                        string cfValue = customField.Value.Insert(customField.Value.Length - 2, ":");
                        string inputFormat = @"yyyy-MM-ddTHH\:mm\:ss.fffzzz";
                        string format = GetDatePickerFormat();
                        // Maps the page's am/pm letter to the .NET designator, e.g. "h:mm a"
                        // becomes "h:mm tt"; every 'a' in the format is replaced.
                        format = format.Replace("a", "tt");

                        DateTime dateTimeValue = DateTime.ParseExact(cfValue, inputFormat, CultureInfo.InvariantCulture);
                        string script = string.Format("document.getElementById('{0}').value = '{1}';", customField.Id, dateTimeValue.ToString(format, CultureInfo.InvariantCulture));

                        await webView1.InvokeScriptAsync("eval", new[] { script });
                    }
                    else
                    {
                        if (_logging)
                        {
                            _logger.Debug("SetSummaryAndCustomsfields: Setting customfield " + customField.Id);
                        }

                        // The value becomes a single-quoted escaped literal, matching the quoting
                        // style of the script.
                        string script = string.Format("document.getElementById('{0}').value = {1};", customField.Id, JsonConvert.ToString(customField.Value, '\''));
                        await webView1.InvokeScriptAsync("eval", new[] { script });
                    }
                }
                catch
                {
                    if (_logging)
                    {
                        _logger.Debug("SetSummaryAndCustomsfields: Could not set field with ID " + customField.Id);
                    }
                }
            }

            // "assign to me" on issue create
            if (_assignToUser)
            {
                try
                {
                    string script = "document.getElementById('assign-to-me-trigger').click();";
                    await webView1.InvokeScriptAsync("eval", new[] { script });
                }
                catch
                {

                }
            }

            // load hide script, no empty screen for too long time
            HideContent();
            // The form is revealed only after prefilling so the user does not watch the fields
            // being filled.
            webView1.Visible = true;

            // Armed only now, so the first navigation after the form is shown, normally the
            // submit, is checked.
            webView1.NavigationStarting += CheckPageAfterFormSubmit;
        }

        /// <summary>
        /// The view is hidden on each navigation until the outcome is known.
        /// </summary>
        private void CheckPageAfterFormSubmit(object sender, WebViewControlNavigationStartingEventArgs e)
        {
            webView1.NavigationStarting -= CheckPageAfterFormSubmit;

            if (_logging)
            {
                _logger.Debug("CheckPageAfterFormSubmit: " + e.Uri);
            }

            webView1.Visible = false;

            string uri = e.Uri.AbsoluteUri;

            // Staying on the create page, e.g. after validation errors, re-trims the page once
            // loaded and re-arms this check.
            if (uri.StartsWith(_jiraUrl + "/secure/CreateIssue"))
            {
                if (_logging)
                {
                    _logger.Debug("CheckPageAfterFormSubmit: URL starts with /secure/CreateIssue");
                }
                HideContent();
                webView1.NavigationCompleted += HideContentAfterStayingOnPage;
                webView1.NavigationStarting += CheckPageAfterFormSubmit;
            }
            else if (uri.StartsWith(_jiraUrl + "/browse/"))
            {
                if (_logging)
                {
                    _logger.Debug("CheckPageAfterFormSubmit: URL starts with /browse, close window and cleanup");
                }

                // The last path segment of a browse URL is the new issue key, e.g.
                // ".../browse/ABC-12" gives "ABC-12".
                NotifyCreateIssueDialogAboutIssueCreation(uri.Split('/').Last());
                CleanupAndClose();
            }
            else
            {
                if (_logging)
                {
                    _logger.Debug("CheckCurrentPage: URL is " + uri + ", closing window and cleanup");
                }
                CleanupAndClose();
            }
        }

        private void HideContentAfterStayingOnPage(object sender, WebViewControlNavigationCompletedEventArgs e)
        {
            webView1.NavigationCompleted -= HideContentAfterStayingOnPage;
            HideContent();
            webView1.Visible = true;
        }

        /// <summary>
        /// Reads the date format Jira publishes in a meta tag; a throwing script or an empty result
        /// falls back to the default format.
        /// </summary>
        private string GetDatePickerFormat()
        {
            string format;
            try
            {
                string script = "document.head.querySelector(\"meta[name='ajs-date-complete'][content]\").content;";
                format = webView1.InvokeScript("eval", new[] { script });
            }
            catch
            {
                format = Constants.DEFAULT_DATE_PICKER_FORMAT;
            }

            if (string.IsNullOrEmpty(format))
            {
                format = Constants.DEFAULT_DATE_PICKER_FORMAT;
            }

            return format;
        }

        /// <summary>
        /// Skipped in debug so the full page stays visible; failures are ignored since trimming is
        /// only cosmetic.
        /// </summary>
        private async void HideContent()
        {
            if (!_debug)
            {
                try
                {
                    // Hiding the siblings of every ancestor of #issue-create leaves only that
                    // form's ancestor chain visible, then strips popups, help links and layout
                    // limits.
                    string script = @"$('#issue-create').parents().siblings().hide();
                                            $('.popup-trigger').hide();
                                            $('.help-lnk').hide();
                                            $('.issue-picker-popup').hide();
                                            $('body').css({'min-width':'0px'});
                                            $('#page-body > #content').css({ 'border-top':'0px'});";
                    await webView1.InvokeScriptAsync("eval", new[] { script });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Requires the form to have been shown with a CreateIssueDialog as Owner; otherwise the
        /// cast throws.
        /// </summary>
        private void NotifyCreateIssueDialogAboutIssueCreation(String issueKey)
        {
            ((CreateIssueDialog)Owner).AddAttachmentsAfterIssueCreation(issueKey);
        }

        /// <summary>
        /// Stops any pending navigation first so no further handlers fire while the form hides and
        /// closes.
        /// </summary>
        private void CleanupAndClose()
        {
            webView1.Stop();
            Hide();
            Close();
        }
    }
}
