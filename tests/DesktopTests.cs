using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Each test starts the program through its Main, with a local server as the framework's default
// web proxy, so that no request leaves this machine, and with a profile folder of its own.
public sealed class DesktopTests : IDisposable
{
    private const string Loading = "正在载入魔码思创线上平台…";
    private const string Failure = "网络连接失败，请检查网络后点击“刷新”。";
    private const string Connected = "教师端已连接 · 127.0.0.1";
    private const string Teacher = "norrino · 教师端 ✦  norrino  ·  教师工作台 Color [A=255, R=244, G=200, B=74]";
    // Windows Forms under Mono posts every await's continuation to the first thread that made a
    // control, so all the tests run the program on one UI thread that lives as long as they do.
    private static readonly BlockingCollection<string[]> runs = new BlockingCollection<string[]>();
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly List<string> requests = new List<string>();
    private readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
    private readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    // Answers a request line with a whole response; null closes the connection unanswered.
    private Func<string, string> answer = delegate(string line) { return line.StartsWith("CONNECT") ? null : Page("<p>page</p>"); };
    private Form form;

    static DesktopTests()
    {
        MethodInfo main = typeof(MiriVikDesktop).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        Thread ui = new Thread(delegate() { foreach (string[] args in runs.GetConsumingEnumerable()) main.Invoke(null, new object[] { args }); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
    }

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
        Stop();
        listener.Stop();
        WebRequest.DefaultWebProxy = proxy;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    [Fact]
    public void RoleFollowsTheLastSwitchElseTheName()
    {
        // With no switch, a copy of the program with "student" in its name shows the student window.
        string copy = Path.Combine(Directory.CreateDirectory(data).FullName, "MiriVikDesktop-student.exe");
        File.Copy(typeof(MiriVikDesktop).Assembly.Location, copy);
        ProcessStartInfo start = new ProcessStartInfo("mono", copy) { UseShellExecute = false };
        start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Port;
        using (Process named = Process.Start(start))
        {
            try
            {
                Until(delegate
                {
                    Process windows = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
                    string tree = windows.StandardOutput.ReadToEnd();
                    return tree.Contains("\"norrino · 学生端\"") && tree.Contains("\"✦  norrino  ·  学生作业空间\"");
                });
            }
            finally { named.Kill(); }
        }
        Start("--teacher", "--student");
        Assert.Equal("norrino · 学生端 ✦  norrino  ·  学生作业空间 Color [A=255, R=240, G=125, B=145]", Role());
        Stop();
        Start("--student", "--teacher");
        Assert.Equal(Teacher, Role());
        Stop();
        Start();
        Assert.Equal(Teacher, Role());
    }

    [Fact]
    public void FirstLoadShowsLoadingThenNetworkFailureOrTheHostLoaded()
    {
        ManualResetEvent held = new ManualResetEvent(false);
        answer = delegate { held.WaitOne(10000); return null; };
        Start();
        Until(delegate { return Status() == Loading; });
        Assert.Equal("https://tea.classroom.example/?desktop=teacher", On(delegate { return View().Source.AbsoluteUri; }));
        Assert.True(Directory.Exists(Path.Combine(data, "MiriVik", "TeacherBrowser")));
        held.Set();
        Until(delegate { return Status() == Failure; });
        // A redirect to another host name of this machine: the status names the host finally loaded.
        answer = delegate(string line) { return line.Contains("/first ") ? "HTTP/1.1 302 Found\r\nLocation: http://localhost:" + Port + "/final\r\n\r\n" : Page("final"); };
        Load("first");
        Until(delegate { return Status() == "教师端已连接 · localhost"; });
    }

    [Fact]
    public void HomeOpensTheRoleAddress()
    {
        LoadLocalPage();
        Click("首页");
        Until(delegate { return View().Source.AbsoluteUri == "https://tea.classroom.example/" && Count("CONNECT tea.classroom.example:443") == 2; });
    }

    [Fact]
    public void RefreshLoadsTheCurrentPageAgain()
    {
        LoadLocalPage();
        Click("刷新");
        Until(delegate { return Count("/page ") == 2; });
    }

    [Fact]
    public void NewWindowsLoadInTheSameViewAndEmptyOnesAreDropped()
    {
        answer = delegate(string line) { return line.StartsWith("CONNECT") ? null : Page("<p>Text <a href='/popup' target='_blank'>open</a></p>"); };
        LoadLocalPage();
        List<bool> handled = new List<bool>();
        On(delegate
        {
            Core().NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { handled.Add(e.Handled); };
            LinkLabel page = Find<LinkLabel>(form, null);
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { new LinkLabelLinkClickedEventArgs(page.Links[0]) });
            return 0;
        });
        Until(delegate { return Status() == Connected && View().Source.AbsoluteUri.EndsWith("/popup"); });
        Raise("NewWindowRequested", new CoreWebView2NewWindowRequestedEventArgs(""));
        Assert.Equal(Connected, On(Status));
        Assert.Equal(new bool[] { true, true }, handled);
    }

    [Fact]
    public void RendererFailureIsShown()
    {
        Start();
        Until(delegate { return Status() == Failure; });
        Raise("ProcessFailed", EventArgs.Empty);
        Assert.Equal("页面组件意外退出，请点击“刷新”重新载入。", On(Status));
    }

    [Fact]
    public void BrowserSetupFailureOffersTheInstallPage()
    {
        // LocalApplicationData below a file: the profile folder can't be made.
        File.WriteAllText(data, "");
        string root = Path.Combine(data, "below");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        string expected = null;
        try { Directory.CreateDirectory(Path.Combine(root, "MiriVik", "TeacherBrowser")); } catch (IOException e) { expected = e.Message; }
        Start();
        Until(delegate { return Application.OpenForms.Count == 2; });
        Form prompt = Application.OpenForms[1];
        Assert.Equal("无法启动网页组件", On(Status));
        Assert.Contains(expected, (string)prompt.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prompt));
        On(delegate { Find<Button>(prompt, delegate(Button b) { return b.Text == "No"; }).PerformClick(); return 0; });
        Until(delegate { return Application.OpenForms.Count == 1; });
        File.Delete(data);
    }

