using System;
using System.IO;
using System.Windows.Forms;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using outlook2jira.RemoteClient;

namespace outlook2jira
{
    /// <summary>
    /// The start does the mail client's part: it creates the owner dialog and the web view for one
    /// mail and runs the web view.
    /// Arguments: connection index, project id, issue type id, the mail as a JSON file (Summary,
    /// Description, CustomField: [{Id, Value}], Attachments: [file paths]) and "assign" for
    /// "assign to me".
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            int index = int.Parse(args[0]);
            // Dates stay text, as the mail client hands them on.
            JObject mail = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(args[3]), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            CreateIssueDialog dialog = new CreateIssueDialog(index, mail["Attachments"].ToObject<string[]>());
            CreateIssueWebView webView = new CreateIssueWebView(index, args[1], args[2], mail.ToObject<IssueFields>(), args.Length > 4 && args[4] == "assign");
            webView.Owner = dialog;

            // The cloud sign-in steps run on WPF DispatcherTimers, which tick only while the WPF
            // dispatcher is pumped; the Windows message loop does that by itself, Mono's does not.
            Timer pump = new Timer { Interval = 50 };
            pump.Tick += (sender, e) =>
            {
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            };
            pump.Start();
            Application.Run(webView);
            pump.Dispose();
        }
    }
}
