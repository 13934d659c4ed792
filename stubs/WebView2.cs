// Stand-in for the WebView2 SDK and the Edge runtime behind it, compiled off Windows in place of
// the Microsoft.Web.WebView2 package. It is no renderer: it loads pages over HTTP or HTTPS with
// the framework's own web request and shows their text, with their links clickable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        // Raised by the runtime when its renderer process dies; the stand-in has none.
#pragma warning disable 67
        public event EventHandler ProcessFailed;
#pragma warning restore 67

        // Called on the UI thread, so the awaits come back to it and every event is raised there.
        public async void Navigate(string uri)
        {
            if (NavigationStarting != null) NavigationStarting(this, EventArgs.Empty);
            bool loaded = false;
            try
            {
                view.Source = new Uri(uri);
                using (WebResponse response = await WebRequest.Create(uri).GetResponseAsync())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string html = await reader.ReadToEndAsync();
                    view.Source = response.ResponseUri;
                    view.ShowPage(html);
                    loaded = true;
                }
            }
            catch (Exception)
            {
                // Unknown host, no connection or an HTTP error status: the load failed.
            }
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(loaded));
        }

        public void Reload()
        {
            if (view.Source != null) Navigate(view.Source.AbsoluteUri);
        }

        internal void Follow(string uri, bool newWindow)
        {
            if (newWindow)
            {
                CoreWebView2NewWindowRequestedEventArgs e = new CoreWebView2NewWindowRequestedEventArgs(uri);
                if (NewWindowRequested != null) NewWindowRequested(this, e);
                if (e.Handled) return;
            }
            // There are no other windows, so an unhandled new window opens in this view.
            Navigate(uri);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly LinkLabel page = new LinkLabel();

        public WebView2()
        {
            page.Dock = DockStyle.Fill;
            page.UseMnemonic = false;
            page.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e)
            {
                string[] link = (string[])e.Link.LinkData;
                CoreWebView2.Follow(link[0], link[1] != null);
            };
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; internal set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        // Shows the page's text, without its head, scripts and styles, a line for each block, with
        // each link in place; a link's data is its absolute address and whether it asks for a new
        // window.
        internal void ShowPage(string html)
        {
            RegexOptions options = RegexOptions.Singleline | RegexOptions.IgnoreCase;
            html = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>", "", options);
            StringBuilder text = new StringBuilder();
            List<LinkLabel.Link> links = new List<LinkLabel.Link>();
            int at = 0;
            foreach (Match m in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a\s*>|</?(\w*)[^>]*>", options))
            {
                text.Append(Plain(html.Substring(at, m.Index - at)));
                at = m.Index + m.Length;
                if (Regex.IsMatch(m.Groups[3].Value, @"^(br|p|div|li|tr|h\d)$", options)) text.Append('\n');
                string label = Plain(Regex.Replace(m.Groups[2].Value, "<[^>]*>", ""));
                Match href = Regex.Match(m.Groups[1].Value, @"href\s*=\s*[""']?([^""'\s>]*)", options);
                if (href.Success)
                {
                    string[] link = { new Uri(Source, WebUtility.HtmlDecode(href.Groups[1].Value)).AbsoluteUri, Regex.IsMatch(m.Groups[1].Value, @"target\s*=\s*[""']?_blank", options) ? "_blank" : null };
                    links.Add(new LinkLabel.Link(text.Length, label.Length, link));
                }
                text.Append(label);
            }
            text.Append(Plain(html.Substring(at)));
            page.Text = text.ToString();
            page.Links.Clear();
            foreach (LinkLabel.Link link in links) page.Links.Add(link);
        }

        private static string Plain(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(html, @"\s+", " "));
        }
    }
}
