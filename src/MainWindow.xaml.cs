/*
 * Bridges a remote server to QuickBooks Desktop on this PC, from a window that lives mostly in the
 * tray. The constructor hides the window on its first activation and opens a loopback HTTP
 * listener that answers health pings. When saved credentials exist, it also starts an
 * AgentSocketClient whose callback moves each "qb.status" or "qb.xml" action onto the UI thread
 * and answers it through GetQuickBooksStatus or RunQbXml. RunQbXml accepts only query requests and
 * keeps one QBXMLRP connection and ticket in _qbRp and _qbTicket across iterator continues, ending
 * them when the iterator runs out or a step fails. Login, logout and silent re-login share one
 * HttpClient and keep the token, user and password in AppSettings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace WelreTro
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Loopback listener created by StartHttpListener and stopped and closed by both exit
        /// paths.
        /// </summary>
        private HttpListener? _listener;
        /// <summary>
        /// Created in StartHttpListener. Cancelling it ends ListenLoop's wait for the next request.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set only by the two exit paths. While it is true, AppWindow_Closing lets the close go
        /// through and MainWindow_Activated no longer hides the window.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Replaced on each StartAgentSocket call, which stops the previous client first. Null
        /// until a logged-in start.
        /// </summary>
        private AgentSocketClient? _agentSocket;
        /// <summary>
        /// While true, AskForPassword does nothing and ReloginAsync returns "" without posting.
        /// Only Login_Click and Logout_Click clear it.
        /// </summary>
        private bool _waitingForPassword = false;
        /// <summary>
        /// Used both in the listener prefix and in the /health reply.
        /// </summary>
        private readonly int _port = 47892;
        // WELRETRO_SERVER_URL points the agent at another server, such as the stand-in in stubs/AgentServer.
        private readonly string _serverUrl = Environment.GetEnvironmentVariable("WELRETRO_SERVER_URL") ?? "https://connector-server.example";
        /// <summary>
        /// One client shared by login, logout and ReloginAsync. Each call builds the full URL from
        /// _serverUrl.
        /// </summary>
        private readonly HttpClient _http = CreateHttp();
        /// <summary>
        /// True until the first Activated event or a tray show. The first activation hides the
        /// window, so the app starts in the tray.
        /// </summary>
        private bool _firstActivation = true;

        // A problem alert pops the window up once per streak. Cleared on a good refresh.
        private bool _qbProblemShown = false;

        // ----- QuickBooks session -----
        // One QBXMLRP connection and one ticket held open while an iterator query continues.
        private dynamic? _qbRp;
        /// <summary>
        /// Null when no session is held. RunQbXml sets it together with _qbRp, and EndQbSession
        /// clears both.
        /// </summary>
        private string? _qbTicket;

        private static HttpClient CreateHttp()
        {
            return new HttpClient();
        }

        /// <summary>
        /// Each command wraps a window method in a RelayCommand. ShowWindowCommand also becomes the
        /// tray icon's left-click command below.
        /// </summary>
        public ICommand ShowWindowCommand { get; }
        public ICommand ExitCommand { get; }

        /// <summary>
        /// The named controls exist only after InitializeComponent, and StartHttpListener,
        /// StartAgentSocket and UpdateCompanyFileLabel all write to them, so those calls come last.
        /// </summary>
        public MainWindow()
        {
            ShowWindowCommand = new RelayCommand(ShowFromTray);
            ExitCommand = new RelayCommand(ExitFromTray);
            this.InitializeComponent();
            // Prefilling the saved user means a new sign-in needs only the password.
            if (!string.IsNullOrWhiteSpace(AppSettings.Username))
            {
                LoginUserText.Text = AppSettings.Username;
            }

            // Crisp ICO (all sizes), not the embedded exe icon
            AppWindow.SetIcon("Assets/TrayIcon.ico");

            // Tray click = restore
            TrayIcon.LeftClickCommand = ShowWindowCommand;
            // The tray menu opens on a left, double or right click.
            TrayIcon.PopupActivation = H.NotifyIcon.Core.PopupActivationMode.LeftClick
                                     | H.NotifyIcon.Core.PopupActivationMode.DoubleClick
                                     | H.NotifyIcon.Core.PopupActivationMode.RightClick;
            // The title shows the assembly's version.
            var ver = typeof(MainWindow).Assembly.GetName().Version;
            var verStr = ver == null ? "1.0.3" : ver.Major + "." + ver.Minor + "." + ver.Build;
            Title = "Pririno QB Agent " + verStr;
            TrayIcon.ToolTipText = "Pririno QB Agent " + verStr + " – click to open";

            // Keeps the window out of the taskbar and the task switchers, so the tray icon is the
            // only way back in.
            AppWindow.IsShownInSwitchers = false;

            // Activated performs the startup hide; Closing turns a close into a hide.
            Activated += MainWindow_Activated;
            AppWindow.Closing += AppWindow_Closing;

            // Removes the maximize box. ShowFromTray removes it again before each show.
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
                presenter.IsMaximizable = false;

            // Both services start here, at construction, so the agent works while the window stays
            // hidden.
            StartHttpListener();
            StartAgentSocket();
            UpdateCompanyFileLabel();
        }

        /// <summary>
        /// The first activation after launch hides the window. An activation raised by ShowFromTray
        /// is let through once, and the _openingFromTray flag is consumed on that event.
        /// </summary>
        private void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
        {
            // This activation comes from ShowFromTray.
            // Do not hide the window again here.
            if (_openingFromTray)
            {
                _openingFromTray = false;
                _firstActivation = false;
                return;
            }

            // The _isClosing check keeps a shutdown from being followed by a hide.
            if (_firstActivation && !_isClosing)
            {
                _firstActivation = false;
                AppWindow.Hide();
            }
        }
        /// <summary>
        /// Set by ShowFromTray just before Activate; read and reset by the next Activated event.
        /// </summary>
        private bool _openingFromTray = false;

        /// <summary>
        /// Called from the tray command, from NoteQbProblem and from AskForPassword. A call made
        /// off the UI thread re-posts itself to the dispatcher and returns.
        /// </summary>
        private void ShowFromTray()
        {
            if (!this.DispatcherQueue.HasThreadAccess)
            {
                this.DispatcherQueue.TryEnqueue(ShowFromTray);
                return;
            }

            // Clearing _firstActivation here stops the startup hide from undoing a show that
            // arrives before the window was ever activated.
            _firstActivation = false;
            _openingFromTray = true;

            // Do this before Show. Re-applying IsMaximizable after the window is
            //  showing lets WinUI restore the maximize box the window opened with.
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
                presenter.IsMaximizable = false;

            AppWindow.Show();
            Activate();
        }
        /// <summary>
        /// Order matters. _isClosing is set first so AppWindow_Closing does not cancel the exit.
        /// The QuickBooks session is ended, the listener loop and listener are stopped, and the
        /// tray icon and socket are released before the app exits.
        /// </summary>
        private void ExitFromTray()
        {
            _isClosing = true;
            EndQbSession();
            // Cancelling wakes ListenLoop's WaitAsync with OperationCanceledException, which
            // breaks the loop.
            _cts?.Cancel();
            try
            {
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }

            // Disposing the tray icon removes it from the notification area before the process
            // ends.
            TrayIcon.Dispose();

            _agentSocket?.Stop();
            Application.Current.Exit();
        }

        // ----- TRAY & WINDOW -----
        private void HideToTray_Click(object sender, RoutedEventArgs e)
        {
            AppWindow.Hide();
        }

        /// <summary>
        /// Awaits the picker, then refreshes the label. The resize is queued on the dispatcher so
        /// it runs after layout has taken in the new text.
        /// </summary>
        private async void SetCompanyFile_Click(object sender, RoutedEventArgs e)
        {
            await SetCompanyFileAsync();
            UpdateCompanyFileLabel();

            // The company file label may have changed height. Fit the window again.
            this.DispatcherQueue.TryEnqueue(SizeToContent);
        }

        // A typed path beats the browse popup.
        // Typing also works from a Remote Desktop session.
        private void SaveCompanyPath_Click(object sender, RoutedEventArgs e)
        {
            // Typed values are validated so a bad path cannot get saved.
            var typed = CleanPath(CompanyPathInput.Text);
            // Input made only of spaces, quotes or line breaks ends up empty after CleanPath.
            if (typed.Length == 0)
            {
                StatusText.Text = "Paste the full path to the company file.";
                return;
            }

            string full;
            try
            {
                // Resolves a relative path against the current directory. Malformed input throws
                // and is reported instead of being saved.
                full = Path.GetFullPath(typed);
            }
            catch
            {
                StatusText.Text = "That path is not valid. Paste the full path to the .qbw file.";
                return;
            }

            // A folder is accepted as a shortcut for the single company file inside it.
            if (Directory.Exists(full))
            {
                string[] qbw;
                try
                {
                    // Looks only at the top level of the folder. A folder that cannot be read
                    // lands in the catch.
                    qbw = Directory.GetFiles(full, "*.qbw");
                }
                catch
                {
                    StatusText.Text = "That is a folder, and this app cannot read it.";
                    return;
                }

                // A folder holding exactly one .qbw means that company file.
                if (qbw.Length == 1) full = qbw[0];
                else
                {
                    StatusText.Text = qbw.Length == 0
                        ? "That is a folder, and there is no .qbw file in it."
                        : "That folder has more than one company file. Paste the path to the .qbw file.";
                    return;
                }
            }

            // Applies both to a typed file path and to the .qbw picked out of a folder.
            if (!File.Exists(full))
            {
                StatusText.Text = "Can't find that file:\n" + full;
                return;
            }

            // The comparison ignores case, so "Books.QBW" and "Books.qba" both pass.
            var ext = Path.GetExtension(full);
            if (!ext.Equals(".qbw", StringComparison.OrdinalIgnoreCase) &&
                !ext.Equals(".qba", StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text = "That file is not a QuickBooks company file. Use the .qbw file.";
                return;
            }

            // Resetting _qbProblemShown lets the next QuickBooks problem bring the window up again
            // for this new path.
            AppSettings.CompanyFilePath = full;
            CompanyPathInput.Text = full; // show the cleaned path
            UpdateCompanyFileLabel();
            _qbProblemShown = false;
            StatusText.Text = "Company file path saved";
        }

        /// <summary>
        /// Free text fields carry hidden marks through a paste: line breaks, quotes and trailing slashes.
        /// </summary>
        private static string CleanPath(string? raw)
        {
            // Trims spaces, then straight and curly quotes from both ends, then drops CR, LF and
            // zero-width spaces. For example, `  "C:\Data\Co.qbw\"  ` becomes `C:\Data\Co.qbw\` at
            // this point.
            var s = (raw ?? "").Trim().Trim('"', '\'', '“', '”', '‘', '’');
            s = s.Replace("\r", "").Replace("\n", "").Replace("\u200B", "").Trim();
            while (s.EndsWith('\\') || s.EndsWith('/')) s = s[..^1].TrimEnd();
            return s;
        }

        /// <summary>
        /// Win32 GetSystemMetrics indices. The values returned are in physical pixels, so
        /// SizeToContent adds them after scaling the content.
        /// </summary>
        private const int SM_CXFRAME = 32;   // sizing border width, per side
        private const int SM_CYFRAME = 33;   // sizing border height, per side
        private const int SM_CYCAPTION = 4;  // caption height
        private const int SM_CXPADDEDBORDER = 92;

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// 96 DPI counts as 100 percent, so 144 DPI gives 1.5. A zero from GetDpiForWindow falls
        /// back to 1.0.
        /// </summary>
        private double GetDpiScale()
        {
            uint dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
            return dpi > 0 ? dpi / 96.0 : 1.0;
        }

        /// <summary>
        /// Fits the window height to its content, measured at the window's width.
        /// Run again after a refresh or a new company file, so it keeps up with the text.
        /// </summary>
        private void SizeToContent()
        {
            // Guards against a call made before the markup has built the content.
            if (RootContent == null) return;

            double scale = GetDpiScale();
            if (scale <= 0) scale = 1.0;

            var area = Microsoft.UI.Windowing.DisplayArea.Primary.WorkArea;

            // A quarter of the work area wide, kept between a fifth and a third.
            int width = area.Width / 4;
            // On a 1920-pixel work area this gives 480, which already lies between 384 and 640.
            width = Math.Clamp(width, area.Width / 5, area.Width / 3);

            double pad = 0;
            double padVert = 0;
            // RootContent is measured without its ScrollViewer's padding, so that padding is taken
            // from the width and added back to the height.
            if (RootContent.Parent is Microsoft.UI.Xaml.Controls.ScrollViewer sv)
            {
                pad = sv.Padding.Left + sv.Padding.Right;
                padVert = sv.Padding.Top + sv.Padding.Bottom;
            }

            // Wrapped text reports a single-line height if the width is not pinned first.
            double contentBudget = width / scale - pad;
            if (contentBudget < 1) contentBudget = width / scale;
            RootContent.Measure(new Windows.Foundation.Size(contentBudget, double.PositiveInfinity));

            // Content height plus padding is scaled to pixels and rounded up, then the caption,
            // two frame heights and two padded borders are added. For example, 400 units at scale
            // 1.5 gives 600 pixels before the frame metrics.
            int height = (int)Math.Ceiling((RootContent.DesiredSize.Height + padVert) * scale)
                       + GetSystemMetrics(SM_CYCAPTION)
                       + GetSystemMetrics(SM_CYFRAME) * 2
                       + GetSystemMetrics(SM_CXPADDEDBORDER) * 2;

            // Both sizes are capped to leave at least 16 pixels of the work area.
            width = Math.Min(width, area.Width - 16);
            height = Math.Min(height, area.Height - 16);

            AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));

            // Center the window on the work area.
            int x = area.X + Math.Max(0, (area.Width - width) / 2);
            // Max(0, …) keeps the top-left corner inside the work area even when the window fills
            // it.
            int y = area.Y + Math.Max(0, (area.Height - height) / 2);
            AppWindow.Move(new Windows.Graphics.PointInt32(x, y));
        }

        // ----- HTTP Listener -----
        private void StartHttpListener()
        {
            // A fresh token source on each start, later cancelled by the exit paths.
            _cts = new CancellationTokenSource();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");

            try
            {
                _listener.Start();
                ListenerText.Text = $"HTTP listener: http://127.0.0.1:{_port}/";

                // The accept loop runs on the thread pool. If Start throws, for example because
                // the port is taken, the loop never starts and the error is shown instead.
                _ = Task.Run(() => ListenLoop(_cts.Token));
            }
            catch (Exception ex)
            {
                ListenerText.Text = $"Failed to start listener: {ex.Message}";
            }
        }

        /// <summary>
        /// Each accepted request gets its own task so a slow reply does not hold up the next
        /// accept. Errors other than cancellation are ignored, and the loop condition then stops it
        /// once the listener is no longer listening.
        /// </summary>
        private async Task ListenLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener?.IsListening == true)
            {
                try
                {
                    var context = await _listener.GetContextAsync().WaitAsync(ct);
                    _ = Task.Run(() => HandleRequest(context), ct);
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        private async Task HandleRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            // Set before any early return, so refusals are not cached either.
            response.Headers.Add("Cache-Control", "no-store");

            // This listener has no credentials. Accept only calls that carry none of a
            //  browser's own marks, so a page using DNS rebinding cannot reach it.
            if (!IsLocalCall(request))
            {
                response.StatusCode = 403;
                response.Close();
                return;
            }
            // Refusing OPTIONS means a browser's preflight request never succeeds.
            if (request.HttpMethod == "OPTIONS")
            {
                response.StatusCode = 403;
                response.Close();
                return;
            }

            string responseString;
            int statusCode = 200;

            try
            {
                // Lowercasing lets "/Health" match. A missing URL is treated as the root.
                var path = request.Url?.AbsolutePath?.ToLowerInvariant() ?? "/";

                if (path is "/" or "/health")
                {
                    responseString = JsonSerializer.Serialize(new
                    {
                        status = "ok",
                        message = "QuickBooks Agent is running",
                        port = _port,
                        time = DateTime.UtcNow
                    });
                }
                else if (path == "/ping")
                {
                    responseString = JsonSerializer.Serialize(new { ok = true, time = DateTime.UtcNow });
                }
                else
                {
                    statusCode = 404;
                    responseString = JsonSerializer.Serialize(new { error = "Not found" });
                }
            }
            catch (Exception ex)
            {
                statusCode = 500;
                responseString = JsonSerializer.Serialize(new { error = ex.Message });
            }

            // Content-Length is the UTF-8 byte count, which can differ from the character count.
            var buffer = Encoding.UTF8.GetBytes(responseString);
            response.StatusCode = statusCode;
            response.ContentType = "application/json";
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer);
            response.Close();
        }

        /// <summary>
        /// No Origin header: a normal browser page always sends one on a cross-site request, so its
        /// absence is the mark of a program on this PC. It cannot stop such a program, it only raises the cost.
        /// </summary>
        private static bool IsLocalCall(HttpListenerRequest request)
        {
            var host = request.Headers["Host"] ?? "";
            bool hostLocal = host.StartsWith("127.0.0.1:", StringComparison.OrdinalIgnoreCase) ||
                             host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                             host.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase) ||
                             host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
            if (!hostLocal) return false;

            // Any Origin header, even "null", rejects the call.
            if (!string.IsNullOrEmpty(request.Headers["Origin"])) return false;

            var site = request.Headers["Sec-Fetch-Site"];
            // A missing header or "none" passes. Values such as "same-origin", "same-site" or
            // "cross-site" reject the call.
            if (!string.IsNullOrEmpty(site) && !site.Equals("none", StringComparison.OrdinalIgnoreCase)) return false;

            return true;
        }

        // ----- QuickBooks Status -----
        private object GetQuickBooksStatus()
        {
            var status = new QbStatusResult();

            try
            {
                var (running, processName, processCount) = GetQuickBooksProcessInfo();
                status.QuickBooksRunning = running;
                status.ProcessName = processName;
                status.ProcessCount = processCount;

                if (!running)
                {
                    // SdkAvailable is reported as true here without a check. CanConnect depends
                    // only on whether a company file is known, because RunQbXml can start
                    // QuickBooks with that file.
                    status.SdkAvailable = true;
                    // This call may also save and show a path found in QuickBooks' recent-file
                    // list.
                    var savedFile = CompanyFileToOpen();
                    status.CompanyFileOpen = false;
                    status.CanConnect = savedFile.Length > 0;
                    status.BlockingIssue = savedFile.Length > 0 ? null : "QB_NOT_RUNNING";
                    status.Message = savedFile.Length > 0
                        ? "QuickBooks is not open. Refresh opens the saved company file."
                        : "QuickBooks is not running. Paste the company file path in the tray, then Refresh.";
                    return status;
                }

                // ----- Try to access QuickBooks COM objects -----
                Type? rpType = null;
                try
                {
                    // Tries the versioned ProgID first, then the version-independent one.
                    rpType = Type.GetTypeFromProgID("QBXMLRP2.RequestProcessor.2")
                             ?? Type.GetTypeFromProgID("QBXMLRP2.RequestProcessor");
                }
                catch (Exception comEx)
                {
                    status.SdkAvailable = false;
                    status.BlockingIssue = "SDK_NOT_INSTALLED";
                    status.Message = "Failed to find QuickBooks Request Processor";
                    status.Details = comEx.Message;
                    status.CanConnect = false;
                    return status;
                }

                if (rpType == null)
                {
                    status.SdkAvailable = false;
                    status.BlockingIssue = "SDK_NOT_INSTALLED";
                    status.Message = "QuickBooks Desktop SDK (Request Processor) is not registered";
                    status.CanConnect = false;
                    return status;
                }

                status.SdkAvailable = true;

                dynamic rp;
                try
                {
                    rp = Activator.CreateInstance(rpType)!;
                }
                catch (Exception ex)
                {
                    status.BlockingIssue = "SDK_ERROR";
                    status.Message = "Failed to create Request Processor instance";
                    status.Details = ex.Message;
                    status.CanConnect = false;
                    return status;
                }

                try
                {
                    // The first argument is left empty; the second is the name QuickBooks shows
                    // for this application.
                    rp.OpenConnection("", "Pririno QB Web Connector");
                }
                catch (Exception ex)
                {
                    status.BlockingIssue = "SDK_ERROR";
                    status.Message = "OpenConnection failed";
                    status.Details = ex.Message;
                    status.CanConnect = false;
                    return status;
                }

                string? ticket;
                try
                {
                    try
                    {
                        // An empty path asks for a session on whichever company file is open in
                        // QuickBooks.
                        ticket = rp.BeginSession("", 0);
                    }
                    catch (Exception beginEx)
                    {
                        // Any failure here is reported as NO_COMPANY_FILE, whatever the exception
                        // says, and the connection is closed before returning.
                        status.CompanyFileOpen = false;
                        status.CanConnect = false;
                        status.BlockingIssue = "NO_COMPANY_FILE";
                        status.Message = "No company file is open in QuickBooks. Open the company file, wait for the home screen, then Refresh.";
                        status.Details = beginEx.Message;
                        try { rp.CloseConnection(); } catch { }
                        return status;
                    }

                    status.CompanyFileOpen = true;
                    status.CanConnect = true;
                    status.BlockingIssue = null;
                    status.Message = "Successfully connected to the currently open company file";

                    // The session is only a probe, so it is ended and the connection closed right
                    // away. Errors while closing are ignored.
                    try { rp.EndSession(ticket); } catch { }
                    try { rp.CloseConnection(); } catch { }

                    return status;
                }
                catch (Exception ex)
                {
                    // Matches lowercase substrings of the message in order, and the first match
                    // wins. For example, a message containing "access denied" gives
                    // NOT_AUTHORIZED, and one that matches nothing gives SESSION_ERROR.
                    var msg = ex.Message.ToLowerInvariant();
                    status.CanConnect = false;
                    status.Details = ex.Message;

                    if (msg.Contains("not open") || msg.Contains("company data file is not open"))
                    {
                        status.CompanyFileOpen = false;
                        status.BlockingIssue = "NO_COMPANY_FILE";
                        status.Message = "Could not open the company file";
                    }
                    else if (msg.Contains("not authorized") || msg.Contains("permission") || msg.Contains("access denied"))
                    {
                        status.BlockingIssue = "NOT_AUTHORIZED";
                        status.Message = "Application is not authorized";
                    }
                    else if (msg.Contains("automatic login") || msg.Contains("log in automatically"))
                    {
                        status.BlockingIssue = "AUTO_LOGIN_NOT_ALLOWED";
                        status.Message = "Automatic login is not allowed";
                    }
                    else if (msg.Contains("could not start quickbooks"))
                    {
                        status.BlockingIssue = "QB_START_FAILED";
                        status.Message = "QuickBooks could not be started";
                    }
                    else
                    {
                        status.BlockingIssue = "SESSION_ERROR";
                        status.Message = "BeginSession failed";
                    }

                    try { rp.CloseConnection(); } catch { }
                    return status;
                }
            }
            catch (Exception ex)
            {
                // Replaces the partly filled result whenever anything outside the guarded steps
                // throws, such as process enumeration.
                return new QbStatusResult
                {
                    QuickBooksRunning = false,
                    SdkAvailable = false,
                    CanConnect = false,
                    BlockingIssue = "UNEXPECTED_ERROR",
                    Message = "Unexpected error while checking QuickBooks status",
                    Details = ex.Message,
                    CheckedAt = DateTime.UtcNow
                };
            }
        }
        /// <summary>
        /// Returns an anonymous object: { ok = true, qbxml } on success or { ok = false, error }
        /// otherwise. It runs on the UI thread through StartAgentSocket, and it shares _qbRp and
        /// _qbTicket with EndQbSession and StampCompanyFile.
        /// </summary>
        private object RunQbXml(string qbxml)
        {
            if (string.IsNullOrWhiteSpace(qbxml))
                return new { ok = false, error = "Empty QBXML" };

            // Read-only. No add, modify, or delete.
            if (!IsQueryOnly(qbxml))
                return new { ok = false, error = "Only QuickBooks queries are allowed" };

            try
            {
                // One process snapshot decides both whether a held session is stale and whether
                // QuickBooks must be started.
                var before = GetQuickBooksProcessInfo();

                // iterator="Continue" walks the records that are left.
                // It has to ride on the session and ticket that started the query.
                bool isContinue = IsContinue(qbxml);

                // If QuickBooks has exited, the held session is dead. Dropping it makes a continue
                // fail below with the lost-place message.
                if (!before.running) EndQbSession();

                // A continue without the held session cannot be answered.
                if (isContinue && (_qbRp == null || string.IsNullOrEmpty(_qbTicket)))
                {
                    return new { ok = false, error = "QuickBooks lost its place in this query. This step was not saved. Refresh to start it over." };
                }

                // A first request ends any held session, even one partway through an iteration,
                // before opening a new one.
                if (!isContinue)
                {
                    // A first request always starts a fresh session.
                    EndQbSession();

                    var rpType = Type.GetTypeFromProgID("QBXMLRP2.RequestProcessor.2")
                                 ?? Type.GetTypeFromProgID("QBXMLRP2.RequestProcessor");
                    if (rpType == null)
                        return new { ok = false, error = "QuickBooks Request Processor is not registered. This app is 64-bit and needs QuickBooks 2022 or newer." };
                    dynamic rp = Activator.CreateInstance(rpType)!;

                    // True when no QuickBooks process was seen, so this call is the one that
                    // starts it.
                    bool startedHere = !before.running;
                    try
                    {
                        // QuickBooks is closed, so ask the SDK to start it (mode 1).
                        if (startedHere)
                            rp.OpenConnection2("", "Pririno QB Web Connector", 1);
                        else
                            rp.OpenConnection("", "Pririno QB Web Connector");
                    }
                    catch
                    {
                        // If the starting call fails, or a plain connection fails, one plain
                        // OpenConnection is tried before giving up.
                        try
                        {
                            rp.OpenConnection("", "Pririno QB Web Connector");
                        }
                        catch (Exception connEx)
                        {
                            return new { ok = false, error = "QuickBooks didn't accept the connection. " + connEx.Message };
                        }
                    }

                    try
                    {
                        // When QuickBooks is not running, the SDK has to be told which company file to open.
                        var companyPath = startedHere ? CompanyFileToOpen() : "";
                        if (startedHere && companyPath.Length == 0)
                        {
                            try { rp.CloseConnection(); } catch { }
                            var noPath = "QuickBooks is closed, and this agent does not know the " +
                                         "company file. Paste the path to the .qbw file.";
                            NoteQbProblem(noPath);
                            return new { ok = false, error = noPath };
                        }
                        try
                        {
                            _qbTicket = startedHere
                                ? rp.BeginSession(companyPath, 0)
                                : rp.BeginSession("", 0);
                        }
                        catch (Exception) when (companyPath.Length == 0)
                        {
                            // No file is open in QuickBooks. Try the known company file instead.
                            companyPath = CompanyFileToOpen();
                            if (companyPath.Length == 0) throw;
                            _qbTicket = rp.BeginSession(companyPath, 0);
                        }

                        // _qbRp is assigned only after BeginSession returns, so a failed start
                        // never leaves a connection held. A good session also re-arms the problem
                        // popup.
                        _qbRp = rp;
                        ClearQbProblem();
                    }
                    catch (Exception beginEx)
                    {
                        // Do not leave a half-open connection behind.
                        try { rp.CloseConnection(); } catch { }
                        _qbRp = null;
                        _qbTicket = null;

                        var detail = BeginSessionError(beginEx.Message);
                        // When this call was meant to start QuickBooks, the message gets a prefix
                        // saying so, unless it already mentions that QuickBooks is not running.
                        if (startedHere
                            && detail.IndexOf("isn't running", StringComparison.OrdinalIgnoreCase) < 0
                            && detail.IndexOf("not running", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            detail = "QuickBooks isn't running and could not be started. " + detail;
                        }
                        NoteQbProblem(detail);
                        return new { ok = false, error = detail };
                    }
                }

                // First requests and continues both go through the held connection and ticket.
                string response = _qbRp.ProcessRequest(_qbTicket, qbxml);

                if (string.IsNullOrWhiteSpace(response))
                {
                    EndQbSession();
                    return new { ok = false, error = "QuickBooks returned an empty reply. Wait on the home screen, then Refresh." };
                }

                // Stamped before the session may be ended, because StampCompanyFile needs the live
                // ticket.
                response = StampCompanyFile(response);

                // Keep the session only while the iterator has records left.
                if (IteratorRemaining(response) <= 0) EndQbSession();

                return new { ok = true, qbxml = response };
            }
            catch (Exception ex)
            {
                // Any failure drops the session, so a later continue gets the lost-place reply.
                EndQbSession();
                return new { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// The saved company file, or else the last one QuickBooks opened for this Windows user.
        /// </summary>
        private string CompanyFileToOpen()
        {
            var set = AppSettings.CompanyFilePath;
            if (!string.IsNullOrWhiteSpace(set) && File.Exists(set)) return set;

            var last = LastCompanyFile();
            if (last.Length == 0) return "";

            AppSettings.CompanyFilePath = last;
            try { UpdateCompanyFileLabel(); } catch { }
            if (CompanyPathInput != null) CompanyPathInput.Text = last;
            return last;
        }

        /// <summary>
        /// Reads the most-recently-used .qbw from the newest QBWUSER.INI under the Intuit app data folder.
        /// </summary>
        private static string LastCompanyFile()
        {
            // Scans every QBWUSER.INI under the user's roaming Intuit folder. Within the newest
            // file that has a usable entry, the first existing .qbw listed under an MRU key wins.
            // Any I/O error returns "".
            try
            {
                var intuit = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Intuit");
                if (!Directory.Exists(intuit)) return "";

                string best = "";
                DateTime bestWhen = DateTime.MinValue;
                foreach (var ini in Directory.EnumerateFiles(intuit, "QBWUSER.INI",
                             SearchOption.AllDirectories))
                {
                    var when = File.GetLastWriteTimeUtc(ini);
                    // Once a candidate exists, older files are skipped. A file with the same write
                    // time is still read and can replace it.
                    if (best.Length > 0 && when < bestWhen) continue;

                    string found = "";
                    foreach (var line in File.ReadLines(ini))
                    {
                        var t = line.Trim();
                        // Needs a key starting with "MRU" and an '=' at index 4 or later, so
                        // "MRU=x" is skipped. For example, `MRU1="C:\Co\Books.qbw"` yields
                        // C:\Co\Books.qbw if that file exists.
                        if (t.Length < 5 || !t.StartsWith("MRU", StringComparison.OrdinalIgnoreCase)) continue;
                        int eq = t.IndexOf('=');
                        if (eq < 4) continue;
                        var value = t[(eq + 1)..].Trim().Trim('"');
                        if (value.EndsWith(".qbw", StringComparison.OrdinalIgnoreCase) && File.Exists(value))
                        {
                            found = value;
                            break; // the first existing entry of the most-recently-used list
                        }
                    }
                    if (found.Length > 0)
                    {
                        best = found;
                        bestWhen = when;
                    }
                }
                return best;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Ends the held QuickBooks session and closes its connection.
        /// </summary>
        private void EndQbSession()
        {
            // Both fields are copied and nulled before any COM call, so the shared state is
            // cleared even if EndSession or CloseConnection throws. With no session held, it does
            // nothing.
            var ticket = _qbTicket;
            var rpRef = _qbRp;
            _qbTicket = null;
            _qbRp = null;

            try
            {
                if (ticket != null && rpRef != null)
                    rpRef.EndSession(ticket);
            }
            catch { /* nothing to end, or QuickBooks is already gone */ }

            try
            {
                if (rpRef != null)
                    rpRef.CloseConnection();
            }
            catch { }
        }

        /// <summary>
        /// Matches the attribute with double or single quotes, ignoring case.
        /// </summary>
        private static bool IsContinue(string qbxml)
            => qbxml.Contains("iterator=\"Continue\"", StringComparison.OrdinalIgnoreCase)
            || qbxml.Contains("iterator='Continue'", StringComparison.OrdinalIgnoreCase);

        private static int IteratorRemaining(string xml)
        {
            var m = Regex.Match(xml, "iteratorRemainingCount=\"(\\d+)\"", RegexOptions.IgnoreCase);
            // Reads the first match only. A missing attribute, or a number too large for int,
            // gives 0.
            return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
        }

        /// <summary>
        /// Adds the open company file's name to the reply, so the server knows which books it came from.
        /// </summary>
        private string StampCompanyFile(string xml)
        {
            // Needs a live session to ask for the file name and a closing QBXML tag to insert
            // before. Otherwise the reply is returned unchanged.
            if (_qbRp == null || string.IsNullOrEmpty(_qbTicket) || !xml.Contains("</QBXML>", StringComparison.Ordinal)) return xml;

            string? name = null;
            try { name = (string)_qbRp.GetCurrentCompanyFileName(_qbTicket); }
            catch { }
            if (string.IsNullOrWhiteSpace(name)) return xml;

            // Element text cannot hold a literal & or <, so escape the few XML characters a path may contain.
            var safe = name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            return xml.Replace("</QBXML>", "<PririnoCompanyFile>" + safe + "</PririnoCompanyFile></QBXML>");
        }

        private static string BeginSessionError(string detail)
        {
            // Turns a raw BeginSession message into one next step for the user. The checks run in
            // order, and anything unmatched is passed through trimmed, with a generic line when it
            // is blank.
            var d = (detail ?? "").ToLowerInvariant();

            if (d.Contains("not open") || d.Contains("company data file") || d.Contains("no company")
                || (d.Contains("data file") && d.Contains("open")))
            {
                return "No company file is open in QuickBooks. Open the company file, wait for the home " +
                       "screen, then Refresh.";
            }
            if (d.Contains("dialog") || d.Contains("modal") || d.Contains("busy"))
            {
                return "QuickBooks has another window open. Close it so the home screen is showing, then Refresh.";
            }
            return string.IsNullOrWhiteSpace(detail)
                ? "QuickBooks didn't accept the connection. Open the company file and try again."
                : detail.Trim();
        }

        /// <summary>
        /// True only when the QBXML holds at least one request and every request is a query.
        /// </summary>
        private static bool IsQueryOnly(string qbxml)
        {
            // Captures opening tags whose names end in "Rq". Closing tags are not matched because
            // '/' is not in the character class.
            var msgs = Regex.Matches(qbxml, @"<([A-Za-z0-9]+Rq)\b");
            if (msgs.Count == 0) return false;

            bool sawQuery = false;
            foreach (Match m in msgs)
            {
                var name = m.Groups[1].Value;
                if (name.Equals("QBXMLMsgsRq", StringComparison.OrdinalIgnoreCase)) continue;
                sawQuery = true;
                // The suffix check is case-sensitive. <CustomerQueryRq> passes, but <InvoiceAddRq>
                // or <customerqueryrq> rejects the whole document. A document holding only the
                // QBXMLMsgsRq wrapper returns false.
                if (!name.EndsWith("QueryRq", StringComparison.Ordinal)) return false;
            }
            return sawQuery;
        }

        private static bool IsWriteRequest(string qbxml) => !IsQueryOnly(qbxml);

        private (bool running, string? processName, int processCount) GetQuickBooksProcessInfo()
        {
            // Counts processes named QBW or QBW32 in any letter case. Only the first one's name is
            // reported, with ".exe" added.
            var processes = Process.GetProcesses()
                .Where(p => p.ProcessName.Equals("QBW", StringComparison.OrdinalIgnoreCase) ||
                            p.ProcessName.Equals("QBW32", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (processes.Count == 0)
                return (false, null, 0);

            return (true, processes[0].ProcessName + ".exe", processes.Count);
        }

        // ----- Company File -----
        private async Task SetCompanyFileAsync()
        {
            // Saves whatever file the picker returns without the checks that SaveCompanyPath_Click
            // applies. A cancelled picker returns null and changes nothing.
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker
                {
                    SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop
                };
                picker.FileTypeFilter.Add(".qbw");
                picker.FileTypeFilter.Add(".qba");
                picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.List;

                // A desktop app has to hand the picker its window handle.
                var hwnd = WindowNative.GetWindowHandle(this);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

                var file = await picker.PickSingleFileAsync();

                if (file != null)
                {
                    AppSettings.CompanyFilePath = file.Path;
                    StatusText.Text = $"Company file set:\n{file.Path}";
                    ListenerText.Text = "Path saved successfully";

                    // A new path lets the next problem show again.
                    _qbProblemShown = false;

                    // Bring window back so the user sees what happened
                    AppWindow.Show();
                    this.Activate();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Failed to set company file";
                ListenerText.Text = ex.Message;

                AppWindow.Show();
                this.Activate();
            }
        }

        /// <summary>
        /// Runs the full status probe on the UI thread and shows its message, plus details when
        /// there are any.
        /// </summary>
        private void RefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            if (GetQuickBooksStatus() is QbStatusResult s)
            {
                StatusText.Text = s.Message;
                if (!string.IsNullOrEmpty(s.Details))
                    StatusText.Text += "\n" + s.Details;
            }

            // The status text changes its height. Fit the window to the new size.
            this.DispatcherQueue.TryEnqueue(SizeToContent);
        }

        /// <summary>
        /// Follows the same shutdown order as ExitFromTray.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            _isClosing = true;
            EndQbSession();
            _cts?.Cancel();
            try
            {
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }

            TrayIcon.Dispose();
            _agentSocket?.Stop();
            Application.Current.Exit();
        }

        // ----- Pause to tray -----
        // The window never closes.
        // Closing hides it instead, so the server connection stays up.
        private void AppWindow_Closing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
        {
            // During a real exit the close proceeds. Every other close is cancelled and the window
            // is only hidden.
            if (_isClosing) return;
            args.Cancel = true;
            AppWindow.Hide();
        }

        private void UpdateCompanyFileLabel()
        {
            // Shows the saved path on its own line, or "(not set)".
            CompanyFileText.Text = AppSettings.HasCompanyFilePath
                ? "Company file:\n" + AppSettings.CompanyFilePath
                : "Company file: (not set)";
        }

        /// <summary>
        /// Without a saved login, no client is created and only the label changes. With one, each
        /// action is queued onto the UI thread, because RunQbXml and GetQuickBooksStatus touch
        /// controls and the shared COM session. A TaskCompletionSource carries the JSON back to the
        /// socket's await.
        /// </summary>
        private void StartAgentSocket()
        {
            _agentSocket?.Stop();
            if (!AppSettings.IsLoggedIn)
            {
                LoginStatusText.Text = "Not logged in";
                return;
            }
            LoginStatusText.Text = "Logged in as " + AppSettings.Username;
            _agentSocket = new AgentSocketClient(
                _serverUrl,
                AppSettings.AuthToken,
                AppSettings.AgentId,
                async (action, xml) =>
                {
                    // Every branch, including the catch, sets a result, so the awaiting socket
                    // always receives a JSON string once the queued work has run.
                    var tcs = new TaskCompletionSource<string>();
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        try
                        {
                            if (action == "qb.status")
                            {
                                // Only the status reply uses camelCase names; qb.xml replies keep
                                // the anonymous object's own names.
                                var json = JsonSerializer.Serialize(GetQuickBooksStatus(),
                                    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                                tcs.SetResult(json);
                            }
                            else if (action == "qb.xml")
                            {
                                tcs.SetResult(JsonSerializer.Serialize(RunQbXml(xml ?? "")));
                            }
                            else
                            {
                                tcs.SetResult(JsonSerializer.Serialize(new { ok = false, error = "unknown action" }));
                            }
                        }
                        catch (Exception ex)
                        {
                            tcs.SetResult(JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
                        }
                    });
                    return await tcs.Task;
                },
                msg => { DispatcherQueue.TryEnqueue(() => ListenerText.Text = msg); },
                ReloginAsync);
            _agentSocket.Start();
        }

        /// <summary>
        /// Checks the inputs, posts the login, and on a token saves the user, token, agent id and
        /// password, then restarts the socket with them.
        /// </summary>
        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            var user = LoginUserText.Text.Trim();
            var pass = LoginPassText.Password ?? "";
            if (user.Length == 0 || pass.Length == 0)
            {
                LoginStatusText.Text = user.Length == 0 && pass.Length == 0
                    ? "Enter the username and password."
                    : user.Length == 0 ? "Enter the username." : "Enter the password.";
                return;
            }
            var json = await AuthPost("/api/auth/login", new
            {
                username = user,
                password = pass,
                installId = AppSettings.InstallId,
                machineName = Environment.MachineName
            });
            // AuthPost has already written the failure to LoginStatusText.
            if (json == null) return;

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("token", out var tok))
            {
                LoginStatusText.Text = doc.RootElement.TryGetProperty("error", out var err)
                    ? err.GetString()
                    : "Login failed";
                return;
            }

            // The username the server returns replaces the one typed. A null agentId falls back to
            // the machine name.
            AppSettings.Username = doc.RootElement.GetProperty("username").GetString() ?? "";
            AppSettings.AuthToken = tok.GetString() ?? "";
            AppSettings.AgentId = doc.RootElement.GetProperty("agentId").GetString() ?? Environment.MachineName;
            // The password is kept so ReloginAsync can sign in again without asking the user.
            AppSettings.Password = pass;
            _waitingForPassword = false;
            LoginPassText.Password = "";
            StartAgentSocket();
        }

        private async void Logout_Click(object sender, RoutedEventArgs e)
        {
            // The logout call is best-effort with the current bearer token. Local credentials are
            // cleared and the socket is stopped whatever the server answers.
            _http.DefaultRequestHeaders.Remove("Authorization");
            if (!string.IsNullOrEmpty(AppSettings.AuthToken))
                _http.DefaultRequestHeaders.Add("Authorization", "Bearer " + AppSettings.AuthToken);
            try { await _http.PostAsync(_serverUrl + "/api/auth/logout", null); } catch { }

            AppSettings.Password = "";
            AppSettings.AuthToken = "";
            AppSettings.Username = "";
            AppSettings.AgentId = "";
            _waitingForPassword = false;
            _agentSocket?.Stop();
            LoginStatusText.Text = "Not logged in";
            ListenerText.Text = "Logged out";
        }

        /// <summary>
        /// Returns the body on a success status. Otherwise it returns null after showing the
        /// server's "error" string, the raw body, or a default message in LoginStatusText.
        /// Exceptions also return null, with their message shown.
        /// </summary>
        private async Task<string?> AuthPost(string path, object body)
        {
            try
            {
                var res = await _http.PostAsync(_serverUrl + path,
                    new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));

                var text = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    var message = text;
                    try
                    {
                        using var err = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                        if (err.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                            message = e.GetString() ?? "";
                    }
                    catch
                    {
                        // The server sometimes returns plain text instead of JSON.
                    }

                    LoginStatusText.Text = string.IsNullOrWhiteSpace(message) ? "Login failed." : message;
                    return null;
                }

                // The success text depends only on whether the path contains "register".
                LoginStatusText.Text = path.Contains("register") ? "Registered — now log in" : "Logged in";
                return text;
            }
            catch (Exception ex)
            {
                LoginStatusText.Text = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The status text is always updated. The window comes up only for the first problem in a
        /// streak, until ClearQbProblem or a newly saved path resets the flag.
        /// </summary>
        private void NoteQbProblem(string message)
        {
            StatusText.Text = message;
            if (_qbProblemShown) return;
            _qbProblemShown = true;

            // Bring the window up so the customer sees the one next step.
            ShowFromTray();
        }

        private void ClearQbProblem()
        {
            _qbProblemShown = false;
        }

        /// <summary>
        /// Asks the user, once, to enter the password again and brings the window up.
        /// </summary>
        private void AskForPassword(string message)
        {
            // The flag is set before queuing, so repeated calls before the user signs in produce a
            // single prompt.
            if (_waitingForPassword) return;
            _waitingForPassword = true;

            DispatcherQueue.TryEnqueue(() =>
            {
                LoginStatusText.Text = message;

                if (!string.IsNullOrWhiteSpace(AppSettings.Username))
                    LoginUserText.Text = AppSettings.Username;

                ShowFromTray();
            });
        }

        /// <summary>
        /// Signs in again with the saved password and returns the new token.
        /// Empty when the user has to enter the password; null when the sign-in failed for another reason.
        /// </summary>
        private async Task<string?> ReloginAsync()
        {
            // While a password prompt is pending, no sign-in is tried and "" tells the caller to
            // wait for the user.
            if (_waitingForPassword) return "";
            var user = AppSettings.Username;
            var pass = AppSettings.Password;
            if (user.Length == 0 || pass.Length == 0)
            {
                AskForPassword("Sign in again. The saved sign-in stopped working.");
                return "";
            }
            try
            {
                var res = await _http.PostAsync(_serverUrl + "/api/auth/login",
                    new StringContent(JsonSerializer.Serialize(new
                    {
                        username = user,
                        password = pass,
                        installId = AppSettings.InstallId,
                        machineName = Environment.MachineName
                    }), Encoding.UTF8, "application/json"));
                var text = await res.Content.ReadAsStringAsync();

                // 401 is the server saying this password no longer opens the account.
                // Any other failure is just the link, and the saved sign-in may still be right.
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                {
                    AskForPassword("That password did not match. Enter the password from the website.");
                    return "";
                }

                // Other failures return null and keep the saved password, since the next attempt
                // may succeed.
                if (!res.IsSuccessStatusCode) return null;

                using var doc = JsonDocument.Parse(text);
                // A success reply without a token field is treated like a wrong password.
                if (!doc.RootElement.TryGetProperty("token", out var tok))
                {
                    AskForPassword("That password did not match. Enter the password from the website.");
                    return "";
                }
                var token = tok.GetString() ?? "";
                if (token.Length == 0) return null;

                AppSettings.AuthToken = token;
                // The agent id is replaced only when the reply carries it as a string.
                if (doc.RootElement.TryGetProperty("agentId", out var a) && a.ValueKind == JsonValueKind.String)
                    AppSettings.AgentId = a.GetString() ?? AppSettings.AgentId;
                DispatcherQueue.TryEnqueue(() => LoginStatusText.Text = "Logged in as " + user);
                return token;
            }
            catch { return null; }
        }

        /// <summary>
        /// Wraps an Action as an ICommand that can always run. CanExecuteChanged has empty
        /// accessors because that never changes.
        /// </summary>
        public class RelayCommand : ICommand
        {
            private readonly Action _execute;

            public RelayCommand(Action execute)
            {
                _execute = execute;
            }

            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object? parameter) => true;

            public void Execute(object? parameter) => _execute();
        }
    }
}
