/*
 * Hosts one of two web apps, teacher or student, inside a WebView2 control in a Windows Forms
 * window. Main picks the role from the executable name and then from command-line flags, and the
 * form constructor derives the start URL, title, header text and icon from that role. The layout
 * is built at once in the constructor, but the browser engine is created only after the window is
 * shown, so the toolbar buttons must cope with a CoreWebView2 that is still null. Engine
 * navigation and process events then set the text and colour of the bottom status label.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class MiriVikDesktop : Form
{
    /// <summary>
    /// Compared only against "teacher" throughout, so any other value takes the student branch.
    /// </summary>
    private readonly string role;
    private readonly string appUrl;
    private readonly string appTitle;
    /// <summary>
    /// Assigned in BuildInterface, but its CoreWebView2 stays null until InitializeBrowserAsync has
    /// finished EnsureCoreWebView2Async.
    /// </summary>
    private WebView2 browser;
    private Label status;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main(string[] args)
    {
        // The empty catch means a failing user32 call leaves default DPI handling in place instead
        // of stopping startup.
        try { SetProcessDPIAware(); } catch { }
        string exe = Path.GetFileNameWithoutExtension(Application.ExecutablePath).ToLowerInvariant();
        // For example, "Student-App.exe" lowers to "student-app" and selects student; any name
        // without that substring starts as teacher.
        string selected = exe.Contains("student") ? "student" : "teacher";
        // Flags are read after the name and in order, so they override it and the last one wins:
        // "--student --TEACHER" ends as teacher.
        foreach (string arg in args)
        {
            if (string.Equals(arg, "--student", StringComparison.OrdinalIgnoreCase)) selected = "student";
            if (string.Equals(arg, "--teacher", StringComparison.OrdinalIgnoreCase)) selected = "teacher";
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MiriVikDesktop(selected));
    }

    public MiriVikDesktop(string selectedRole)
    {
        role = selectedRole;
        bool teacher = role == "teacher";
        appUrl = teacher ? "https://tea.classroom.example/" : "https://stu.classroom.example/";
        appTitle = teacher ? "norrino · 教师端" : "norrino · 学生端";
        Text = appTitle;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(980, 680);
        Size = new Size(1440, 900);
        BackColor = Color.FromArgb(246, 243, 234);
        Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        Icon = IconFactory.Create(teacher);
        AutoScaleMode = AutoScaleMode.Dpi;
        BuildInterface(teacher);
        // Deferring engine setup to Shown lets the window appear before the engine loads;
        // InitializeBrowserAsync handles its own failures in its catch block.
        Shown += async delegate { await InitializeBrowserAsync(); };
    }

    private void BuildInterface(bool teacher)
    {
        Panel top = new Panel();
        top.Dock = DockStyle.Top;
        top.Height = 42;
        top.Padding = new Padding(14, 6, 10, 4);
        top.BackColor = Color.FromArgb(18, 63, 53);
        Controls.Add(top);

        Label brand = new Label();
        brand.AutoSize = false;
        brand.Dock = DockStyle.Left;
        brand.Width = 380;
        brand.Text = teacher ? "✦  norrino  ·  教师工作台" : "✦  norrino  ·  学生作业空间";
        brand.ForeColor = Color.FromArgb(255, 249, 226);
        brand.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
        brand.TextAlign = ContentAlignment.MiddleLeft;
        top.Controls.Add(brand);

        FlowLayoutPanel tools = new FlowLayoutPanel();
        tools.Dock = DockStyle.Right;
        tools.Width = 350;
        tools.FlowDirection = FlowDirection.RightToLeft;
        tools.WrapContents = false;
        tools.BackColor = Color.Transparent;
        tools.Padding = new Padding(0, 0, 0, 1);
        top.Controls.Add(tools);

        Button openBrowser = ToolbarButton("在浏览器打开");
        openBrowser.Click += delegate
        {
            // Hands appUrl to the shell's default browser; a failure is swallowed, so the click
            // then does nothing.
            try { Process.Start(new ProcessStartInfo(appUrl) { UseShellExecute = true }); } catch { }
        };
        tools.Controls.Add(openBrowser);

        Button refresh = ToolbarButton("刷新");
        // The null checks make these clicks no-ops before initialization completes or after it has
        // failed.
        refresh.Click += delegate { if (browser != null && browser.CoreWebView2 != null) browser.CoreWebView2.Reload(); };
        tools.Controls.Add(refresh);

        Button home = ToolbarButton("首页");
        // Unlike the first load, this navigation omits the "?desktop=" query.
        home.Click += delegate { if (browser != null && browser.CoreWebView2 != null) browser.CoreWebView2.Navigate(appUrl); };
        tools.Controls.Add(home);

        Panel bottom = new Panel();
        bottom.Dock = DockStyle.Bottom;
        bottom.Height = 27;
        bottom.BackColor = Color.FromArgb(239, 235, 224);
        bottom.Padding = new Padding(14, 0, 12, 0);
        Controls.Add(bottom);

        status = new Label();
        status.Dock = DockStyle.Fill;
        status.Text = "正在连接魔码思创线上平台…";
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.ForeColor = Color.FromArgb(72, 91, 79);
        status.Font = new Font("Microsoft YaHei UI", 8.5F);
        bottom.Controls.Add(status);

        browser = new WebView2();
        browser.Dock = DockStyle.Fill;
        browser.BackColor = Color.FromArgb(246, 243, 234);
        Controls.Add(browser);
        // Docked controls claim space in reverse z-order, so the bars sent to the back take their
        // edges first and the browser at the front fills what remains.
        browser.BringToFront();
        top.SendToBack();
        bottom.SendToBack();
    }

    private Button ToolbarButton(string text)
    {
        Button b = new Button();
        b.Text = text;
        b.AutoSize = true;
        b.Height = 28;
        // AutoSize widens the button to fit its text, while the minimum keeps it at least 72 by
        // 28.
        b.MinimumSize = new Size(72, 28);
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Color.FromArgb(107, 145, 128);
        b.FlatAppearance.BorderSize = 1;
        b.ForeColor = Color.FromArgb(255, 249, 226);
        b.BackColor = Color.FromArgb(33, 82, 67);
        b.Margin = new Padding(6, 1, 0, 0);
        b.Cursor = Cursors.Hand;
        return b;
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            // Each role gets its own user data folder, so cookies, logins and saved passwords
            // never share a profile between teacher and student.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriVik", role == "teacher" ? "TeacherBrowser" : "StudentBrowser");
            Directory.CreateDirectory(root);
            // Null for the browser folder and options uses the installed runtime; if there is
            // none, this or the next await throws into the catch below.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, root, null);
            await browser.EnsureCoreWebView2Async(env);
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
            browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
            browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
            browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = true;
            // Marking the request handled without supplying a window suppresses popups; the target
            // opens in this same view instead, and blank URIs are dropped.
            browser.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;
                if (!string.IsNullOrWhiteSpace(e.Uri)) browser.CoreWebView2.Navigate(e.Uri);
            };
            browser.CoreWebView2.NavigationStarting += delegate { status.Text = "正在载入魔码思创线上平台…"; };
            browser.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (e.IsSuccess)
                {
                    // Shows the host of the page actually loaded, which can differ from appUrl
                    // after a redirect or a followed link.
                    status.Text = (role == "teacher" ? "教师端" : "学生端") + "已连接 · " + browser.Source.Host;
                    status.ForeColor = Color.FromArgb(45, 106, 79);
                }
                else
                {
                    status.Text = "网络连接失败，请检查网络后点击“刷新”。";
                    status.ForeColor = Color.FromArgb(172, 67, 50);
                }
            };
            // Only the status changes here; reloading is left to the user through the refresh
            // button.
            browser.CoreWebView2.ProcessFailed += delegate
            {
                status.Text = "页面组件意外退出，请点击“刷新”重新载入。";
                status.ForeColor = Color.FromArgb(172, 67, 50);
            };
            // The role is appended as a query, e.g. "?desktop=teacher"; plain concatenation relies
            // on appUrl carrying no query of its own, which holds for both constants.
            browser.CoreWebView2.Navigate(appUrl + "?desktop=" + role);
        }
        catch (Exception exc)
        {
            status.Text = "无法启动网页组件";
            status.ForeColor = Color.FromArgb(172, 67, 50);
            DialogResult answer = MessageBox.Show(
                "这台电脑缺少 Microsoft Edge WebView2 运行组件，应用无法显示页面。\n\n是否打开微软官方安装页面？\n\n" + exc.Message,
                appTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer == DialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true }); } catch { }
            }
        }
    }
}

/// <summary>
/// Builds the window icon in code, so no icon file is needed.
/// </summary>
internal static class IconFactory
{
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// Draws a dark circle, a ten-point star in a role-dependent colour and a "&lt;/&gt;" label on
    /// a transparent 64x64 bitmap, then converts it to an Icon.
    /// </summary>
    public static Icon Create(bool teacher)
    {
        Bitmap bmp = new Bitmap(64, 64);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(18, 63, 53))) g.FillEllipse(b, 1, 1, 62, 62);
            using (SolidBrush star = new SolidBrush(teacher ? Color.FromArgb(244, 200, 74) : Color.FromArgb(240, 125, 145)))
            {
                // Vertices alternate between outer tips and inner corners, starting at the top tip
                // (32, 9) and going clockwise.
                Point[] pts = new Point[]{
                    new Point(32, 9), new Point(38, 23), new Point(54, 25), new Point(42, 36), new Point(46, 52),
                    new Point(32, 44), new Point(18, 52), new Point(22, 36), new Point(10, 25), new Point(26, 23)
                };
                g.FillPolygon(star, pts);
            }
            using (Font font = new Font("Consolas", 13F, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush br = new SolidBrush(Color.FromArgb(18, 63, 53)))
            using (StringFormat sf = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString("</>", font, br, new RectangleF(16, 23, 32, 19), sf);
            }
        }
        // GetHicon creates a separate unmanaged icon handle, which is why the bitmap can be
        // disposed straight after.
        IntPtr hicon = bmp.GetHicon();
        bmp.Dispose();
        using (Icon icon = Icon.FromHandle(hicon))
        {
            // The clone copies the image, so it outlives both the wrapper from FromHandle, which
            // the using block disposes, and the handle from GetHicon, which that wrapper never frees.
            Icon clone = (Icon)icon.Clone();
            // The handle is destroyed only after the clone exists; any failure here is ignored and
            // the clone is still returned.
            try { DestroyIcon(hicon); } catch { }
            return clone;
        }
    }
}
