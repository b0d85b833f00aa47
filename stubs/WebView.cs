// Stand-in for the Windows Community Toolkit's WinForms WebView, a renderer that is not served here
// (Windows-only EdgeHTML): only the members that CreateIssueWebView calls. It loads pages over
// HttpClient, runs their scripts and the form's scripts with Jint against a small document made
// from the page's HTML, paints the page's address and its elements' ids and values, and submits
// the page's form on Enter. The setting WEBVIEW_HOST_MAP ("host=127.0.0.1:port,...") sends a fixed
// outside host to a local stand-in server.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT
{
    /// <summary>
    /// Why a navigation failed: the HTTP status, or CannotConnect when nothing answered.
    /// </summary>
    public enum WebErrorStatus
    {
        CannotConnect,
        Unauthorized = 401,
        NotFound = 404
    }

    public class WebViewControlNavigationStartingEventArgs : EventArgs
    {
        public Uri Uri { get; internal set; }
    }

    public class WebViewControlContentLoadingEventArgs : EventArgs
    {
    }

    public class WebViewControlNavigationCompletedEventArgs : EventArgs
    {
        public Uri Uri { get; internal set; }
        public bool IsSuccess { get; internal set; }
        public WebErrorStatus WebErrorStatus { get; internal set; }
    }
}

namespace Microsoft.Toolkit.Forms.UI.Controls
{
    public class WebView : Control, ISupportInitialize
    {
        internal readonly CookieContainer Cookies = new CookieContainer();
        internal readonly HttpClient Client;
        private int _navigation;
        private Document _document;

        public WebView()
        {
            Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false });
            SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        public event EventHandler<WebViewControlNavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<WebViewControlContentLoadingEventArgs> ContentLoading;
        public event EventHandler<WebViewControlNavigationCompletedEventArgs> NavigationCompleted;

        public bool IsJavaScriptEnabled { get; set; }
        public bool IsPrivateNetworkClientServerCapabilityEnabled { get; set; }
        public Uri Source { get; private set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Navigate(string source)
        {
            Navigate(new Uri(source));
        }

        public void Navigate(Uri source)
        {
            Navigate(source, HttpMethod.Get);
        }

        /// <summary>
        /// Raises NavigationStarting for each hop (redirects are followed here), then ContentLoading
        /// and NavigationCompleted. Stop() or a newer navigation drops this one.
        /// </summary>
        public async void Navigate(Uri requestUri, HttpMethod httpMethod, string content = null, IEnumerable<KeyValuePair<string, string>> headers = null)
        {
            int navigation = ++_navigation;
            while (true)
            {
                await Task.Yield();
                if (navigation != _navigation) return;
                NavigationStarting?.Invoke(this, new WebViewControlNavigationStartingEventArgs { Uri = requestUri });
                if (navigation != _navigation) return;

                HttpRequestMessage request = new HttpRequestMessage(httpMethod, Map(requestUri));
                if (content != null)
                {
                    request.Content = new StringContent(content, Encoding.UTF8, "application/x-www-form-urlencoded");
                }
                foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
                {
                    request.Headers.Add(header.Key, header.Value);
                }

                HttpResponseMessage response = null;
                string html = "";
                try
                {
                    response = await Client.SendAsync(request);
                    html = await response.Content.ReadAsStringAsync();
                }
                catch (HttpRequestException)
                {
                }
                if (navigation != _navigation) return;

                if (response?.Headers.Location != null)
                {
                    // A redirect is a GET of the new address, without the first request's headers.
                    requestUri = new Uri(requestUri, response.Headers.Location);
                    httpMethod = HttpMethod.Get;
                    content = null;
                    headers = null;
                    continue;
                }

                Source = requestUri;
                _document = new Document(this, html);
                ContentLoading?.Invoke(this, new WebViewControlContentLoadingEventArgs());
                _document.RunPageScripts();
                Invalidate();
                NavigationCompleted?.Invoke(this, new WebViewControlNavigationCompletedEventArgs
                {
                    Uri = requestUri,
                    IsSuccess = response != null && response.IsSuccessStatusCode,
                    WebErrorStatus = response == null ? WebErrorStatus.CannotConnect : (WebErrorStatus)response.StatusCode
                });
                return;
            }
        }

        public void Stop()
        {
            _navigation++;
        }

        /// <summary>
        /// Runs the script given as the first argument; the name ("eval") is not looked at. A script
        /// error is thrown as JavaScriptException.
        /// </summary>
        public string InvokeScript(string scriptName, IEnumerable<string> arguments)
        {
            return _document.Engine.Evaluate(arguments.First()).ToString();
        }

        public Task<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments)
        {
            return Task.FromResult(InvokeScript(scriptName, arguments));
        }

