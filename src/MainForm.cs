using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TaltaNo
{
    // 星翼原生窗口：WebView2 承载工作台，附带系统托盘、单实例唤醒与客户端自动更新
    internal sealed class MainForm : Form
    {
        public const string DefaultUrl = "https://portal.example/air/";
        public const string AppDisplayName = "星翼 · SoldaRen Air";

        private readonly string initialUrl;
        private readonly EventWaitHandle activateEvent;

        private WebView2 webView;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem checkUpdateItem;
        private ToolStripMenuItem autoStartItem;
        private Label loadingLabel;
        private AgentStatusDialog activeAgentDialog;
        private CinemaUpdateDialog activeUpdateDialog;
        private CinemaNoticeDialog activeNoticeDialog;
        private System.Windows.Forms.Timer startupUpdateTimer;
        private bool isCheckingUpdate;
        private bool allowExit;
        private bool shownTrayBalloon;
        private bool shuttingDown;
        private Icon appIcon;
        private Icon traySmallIcon;

        public MainForm(string startUrl, EventWaitHandle activateWaitHandle)
        {
            this.initialUrl = string.IsNullOrEmpty(startUrl) ? DefaultUrl : startUrl;
            this.activateEvent = activateWaitHandle;

            appIcon = LoadAppIcon(new Size(48, 48));
            traySmallIcon = LoadAppIcon(SystemInformation.SmallIconSize);
            this.Icon = appIcon;

            this.Text = "星翼 · SoldaRen Air";
            this.BackColor = Color.FromArgb(9, 11, 16);
            this.ForeColor = Color.FromArgb(236, 240, 248);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimumSize = new Size(900, 600);
            this.KeyPreview = true;

            var wa = Screen.PrimaryScreen.WorkingArea;
            int w = Math.Min(1440, Math.Max(1024, wa.Width - 60));
            int h = Math.Min(920, Math.Max(680, wa.Height - 60));
            this.Size = new Size(w, h);

            loadingLabel = new Label();
            loadingLabel.Text = "正在连接星翼工作台 · SoldaRen Air...";
            loadingLabel.ForeColor = Color.FromArgb(148, 163, 192);
            loadingLabel.BackColor = Color.FromArgb(9, 11, 16);
            loadingLabel.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Regular);
            loadingLabel.TextAlign = ContentAlignment.MiddleCenter;
            loadingLabel.Dock = DockStyle.Fill;
            this.Controls.Add(loadingLabel);

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = Color.FromArgb(9, 11, 16);
            webView.Visible = true;
            webView.KeyDown += WebView_KeyDown;
            this.Controls.Add(webView);
            webView.BringToFront();

            InitTrayIcon();

            StartActivationListener();
        }

        // 图标加载顺序：内嵌 air.ico → 程序目录 air.ico → 可执行文件关联图标 → 系统默认图标
        private static Icon LoadAppIcon(Size desiredSize)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream("air.ico"))
                {
                    if (s != null)
                        return new Icon(s, desiredSize);
                }
            }
            catch
            {
            }

            try
            {
                string airIco = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "air.ico");
                if (File.Exists(airIco))
                    return new Icon(airIco, desiredSize);
            }
            catch
            {
            }

            try
            {
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                return SystemIcons.Application;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeMethods.ApplyDarkTitleBar(this.Handle);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            InitializeWebViewAsync();
            ScheduleStartupUpdateCheck();
        }

        // --- 系统托盘 ---
        private void InitTrayIcon()
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Renderer = new DarkMenuRenderer();
            trayMenu.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Regular);
            trayMenu.ShowImageMargin = true;
            trayMenu.ShowCheckMargin = false;
            trayMenu.Opening += (s, e) =>
            {
                if (autoStartItem != null) autoStartItem.Checked = AutoStartHelper.IsEnabled();
            };

            var openItem = new ToolStripMenuItem("打开星翼工作台 (SoldaRen Air)");
            openItem.Font = new Font(trayMenu.Font, FontStyle.Bold);
            openItem.Click += (s, e) =>
            {
                ShowAndActivate();
                NavigateIfDifferent(DefaultUrl);
            };
            trayMenu.Items.Add(openItem);
            trayMenu.Items.Add(new ToolStripSeparator());

            AddNavMenuItem("星灵宇宙总站 (portal.example)", "https://portal.example/");
            AddNavMenuItem("星策 (Wolong)", "https://portal.example/wolong/");
            AddNavMenuItem("星客 (Reply)", "https://portal.example/soldaren/");
            AddNavMenuItem("星影 (Video)", "https://portal.example/studio/");
            AddNavMenuItem("星幕 (Vault)", "https://portal.example/v/");
            AddNavMenuItem("星月 (Venia)", "https://portal.example/venia/");
            trayMenu.Items.Add(new ToolStripSeparator());

            var reloadItem = new ToolStripMenuItem("强制刷新页面 (Ctrl+Shift+R)");
            reloadItem.Click += (s, e) =>
            {
                ShowAndActivate();
                HardReload();
            };
            trayMenu.Items.Add(reloadItem);

            var agentItem = new ToolStripMenuItem("检查本机 Agent 守护状态");
            agentItem.Click += (s, e) =>
            {
                ShowAndActivate();
                ShowAgentStatusDialog();
            };
            trayMenu.Items.Add(agentItem);

            this.checkUpdateItem = new ToolStripMenuItem("检查客户端更新 (v" + AutoUpdater.AppVersion + ")");
            this.checkUpdateItem.Click += (s, e) => CheckForUpdatesAsync(true);
            trayMenu.Items.Add(this.checkUpdateItem);

            this.autoStartItem = new ToolStripMenuItem("开机自动启动");
            this.autoStartItem.Checked = AutoStartHelper.IsEnabled();
            this.autoStartItem.Click += (s, e) =>
            {
                bool enable = !AutoStartHelper.IsEnabled();
                string err;
                if (AutoStartHelper.SetEnabled(enable, out err))
                {
                    this.autoStartItem.Checked = enable;
                }
                else
                {
                    MessageBox.Show(
                        "设置开机自动启动失败：\n" + err,
                        "星翼 · SoldaRen Air",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            };
            trayMenu.Items.Add(this.autoStartItem);

            trayMenu.Items.Add(new ToolStripSeparator());
            var exitItem = new ToolStripMenuItem("退出星翼");
            exitItem.Click += (s, e) =>
            {
                allowExit = true;
                this.Close();
            };
            trayMenu.Items.Add(exitItem);

            this.trayIcon = new NotifyIcon();
            this.trayIcon.Icon = traySmallIcon;
            this.trayIcon.Text = "星翼 · SoldaRen Air";
            this.trayIcon.ContextMenuStrip = trayMenu;
            this.trayIcon.Visible = true;
            this.trayIcon.MouseDoubleClick += (s, me) =>
            {
                if (me.Button == MouseButtons.Left) ShowAndActivate();
            };
        }

        private void AddNavMenuItem(string label, string url)
        {
            var item = new ToolStripMenuItem(label);
            item.Click += (s, e) =>
            {
                ShowAndActivate();
                NavigateTo(url);
            };
            trayMenu.Items.Add(item);
        }

        // --- 单实例恢复信号 ---
        private void StartActivationListener()
        {
            if (activateEvent == null) return;
            var thread = new Thread(() =>
            {
                while (!this.shuttingDown)
                {
                    try
                    {
                        bool signaled = activateEvent.WaitOne(500);
                        if (signaled)
                        {
                            if (this.shuttingDown) break;
                            if (!this.IsDisposed && this.IsHandleCreated)
                            {
                                this.BeginInvoke((Action)(() => this.ShowAndActivate()));
                            }
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void ShowAndActivate()
        {
            if (this.IsDisposed) return;
            if (!this.Visible) this.Show();

            if (this.WindowState == FormWindowState.Minimized || NativeMethods.IsIconic(this.Handle))
            {
                NativeMethods.ShowWindow(this.Handle, 9); // SW_RESTORE
                this.WindowState = FormWindowState.Normal;
            }
            else
            {
                NativeMethods.ShowWindow(this.Handle, 5); // SW_SHOW
            }

            bool topMost = this.TopMost;
            this.TopMost = true;
            this.TopMost = topMost;

            this.Activate();
            NativeMethods.SetForegroundWindow(this.Handle);
        }

        // --- WebView2 初始化 ---
        private async void InitializeWebViewAsync()
        {
            CoreWebView2Environment.SetLoaderDllFolderPath(AppDomain.CurrentDomain.BaseDirectory);

            string version = null;
            try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { version = null; }

            if (string.IsNullOrEmpty(version))
            {
                this.webView.Visible = false;
                this.loadingLabel.Text = "未检测到 Microsoft Edge WebView2 运行时。";
                this.loadingLabel.Visible = true;
                this.loadingLabel.BringToFront();
                DialogResult r = MessageBox.Show(
                    "当前系统未检测到 Microsoft Edge WebView2 运行时，无法加载星翼原生窗口。\n\n是否立即打开微软官方下载页安装 WebView2 Runtime？",
                    "星翼 · SoldaRen Air",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (r == DialogResult.Yes)
                {
                    OpenExternalUrl("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                }
                return;
            }

            try
            {
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SoldaRen", "AirNativeWebView2");
                Directory.CreateDirectory(userData);

                var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                await this.webView.EnsureCoreWebView2Async(env);

                var core = this.webView.CoreWebView2;

                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.AreDevToolsEnabled = true;       // F12 调试
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = true;     // Ctrl+/- 缩放
                core.Settings.AreBrowserAcceleratorKeysEnabled = true;
                core.Settings.AreDefaultScriptDialogsEnabled = true;
                core.Settings.IsSwipeNavigationEnabled = true; // 触控板返回前进

                // 导航守卫：内部页面走 WebView2，其他外部链接交系统默认浏览器打开
                core.NavigationStarting += Core_NavigationStarting;

                // window.open / target="_blank"
                core.NewWindowRequested += Core_NewWindowRequested;

                // 动态更新窗口标题
                core.DocumentTitleChanged += Core_DocumentTitleChanged;

                // 下载交由 WebView2 默认处理
                core.DownloadStarting += Core_DownloadStarting;

                // 渲染进程卡死 / 崩溃自动复原
                core.ProcessFailed += Core_ProcessFailed;

                this.webView.Visible = true;
                this.loadingLabel.Visible = false;

                core.Navigate(this.initialUrl);
            }
            catch (Exception ex)
            {
                // 初始化途中已从托盘退出：控件已释放并置空（此后的访问在上方抛出），不再提示
                if (this.webView == null) return;
                this.webView.Visible = false;
                this.loadingLabel.Text = "WebView2 初始化失败：" + ex.Message;
                this.loadingLabel.Visible = true;
                this.loadingLabel.BringToFront();
                MessageBox.Show(
                    "初始化 SoldaRen Air 内核失败：\n" + ex.Message,
                    "星翼 · SoldaRen Air",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        // --- 原生应用壳安全护盾 ---

        // 允许停留在应用内部的页面：总站及其子域名，以及 about/data/blob/javascript/edge 内部协议
        private static bool IsInternalUrl(string uriString)
        {
            if (string.IsNullOrEmpty(uriString)) return true;
            Uri uri;
            if (!Uri.TryCreate(uriString, UriKind.Absolute, out uri)) return true;
            string scheme = uri.Scheme.ToLowerInvariant();
            if (scheme == "about" || scheme == "data" || scheme == "blob" || scheme == "javascript" || scheme == "edge")
            {
                return true;
            }
            if (scheme != "http" && scheme != "https") return false;
            string host = uri.Host.ToLowerInvariant();
            return host == "portal.example" || host.EndsWith(".portal.example");
        }

        // 外部链接（仅 http / https / mailto）交系统默认浏览器打开
        private static void OpenExternalUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return;
            string scheme = uri.Scheme.ToLowerInvariant();
            if (scheme != "http" && scheme != "https" && scheme != "mailto") return;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        private void Core_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!IsInternalUrl(e.Uri))
            {
                e.Cancel = true;
                OpenExternalUrl(e.Uri);
            }
        }

        private void Core_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            if (string.IsNullOrEmpty(e.Uri)) return;
            if (IsInternalUrl(e.Uri))
            {
                if (e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    NavigateTo(e.Uri);
                }
            }
            else
            {
                OpenExternalUrl(e.Uri);
            }
        }

        private void Core_DocumentTitleChanged(object sender, object e)
        {
            try
            {
                if (this.webView != null && this.webView.CoreWebView2 != null)
                {
                    string t = this.webView.CoreWebView2.DocumentTitle;
                    if (!string.IsNullOrWhiteSpace(t))
                    {
                        this.Text = t;
                    }
                    else
                    {
                        this.Text = "星翼 · SoldaRen Air";
                    }
                }
            }
            catch { }
        }

        private void Core_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            e.Cancel = false;
            e.Handled = false;
        }

        private void Core_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                    || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                {
                    if (this.webView != null && this.webView.CoreWebView2 != null)
                    {
                        this.webView.CoreWebView2.Reload();
                    }
                }
            }
            catch { }
        }

        private void NavigateTo(string url)
        {
            try
            {
                if (this.webView != null && this.webView.CoreWebView2 != null)
                    this.webView.CoreWebView2.Navigate(url);
            }
            catch { }
        }

        // 仅在当前页面不是目标 URL 时跳转（保留登录态与会话）
        private void NavigateIfDifferent(string url)
        {
            try
            {
                if (this.webView != null && this.webView.CoreWebView2 != null)
                {
                    var cur = this.webView.CoreWebView2.Source ?? "";
                    if (!cur.StartsWith(url, StringComparison.OrdinalIgnoreCase))
                        this.webView.CoreWebView2.Navigate(url);
                }
            }
            catch { }
        }

        // --- 强制刷新：绕过 HTTP 缓存，彻底清除网页版本滞后 ---
        private async void HardReload()
        {
            if (this.webView != null && this.webView.CoreWebView2 != null)
            {
                // 头等手段：DevTools 协议 Page.reload(ignoreCache = true)，逾越任何 HTTP 缓存滞后
                try
                {
                    await this.webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                        "Page.reload", "{\"ignoreCache\":true}");
                    return;
                }
                catch
                {
                    // 协议调用失败则降级为普通重载
                    try { this.webView.CoreWebView2.Reload(); } catch { }
                }
            }
        }

        // --- Agent 状态指示面板 ---
        private void ShowAgentStatusDialog()
        {
            if (activeAgentDialog != null && !activeAgentDialog.IsDisposed)
            {
                activeAgentDialog.Activate();
                return;
            }

            using (var dlg = new AgentStatusDialog(appIcon))
            {
                activeAgentDialog = dlg;
                try
                {
                    dlg.ShowDialog(this);
                }
                finally
                {
                    activeAgentDialog = null;
                }
            }
        }

        // --- 启动后 4 秒静默自动检查更新 ---

        private void ScheduleStartupUpdateCheck()
        {
            if (startupUpdateTimer != null)
            {
                try { startupUpdateTimer.Stop(); startupUpdateTimer.Dispose(); } catch { }
            }
            startupUpdateTimer = new System.Windows.Forms.Timer();
            startupUpdateTimer.Interval = 4000;
            startupUpdateTimer.Tick += (s, e) =>
            {
                if (startupUpdateTimer != null)
                {
                    startupUpdateTimer.Stop();
                    startupUpdateTimer.Dispose();
                    startupUpdateTimer = null;
                }
                if (!shuttingDown && !this.IsDisposed)
                {
                    CheckForUpdatesAsync(false);
                }
            };
            startupUpdateTimer.Start();
        }

        private async void CheckForUpdatesAsync(bool isManual)
        {
            if (shuttingDown || this.IsDisposed) return;

            // 升级窗口已存在时不会再发起后台检查
            if (activeUpdateDialog != null && !activeUpdateDialog.IsDisposed)
            {
                if (isManual)
                {
                    activeUpdateDialog.Activate();
                    NativeMethods.SetForegroundWindow(activeUpdateDialog.Handle);
                }
                return;
            }

            if (isCheckingUpdate) return;
            isCheckingUpdate = true;
            if (isManual && checkUpdateItem != null)
            {
                checkUpdateItem.Enabled = false;
                checkUpdateItem.Text = "正在检查客户端更新...";
            }

            try
            {
                UpdateManifest manifest = await Task.Run(() => AutoUpdater.FetchManifest(10000));

                if (shuttingDown || this.IsDisposed) return;

                if (manifest != null
                    && AutoUpdater.IsNewerVersion(manifest.Version, AutoUpdater.AppVersion))
                {
                    // 静默检查时跳过用户已选择忽略的版本
                    if (!isManual && AutoUpdater.IsVersionSkipped(manifest.Version))
                        return;

                    ShowCinemaUpdateDialog(manifest);
                }
                else if (isManual)
                {
                    ShowCinemaNotice(
                        "当前已是最新版本",
                        string.Format("当前已是最新版本 v{0}（网页端功能每次打开自动同步最新）", AutoUpdater.AppVersion),
                        false,
                        null);
                }
            }
            catch (Exception ex)
            {
                if (isManual && !shuttingDown && !this.IsDisposed)
                {
                    ShowCinemaNotice(
                        "检查更新失败",
                        "无法连接星翼更新服务器，请检查网络后重试。\n详情：" + ex.Message,
                        true,
                        () => CheckForUpdatesAsync(true));
                }
            }
            finally
            {
                isCheckingUpdate = false;
                if (!IsDisposed && checkUpdateItem != null)
                {
                    checkUpdateItem.Enabled = true;
                    checkUpdateItem.Text = "检查客户端更新 (v" + AutoUpdater.AppVersion + ")";
                }
            }
        }

        private void ShowCinemaUpdateDialog(UpdateManifest manifest)
        {
            if (shuttingDown || this.IsDisposed) return;

            if (activeUpdateDialog != null && !activeUpdateDialog.IsDisposed)
            {
                activeUpdateDialog.Activate();
                NativeMethods.SetForegroundWindow(activeUpdateDialog.Handle);
                return;
            }

            var dlg = new CinemaUpdateDialog(appIcon, manifest, (installerPath) =>
            {
                LaunchUpgradeAndExit(installerPath);
            });
            activeUpdateDialog = dlg;
            dlg.FormClosed += (s, e) =>
            {
                if (activeUpdateDialog == dlg) activeUpdateDialog = null;
                try { dlg.Dispose(); } catch { }
            };

            if (this.Visible)
            {
                dlg.Show(this);
            }
            else
            {
                dlg.Show();
            }
            dlg.Activate();
            NativeMethods.SetForegroundWindow(dlg.Handle);
        }

        private void ShowCinemaNotice(string title, string message, bool isError, Action onRetry)
        {
            if (shuttingDown || this.IsDisposed) return;

            if (activeNoticeDialog != null && !activeNoticeDialog.IsDisposed)
            {
                try { activeNoticeDialog.Close(); } catch { }
                activeNoticeDialog = null;
            }

            var dlg = new CinemaNoticeDialog(appIcon, title, message, isError, onRetry);
            activeNoticeDialog = dlg;
            dlg.FormClosed += (s, e) =>
            {
                if (activeNoticeDialog == dlg) activeNoticeDialog = null;
                try { dlg.Dispose(); } catch { }
            };

            if (this.Visible)
            {
                dlg.Show(this);
            }
            else
            {
                dlg.Show();
            }
            dlg.Activate();
            NativeMethods.SetForegroundWindow(dlg.Handle);
        }

        // 静默启动下载好的安装程序，并安全关闭当前窗口
        private void LaunchUpgradeAndExit(string installerPath)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "--silent",
                    WorkingDirectory = Path.GetTempPath(),
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                ShowCinemaNotice(
                    "启动升级程序失败",
                    "升级包已通过 SHA-256 校验，但无法启动安装程序：\n" + ex.Message,
                    true,
                    null);
                return;
            }

            // 升级已交给独立的静默安装包，当前进程正常退出
            allowExit = true;
            shuttingDown = true;
            try
            {
                if (activeUpdateDialog != null && !activeUpdateDialog.IsDisposed)
                    activeUpdateDialog.Close();
            }
            catch { }
            this.Close();
            Application.Exit();
        }

        // --- 键盘：强制清除缓存并重载 ---
        private void WebView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.Shift && e.KeyCode == Keys.R)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                HardReload();
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.Shift | Keys.R))
            {
                HardReload();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // --- 关闭：默认隐藏到托盘 ---
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
                if (!shownTrayBalloon && trayIcon != null)
                {
                    shownTrayBalloon = true;
                    trayIcon.ShowBalloonTip(
                        2800,
                        "星翼已在托盘后台运行",
                        "双击托盘图标恢复窗口，右键可快速切换星灵宇宙或退出。",
                        ToolTipIcon.Info);
                }
                return;
            }

            // 真正退出：停止事件监听线程并释放托盘 / WebView2
            shuttingDown = true;
            if (startupUpdateTimer != null)
            {
                try { startupUpdateTimer.Stop(); startupUpdateTimer.Dispose(); } catch { }
                startupUpdateTimer = null;
            }
            if (activeUpdateDialog != null && !activeUpdateDialog.IsDisposed)
            {
                try { activeUpdateDialog.Close(); } catch { }
                activeUpdateDialog = null;
            }
            if (activeNoticeDialog != null && !activeNoticeDialog.IsDisposed)
            {
                try { activeNoticeDialog.Close(); } catch { }
                activeNoticeDialog = null;
            }
            if (activateEvent != null)
            {
                try { activateEvent.Set(); } catch { }
            }
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }
            if (traySmallIcon != null)
            {
                try { traySmallIcon.Dispose(); } catch { }
                traySmallIcon = null;
            }
            if (webView != null)
            {
                try { webView.Dispose(); } catch { }
                webView = null;
            }
            base.OnFormClosing(e);
        }
    }
}
