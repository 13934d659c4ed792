using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Each test starts the program as its Main does, on a UI thread of its own, with a local server as
// the framework's default web proxy, so that no request leaves this machine, and with a profile
// folder of its own.
public sealed class DesktopTests : IDisposable
{
    private const string Failure = "网络连接失败，请检查网络后点击“刷新”。";
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly List<string> requests = new List<string>();
    private readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
    private readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    // Answers a request line with a whole response; null closes the connection unanswered.
    private Func<string, string> answer = delegate { return null; };
    private Thread ui;
    private Form form;

    public DesktopTests()
    {
        listener.Start();
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private int Port
    {
        get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
    }

    public void Dispose()
    {
        if (form != null) form.Invoke(new MethodInvoker(form.Close));
        if (ui != null) ui.Join(10000);
        listener.Stop();
        WebRequest.DefaultWebProxy = proxy;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    [Fact]
    public void FirstLoadShowsLoadingThenNetworkFailure()
    {
        ManualResetEvent held = new ManualResetEvent(false);
        answer = delegate { held.WaitOne(10000); return null; };
        Start();
        Until(delegate { return Status() == "正在载入魔码思创线上平台…"; });
        Assert.Equal("https://tea.classroom.example/?desktop=teacher", On(delegate { return Find<Microsoft.Web.WebView2.WinForms.WebView2>(null).Source.AbsoluteUri; }));
        Assert.True(Directory.Exists(Path.Combine(data, "MiriVik", "TeacherBrowser")));
        held.Set();
        Until(delegate { return Status() == Failure; });
    }

    private void Serve()
    {
        try
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    string line = reader.ReadLine();
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    lock (requests) requests.Add(line);
                    string reply = answer(line);
                    if (reply == null) continue;
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
        }
        catch (Exception)
        {
            // The listener was stopped at the end of the test.
        }
    }

    private void Start(params string[] args)
    {
        ui = new Thread(delegate() { typeof(MiriVikDesktop).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Until(delegate { return Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated; });
        form = Application.OpenForms[0];
    }

    // Waits up to 15 seconds for the condition, checked on the UI thread once the window is up.
    private void Until(Func<bool> done)
    {
        for (int i = 0; i < 300; i++)
        {
            if (form == null ? done() : On(done)) return;
            Thread.Sleep(50);
        }
        Assert.Fail("The expected state did not come.");
    }

    private T On<T>(Func<T> read)
    {
        return (T)form.Invoke(read);
    }

    private string Status()
    {
        return Find<Label>(delegate(Label l) { return l.Parent.Dock == DockStyle.Bottom; }).Text;
    }

    private T Find<T>(Predicate<T> match) where T : Control
    {
        return Find(form, match);
    }

    private static T Find<T>(Control root, Predicate<T> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            T found = c as T;
            if (found == null || (match != null && !match(found))) found = Find(c, match);
            if (found != null) return found;
        }
        return null;
    }
}