        /// <summary>
        /// The address a request really goes to: a host named in WEBVIEW_HOST_MAP goes to its
        /// local address over http.
        /// </summary>
        internal static Uri Map(Uri uri)
        {
            foreach (string pair in (Environment.GetEnvironmentVariable("WEBVIEW_HOST_MAP") ?? "").Split(','))
            {
                string[] hostAndAddress = pair.Split('=');
                if (hostAndAddress[0] == uri.Host)
                {
                    return new Uri("http://" + hostAndAddress[1] + uri.PathAndQuery);
                }
            }
            return uri;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                Focus();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Enter)
            {
                _document?.Elements.FirstOrDefault(element => element.tag == "form")?.submit();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            IEnumerable<string> lines = _document?.Elements.Where(element => element.id != null && !element.hidden)
                .Select(element => element.id + ": " + element.value) ?? new string[0];
            e.Graphics.DrawString(Source + "\n\n" + string.Join("\n", lines), Font, Brushes.Black, ClientRectangle);
        }
    }

    /// <summary>
    /// The page's elements, with the members that the scripts use under their DOM names.
    /// </summary>
    public class Document
    {
        internal readonly WebView View;
        internal readonly Engine Engine = new Engine();
        internal readonly List<Element> Elements = new List<Element>();
        private readonly string _html;

        internal Document(WebView view, string html)
        {
            View = view;
            _html = html;
            Element form = null;
            foreach (Match tag in Regex.Matches(html, @"<(/?\w+)([^>]*)>([^<]*)"))
            {
                if (tag.Groups[1].Value == "/form")
                {
                    form = null;
                    continue;
                }
                Element element = new Element { document = this, tag = tag.Groups[1].Value, form = form };
                // Inputs take their value from the attribute, other elements from their text.
                if (element.tag != "input")
                {
                    element.value = WebUtility.HtmlDecode(tag.Groups[3].Value);
                }
                foreach (Match attribute in Regex.Matches(tag.Groups[2].Value, "([\\w-]+)=\"([^\"]*)\""))
                {
                    typeof(Element).GetField(attribute.Groups[1].Value)?.SetValue(element, WebUtility.HtmlDecode(attribute.Groups[2].Value));
                }
                if (element.tag == "form")
                {
                    form = element;
                }
                Elements.Add(element);
            }

            Engine.SetValue("document", this);
            Engine.SetValue("newRequest", new Func<XMLHttpRequest>(() => new XMLHttpRequest(view)));
            Engine.Execute("function XMLHttpRequest() { return newRequest(); }");
        }

        internal void RunPageScripts()
        {
            foreach (Match script in Regex.Matches(_html, "<script>(.*?)</script>", RegexOptions.Singleline))
            {
                Engine.Execute(script.Groups[1].Value);
            }
        }

        public Document head
        {
            get { return this; }
        }

        /// <summary>
        /// Setting a cookie keeps it for the next requests to the page's folder, as a browser does.
        /// </summary>
        public string cookie
        {
            set { View.Cookies.SetCookies(new Uri(WebView.Map(View.Source), "."), value); }
        }

        public Element getElementById(string id)
        {
            return Elements.FirstOrDefault(element => element.id == id);
        }

        /// <summary>
        /// Takes only a selector of the form tag[attribute='value'][attribute].
        /// </summary>
        public Element querySelector(string selector)
        {
            Match match = Regex.Match(selector, @"^(\w+)\[([\w-]+)='([^']*)'\]\[([\w-]+)\]$");
            return Elements.FirstOrDefault(element => element.tag == match.Groups[1].Value
                && element.Attribute(match.Groups[2].Value) == match.Groups[3].Value
                && element.Attribute(match.Groups[4].Value) != null);
        }
    }

    public class Element
    {
        public string id, name, type, value, content, href, onclick, action;
        public bool hidden;
        internal string tag;
        internal Element form;
        internal Document document;

        internal string Attribute(string attribute)
        {
            return (string)typeof(Element).GetField(attribute)?.GetValue(this);
        }

        /// <summary>
        /// Runs onclick; without one a submit button submits its form and a link is followed.
        /// </summary>
        public void click()
        {
            if (onclick != null)
            {
                document.Engine.Evaluate(onclick);
            }
            else if (type == "submit")
            {
                form.submit();
            }
            else if (href != null)
            {
                document.View.Navigate(new Uri(document.View.Source, href));
            }
        }

        /// <summary>
        /// Posts the form's named fields to its action, as a navigation.
        /// </summary>
        public void submit()
        {
            string body = string.Join("&", document.Elements.Where(element => element.form == this && element.name != null)
                .Select(element => Uri.EscapeDataString(element.name) + "=" + Uri.EscapeDataString(element.value ?? "")));
            document.View.Navigate(new Uri(document.View.Source, action), HttpMethod.Post, body);
        }
    }

    /// <summary>
    /// A synchronous request from a page's script, with the view's cookies.
    /// </summary>
    public class XMLHttpRequest
    {
        private readonly WebView _view;
        private HttpRequestMessage _request;
        public int status;

        internal XMLHttpRequest(WebView view)
        {
            _view = view;
        }

        public void open(string method, string url)
        {
            _request = new HttpRequestMessage(new HttpMethod(method), WebView.Map(new Uri(_view.Source, url)));
        }

        public void send(string body)
        {
            _request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
            status = (int)Task.Run(() => _view.Client.SendAsync(_request)).Result.StatusCode;
        }
    }
}