    private static string Page(string body)
    {
        return "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n" + body;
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
                    byte[] reply = Encoding.UTF8.GetBytes(answer(line) ?? "");
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            }
        }
        catch (Exception)
        {
            // The listener was stopped at the end of the test.
        }
    }

    private int Count(string part)
    {
        lock (requests) return requests.FindAll(delegate(string line) { return line.Contains(part); }).Count;
    }

    private void Start(params string[] args)
    {
        runs.Add(args);
        Until(delegate { return Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated; });
        form = Application.OpenForms[0];
    }

    private void Stop()
    {
        if (form == null) return;
        // A load still running would come back to the next test's window.
        Until(delegate { return Status() != Loading; });
        form = null;
        // The last window first: a prompt left open by a failed test ends before the main window.
        for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
        {
            Form open = Application.OpenForms[i];
            open.Invoke(new MethodInvoker(open.Close));
        }
        Until(delegate { return Application.OpenForms.Count == 0; });
    }

    // Opens a page of the local server once the first load has failed.
    private void LoadLocalPage()
    {
        Start();
        Until(delegate { return Status() == Failure; });
        Load("page");
        Until(delegate { return Status() == Connected; });
    }

    private void Load(string path)
    {
        On(delegate { Core().Navigate("http://127.0.0.1:" + Port + "/" + path); return 0; });
    }

    private void Click(string text)
    {
        On(delegate { Find<Button>(form, delegate(Button b) { return b.Text == text; }).PerformClick(); return 0; });
    }

    // Raises an event of the stand-in through its handlers, the way the runtime would.
    private void Raise(string name, EventArgs e)
    {
        On(delegate { return ((Delegate)typeof(CoreWebView2).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Core())).DynamicInvoke(Core(), e); });
    }

    // The window title, the brand text and the colour of the icon's star.
    private string Role()
    {
        return On(delegate { return form.Text + " " + Find<Label>(form, delegate(Label l) { return l.Parent.Dock == DockStyle.Top; }).Text + " " + form.Icon.ToBitmap().GetPixel(32, 16); });
    }

    private string Status()
    {
        return Find<Label>(form, delegate(Label l) { return l.Parent.Dock == DockStyle.Bottom; }).Text;
    }

    private WebView2 View()
    {
        return Find<WebView2>(form, null);
    }

    private CoreWebView2 Core()
    {
        return View().CoreWebView2;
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
