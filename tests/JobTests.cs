/*
 * Runs Program.Main end to end against a local Python server on port 8090, which is started for
 * each test in the constructor and killed in Dispose. Start writes the mail and two attachments to
 * a fresh folder, then runs Main under a WinForms timer that passes the web view to a per-test
 * callback and closes message boxes, keeping their captions. The server writes its requests to
 * stderr, which are collected into _requests and counted by Requests. Issue reads issues back over
 * REST, and Logged counts text in the program's log. O2JSettings.Settings is static and shared, so
 * tests that change it restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Toolkit.Forms.UI.Controls;
using Newtonsoft.Json.Linq;
using outlook2jira;
using outlook2jira.Settings;
using Xunit;

/// <summary>
/// Each test starts the Jira stand-in afresh, runs the program through its start as a user does,
/// and reads what the stand-in stored and logged.
/// </summary>
public class JobTests : IDisposable
{
    private const string Url = "http://127.0.0.1:8090";
    private readonly Process _jira;
    private readonly List<string> _requests = new List<string>();
    private readonly List<string> _messageBoxes = new List<string>();

    public JobTests()
    {
        string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs");
        // The arguments are the port and two accounts, whose passwords match the values that the
        // tests restore for connections 0 and 1.
        _jira = Process.Start(new ProcessStartInfo("python3", stubs + "/jira.py 8090 admin:admin first+jira@example.com:secret")
        {
            UseShellExecute = false,
            RedirectStandardError = true
        });
        // The handler runs on another thread, so the list is locked here and in Requests. At the
        // end of the stream Data can be null, which Requests skips.
        _jira.ErrorDataReceived += (sender, e) => { lock (_requests) _requests.Add(e.Data); };
        _jira.BeginErrorReadLine();
        // WebView.Map reads this, so the cloud sign-in host goes to the same local server.
        Environment.SetEnvironmentVariable("WEBVIEW_HOST_MAP", "id.atlassian.com=127.0.0.1:8090");
        // Waits at most 100 × 50 ms = 5 s for the server's "listening" line, then continues
        // whether or not it came.
        for (int i = 0; i < 100 && Requests("listening") == 0; i++)
        {
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        _jira.Kill();
        _jira.WaitForExit();
    }

    private int Requests(string line)
    {
        // Counts matching lines, not occurrences within a line.
        lock (_requests) return _requests.Count(request => request != null && request.Contains(line));
    }

    /// <summary>
    /// Runs the start with the mail's fields and two attachments; onTick sees the view every
    /// 100 ms while the window is open, 30 s at most. Message boxes are closed and their captions kept.
    /// </summary>
    private void Start(int index, string projectId, Action<WebView> onTick)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a.txt"), "first file");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "second file");
        // The summary and description hold both kinds of quote and a newline, and the tests expect
        // them back unchanged. The date carries a +0100 offset.
        JObject mail = new JObject
        {
            ["Summary"] = "Printer \"Floor 2\" isn't working",
            ["Description"] = "Line one with 'quotes' and \"more\"\nLine two",
            ["CustomField"] = new JArray(
                new JObject { ["Id"] = "customfield_10100", ["Value"] = "anna@example.com" },
                new JObject { ["Id"] = "customfield_10101", ["Value"] = "2018-11-30T00:25:00.000+0100" }),
            ["Attachments"] = new JArray(Path.Combine(folder, "a.txt"), Path.Combine(folder, "b.txt"))
        };
        File.WriteAllText(Path.Combine(folder, "mail.json"), mail.ToString());

        int ticks = 0;
        // The timer ticks on the message loop that Main runs, so the callbacks run on the UI
        // thread.
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += (sender, e) =>
            {
                // A broken job leaves the window open: it is closed after 30 s.
                if (++ticks == 300)
                {
                    Application.OpenForms.OfType<CreateIssueWebView>().First().Close();
                }
                // The forms are copied to a list because closing one changes Application.OpenForms
                // during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form is CreateIssueWebView)
                    {
                        // Takes the window's first control as the web view.
                        onTick((WebView)form.Controls[0]);
                    }
                    else if (form.GetType().Name.Contains("MessageBox"))
                    {
                        _messageBoxes.Add(form.Text);
                        form.Close();
                    }
                }
            };
            timer.Start();
            // Arguments are index, project id, issue type 10001, mail file and "assign". This
            // blocks until the window closes, after which the timer is disposed.
            Program.Main(new[] { index.ToString(), projectId, "10001", Path.Combine(folder, "mail.json"), "assign" });
        }
    }

    private const string Create = "document.getElementById('create-issue-submit').click();";

    /// <summary>
    /// Each time the view is shown, runs the next of the scripts: the user's changes and clicks.
    /// </summary>
    private static Action<WebView> WhenShown(params string[] scripts)
    {
        int shown = 0;
        return view =>
        {
            // Runs one script per tick while the view is visible, so a list of scripts is used up
            // over that many visible ticks.
            if (view.Visible && shown < scripts.Length)
            {
                view.InvokeScript("eval", new[] { scripts[shown++] });
            }
        };
    }

    /// <summary>
    /// Closes the window a second after the condition holds, as the user would.
    /// </summary>
    private static Action<WebView> CloseWhen(Func<bool> condition)
    {
        int ticks = 0;
        return view =>
        {
            // The && means only ticks where the condition holds are counted; the 10th, 1 s later,
            // closes the window once.
            if (condition() && ++ticks == 10)
            {
                view.FindForm().Close();
            }
        };
    }

    private static int Logged(string text)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outlook2jira.log");
        // The log outlives each test, so callers compare counts taken before and after a run; a
        // missing log counts as 0.
        return File.Exists(log) ? Regex.Matches(File.ReadAllText(log), Regex.Escape(text)).Count : 0;
    }

    private static JObject Issue(string key)
    {
        using (HttpClient client = new HttpClient())
        {
            client.DefaultRequestHeaders.Add("Authorization", "Basic YWRtaW46YWRtaW4=");
            HttpResponseMessage response = client.GetAsync(Url + "/rest/api/2/issue/" + key).Result;
            // Returns null on any failed status, so a null result for TEST-2 shows that no second
            // issue was made.
            return response.IsSuccessStatusCode ? JObject.Parse(response.Content.ReadAsStringAsync().Result) : null;
        }
    }

    [Fact]
    public void ServerCreatesIssueWithFieldsAndAttachments()
    {
        Start(0, "10000", WhenShown(Create));

        // 2018-11-30T00:25 at +01:00 is 2018-11-29 23:25 in UTC, so the expected value is
        // 29.11.2018 23:25.
        JObject fields = (JObject)Issue("TEST-1")["fields"];
        Assert.Equal("Printer \"Floor 2\" isn't working", (string)fields["summary"]);
        Assert.Equal("Line one with 'quotes' and \"more\"\nLine two", (string)fields["description"]);
        Assert.Equal("anna@example.com", (string)fields["customfield_10100"]);
        // The page's date-picker pattern is dd.MM.yyyy HH:mm; the tests run with TZ=UTC.
        Assert.Equal("29.11.2018 23:25", (string)fields["customfield_10101"]);
        Assert.Equal("admin", (string)fields["assignee"]);
        Assert.Equal(new[] { "a.txt:first file", "b.txt:second file" },
            fields["attachment"].Select(file => file["filename"] + ":" + file["content"]));
        Assert.Null(Issue("TEST-2"));
    }

    [Fact]
    public void RejectedSubmitKeepsTheFormForTheNextSubmit()
    {
        // The first script empties the summary before clicking Create; the second fills in the
        // summary and clicks again.
        Start(0, "10000", WhenShown("document.getElementById('summary').value = '';" + Create,
            "document.getElementById('summary').value = 'Second try';" + Create));

        // The cookie set on the first load switches the editor of the page served again.
        Assert.Equal(1, Requests("editor mode: source"));
        Assert.Equal("Second try", (string)Issue("TEST-1")["fields"]["summary"]);
        // Both attachments land on the one issue made by the second submit.
        Assert.Equal(2, Issue("TEST-1")["fields"]["attachment"].Count());
        Assert.Null(Issue("TEST-2"));
    }

    [Fact]
    public void LeavingTheFormClosesWithoutIssue()
    {
        Start(0, "10000", WhenShown("document.getElementById('cancel').click();"));

        Assert.Null(Issue("TEST-1"));
    }

    [Fact]
    public void FailedLoadShowsTheErrorAndTriesOnceMore()
    {
        // A wrong password makes the page load fail.
        O2JSettings.Settings.Jira[0].Password = "wrong";
        try
        {
            // Closes the window a second after two error boxes have been seen.
            Start(0, "10000", CloseWhen(() => _messageBoxes.Count >= 2));
        }
        finally
        {
            O2JSettings.Settings.Jira[0].Password = "admin";
        }

        Assert.Equal(new[] { "Error", "Error" }, _messageBoxes);
        // Two loads of the create page: the first try and one retry.
        Assert.Equal(2, Requests("GET /secure/CreateIssue.jspa"));
    }

    [Fact]
    public void PageWithoutFormIsReloadedOnce()
    {
        // Taken before the run because the log keeps earlier tests' lines.
        int before = Logged("Probably CreateIssue page could not be displayed");

        // Project 99999 is expected to bring two loads and two log lines without any message box.
        Start(0, "99999", CloseWhen(() => Requests("GET /secure/CreateIssue.jspa") >= 2));

        Assert.Equal(2, Requests("GET /secure/CreateIssue.jspa"));
        Assert.Equal(before + 2, Logged("Probably CreateIssue page could not be displayed"));
        Assert.Empty(_messageBoxes);
    }

    [Fact]
    public void CloudSignsInByScriptThenCreatesIssueOnce()
    {
        int filled = Logged("Set customfields");
        Start(1, "10000", WhenShown(Create));

        // The custom fields are filled exactly once in the cloud flow.
        Assert.Equal(filled + 1, Logged("Set customfields"));
        JObject fields = (JObject)Issue("TEST-1")["fields"];
        // The reporter is the cloud connection's account, which signed in by script.
        Assert.Equal("first+jira@example.com", (string)fields["reporter"]);
        Assert.Equal("Printer \"Floor 2\" isn't working", (string)fields["summary"]);
        Assert.Equal(2, fields["attachment"].Count());
        Assert.Null(Issue("TEST-2"));
    }

    [Fact]
    public void CloudWrongPasswordShowsTheSignInErrorAndCloses()
    {
        O2JSettings.Settings.Jira[1].Password = "wrong";
        try
        {
            // No callback acts, so the program must close the window itself after the sign-in
            // error; otherwise the 30 s limit closes it.
            Start(1, "10000", view => { });
        }
        finally
        {
            O2JSettings.Settings.Jira[1].Password = "secret";
        }

        Assert.Equal(new[] { "Error" }, _messageBoxes);
        // Exactly one sign-in POST was made, so there was no retry.
        Assert.Equal(1, Requests("POST /login"));
        Assert.Null(Issue("TEST-1"));
    }

    [Fact]
    public void CloudSignInPageWithoutPasswordIsShown()
    {
        // This e-mail has no account on the server; it is restored in finally.
        O2JSettings.Settings.Jira[1].Username = "nobody@example.com";
        string shown = null;
        try
        {
            Start(1, "10000", view =>
            {
                if (view.Visible)
                {
                    // Keeps the address of the first page that is shown, then closes the window.
                    shown = view.Source.Query;
                    view.FindForm().Close();
                }
            });
        }
        finally
        {
            O2JSettings.Settings.Jira[1].Username = "first+jira@example.com";
        }

        // The sign-in page's second page has no password field for this e-mail.
        Assert.Equal("?email=nobody%40example.com&step=password", shown);
        Assert.Empty(_messageBoxes);
    }
}
