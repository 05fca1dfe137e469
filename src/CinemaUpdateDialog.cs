/*
 * Builds and runs a borderless update prompt whose layout is written in 96-DPI pixels and scaled
 * by S() to the screen DPI measured in the constructor. Skip stores the version and closes; Later
 * or Escape closes; Upgrade hands the manifest to AutoUpdater for download and verification.
 * Download progress comes back through a local callback that marshals onto the UI thread. Success
 * passes the installer path to the caller's callback, and failure or cancellation restores the
 * buttons for a retry. One CancellationTokenSource exists only while a download runs, so every
 * close path can cancel it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace TaltaNo
{
    // 升级提示对话框：圆角无边框窗口 + 更新说明 + 下载进度
    internal sealed class CinemaUpdateDialog : Form
    {
        private readonly UpdateManifest _manifest;
        /// <summary>
        /// Receives the local path of the verified installer after a successful download; may be
        /// null, in which case success only updates the labels.
        /// </summary>
        private readonly Action<string> _onUpgradeReady;
        /// <summary>
        /// Bitmap copy of the window icon, owned by this form and released in Dispose; null when no
        /// icon was given or conversion failed, and OnPaint then draws no logo.
        /// </summary>
        private readonly Bitmap _logoBmp;
        /// <summary>
        /// Screen DPI divided by 96, so 1.0 at 96 DPI and 1.5 at 144 DPI; it must be set before
        /// BuildUi because every size and position goes through S().
        /// </summary>
        private float _dpiScale = 1f;

        private Label _lblStatus;
        private Label _lblSubStatus;
        private CinemaProgressBar _progressBar;
        private Button _btnUpgrade;
        private Button _btnLater;
        private Button _btnSkip;
        private Label _closeBtn;
        /// <summary>
        /// Non-null only between the start of a download and its finally block; the close paths
        /// cancel it only when it exists.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Re-entrancy guard: set when an upgrade starts and cleared only by
        /// ResetButtonsAfterFailure, so a second click or Enter press during a download is ignored.
        /// </summary>
        private bool _isUpgrading;

        /// <summary>
        /// Scales a 96-DPI pixel value to the screen; Math.Round rounds halves to even, so at 1.25
        /// scale S(34) is 42.5 and becomes 42, while S(520) is exactly 650.
        /// </summary>
        private int S(int px)
        {
            return (int)Math.Round(px * _dpiScale);
        }

        public CinemaUpdateDialog(Icon icon, UpdateManifest manifest, Action<string> onUpgradeReady)
        {
            _manifest = manifest;
            _onUpgradeReady = onUpgradeReady;

            try
            {
                // The screen's device context gives the system DPI, for example DpiX 120 gives a
                // scale of 1.25; any failure or non-positive DPI keeps the 1.0 default, so the
                // layout falls back to unscaled pixels.
                using (Graphics probeGraphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    if (probeGraphics.DpiX > 0) _dpiScale = probeGraphics.DpiX / 96.0f;
                }
            }
            catch { _dpiScale = 1f; }

            if (icon != null)
            {
                // A failed conversion leaves _logoBmp null but still sets the window icon.
                try { _logoBmp = icon.ToBitmap(); } catch { }
                Icon = icon;
            }

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(9, 13, 26);
            ForeColor = Color.FromArgb(241, 245, 249);
            DoubleBuffered = true;
            ShowInTaskbar = true;
            ClientSize = new Size(S(520), S(438));
            Font = new Font("Microsoft YaHei UI", 9.5f);
            Text = "发现星翼新版本 · v" + manifest.Version;
            // KeyPreview lets the form see Escape even while a button or label has focus, so
            // Escape always reaches CancelAndClose.
            KeyPreview = true;
            // The form and most labels share DragDown, so pressing on any of them acts on the
            // window.
            MouseDown += DragDown;
            KeyDown += (sender, ke) =>
            {
                if (ke.KeyCode == Keys.Escape) CancelAndClose();
            };
            // BuildUi must run after _dpiScale and the font are set, because it reads both through
            // S() and the inherited Font.
            BuildUi();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The native call needs a window handle, so it runs here rather than in the
            // constructor; it also runs again if the handle is ever recreated.
            NativeMethods.ApplyWin11RoundedCorners(Handle);
        }

        /// <summary>
        /// Turns manifest notes into label text: blank notes get a fixed default line, single-line
        /// notes with " · " separators become one bulleted line per item, and anything else keeps
        /// its text with line breaks normalised to CRLF.
        /// </summary>
        private static string FormatReleaseNotes(string rawNotes)
        {
            if (string.IsNullOrWhiteSpace(rawNotes))
                return "✦  优化性能与稳定性，提升星翼原生桌面端体验。";
            string n = rawNotes.Trim();
            // Example: "Faster start · Fixed crash" has no newline and contains the separator, so
            // it becomes "✦  Faster start", then CRLF, then "✦  Fixed crash".
            if (n.IndexOf('\n') < 0 && n.IndexOf(" · ", StringComparison.Ordinal) >= 0)
            {
                string[] parts = n.Split(new string[] { " · " }, StringSplitOptions.RemoveEmptyEntries);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int k = 0; k < parts.Length; k++)
                {
                    string item = parts[k].Trim();
                    if (item.Length == 0) continue;
                    if (sb.Length > 0) sb.Append("\r\n");
                    sb.Append("✦  ").Append(item);
                }
                // When every item is blank the builder stays empty and the trimmed text is
                // returned as is.
                if (sb.Length > 0) return sb.ToString();
            }
            // Converting CRLF to LF first keeps existing CRLF pairs from becoming CR CR LF;
            // "a\r\nb\nc" ends as "a\r\nb\r\nc".
            return n.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        private void BuildUi()
        {
            // 关闭按钮
            _closeBtn = new Label
            {
                Text = "×",
                ForeColor = Color.FromArgb(148, 163, 184),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 15f),
                Size = new Size(S(34), S(34)),
                Location = new Point(S(474), S(12)),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            _closeBtn.MouseEnter += (sender, e) =>
            {
                _closeBtn.ForeColor = Color.White;
            };
            _closeBtn.MouseLeave += (sender, e) =>
            {
                _closeBtn.ForeColor = Color.FromArgb(148, 163, 184);
            };
            _closeBtn.Click += (sender, e) => CancelAndClose();
            Controls.Add(_closeBtn);

            // 标题
            Label lblTitle = new Label
            {
                Text = "发现星翼新版本 · v" + _manifest.Version,
                ForeColor = Color.FromArgb(248, 250, 252),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 13.5f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(S(80), S(22))
            };
            lblTitle.MouseDown += DragDown;
            Controls.Add(lblTitle);

            // 版本副标题
            Label lblVer = new Label
            {
                Text = string.Format("当前 v{0}  →  最新 v{1}  ·  支持一键静默平滑升级", AutoUpdater.AppVersion, _manifest.Version),
                ForeColor = Color.FromArgb(148, 163, 184),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 8.8f),
                AutoSize = true,
                Location = new Point(S(81), S(52))
            };
            lblVer.MouseDown += DragDown;
            Controls.Add(lblVer);

            Label lblNotesHdr = new Label
            {
                Text = "本次更新内容",
                ForeColor = Color.FromArgb(228, 194, 122),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 9.2f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(S(30), S(98))
            };
            lblNotesHdr.MouseDown += DragDown;
            Controls.Add(lblNotesHdr);

            // 更新说明
            Panel notesCard = new Panel
            {
                Location = new Point(S(30), S(124)),
                Size = new Size(S(460), S(142)),
                BackColor = Color.FromArgb(14, 21, 39)
            };
            // The frame is drawn at Width-1 and Height-1 because a 1-pixel pen at the full size
            // would fall outside the panel on the right and bottom.
            notesCard.Paint += (ps, pe) =>
            {
                using (Pen pen = new Pen(Color.FromArgb(34, 48, 82), 1f))
                    pe.Graphics.DrawRectangle(pen, 0, 0, notesCard.Width - 1, notesCard.Height - 1);
            };
            notesCard.MouseDown += DragDown;
            Controls.Add(notesCard);

            Label lblNotes = new Label
            {
                Text = FormatReleaseNotes(_manifest.Notes),
                ForeColor = Color.FromArgb(226, 232, 240),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 9.4f),
                Location = new Point(S(16), S(14)),
                Size = new Size(S(428), S(116))
            };
            lblNotes.MouseDown += DragDown;
            notesCard.Controls.Add(lblNotes);

            _lblStatus = new Label
            {
                Text = "升级包将通过 HTTPS 加密下载并自动校验 SHA-256 完整性指纹",
                ForeColor = Color.FromArgb(148, 168, 200),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 8.6f),
                Location = new Point(S(30), S(278)),
                Size = new Size(S(460), S(22)),
                AutoEllipsis = true
            };
            _lblStatus.MouseDown += DragDown;
            Controls.Add(_lblStatus);

            _progressBar = new CinemaProgressBar
            {
                Location = new Point(S(30), S(306)),
                Size = new Size(S(460), S(10)),
                Visible = false
            };
            Controls.Add(_progressBar);

            _lblSubStatus = new Label
            {
                Text = "升级过程自动保留当前登录状态与缓存，完成后自动重启星翼",
                ForeColor = Color.FromArgb(116, 136, 168),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 8.2f),
                Location = new Point(S(30), S(322)),
                Size = new Size(S(460), S(24)),
                AutoEllipsis = true
            };
            _lblSubStatus.MouseDown += DragDown;
            Controls.Add(_lblSubStatus);

            _btnSkip = new Button
            {
                Text = "忽略此版本",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(14, 21, 39),
                ForeColor = Color.FromArgb(148, 163, 184),
                Font = new Font("Microsoft YaHei UI", 9f),
                Size = new Size(S(104), S(40)),
                Location = new Point(S(30), S(374)),
                Cursor = Cursors.Hand
            };
            _btnSkip.FlatAppearance.BorderColor = Color.FromArgb(36, 49, 78);
            _btnSkip.FlatAppearance.BorderSize = 1;
            _btnSkip.MouseEnter += (sender, e) =>
            {
                if (_btnSkip.Enabled) _btnSkip.ForeColor = Color.FromArgb(226, 232, 240);
            };
            _btnSkip.MouseLeave += (sender, e) =>
            {
                if (_btnSkip.Enabled) _btnSkip.ForeColor = Color.FromArgb(148, 163, 184);
            };
            // No cancellation is needed here because this button is disabled for the whole time a
            // download is running.
            _btnSkip.Click += (sender, e) =>
            {
                AutoUpdater.SaveSkippedVersion(_manifest.Version);
                Close();
            };
            Controls.Add(_btnSkip);

            _btnLater = new Button
            {
                Text = "稍后提醒",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(18, 26, 46),
                ForeColor = Color.FromArgb(203, 213, 225),
                Font = new Font("Microsoft YaHei UI", 9.2f),
                Size = new Size(S(104), S(40)),
                Location = new Point(S(144), S(374)),
                Cursor = Cursors.Hand
            };
            _btnLater.FlatAppearance.BorderColor = Color.FromArgb(46, 62, 96);
            _btnLater.FlatAppearance.BorderSize = 1;
            // While a download runs this button reads as a cancel button, but it still closes the
            // whole dialog; the cancellation then surfaces in StartUpgradeAsync.
            _btnLater.Click += (sender, e) => CancelAndClose();
            Controls.Add(_btnLater);

            _btnUpgrade = new Button
            {
                Text = "立即一键升级",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(230, 196, 128),
                ForeColor = Color.FromArgb(10, 15, 30),
                Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold),
                Size = new Size(S(232), S(40)),
                Location = new Point(S(258), S(374)),
                Cursor = Cursors.Hand
            };
            _btnUpgrade.FlatAppearance.BorderSize = 0;
            _btnUpgrade.MouseEnter += (sender, e) =>
            {
                if (_btnUpgrade.Enabled) _btnUpgrade.BackColor = Color.FromArgb(242, 212, 148);
            };
            _btnUpgrade.MouseLeave += (sender, e) =>
            {
                if (_btnUpgrade.Enabled) _btnUpgrade.BackColor = Color.FromArgb(230, 196, 128);
            };
            // The handler is async void, so exceptions it throws outside its own try block would
            // go to the UI thread unobserved.
            _btnUpgrade.Click += (sender, e) => StartUpgradeAsync();
            Controls.Add(_btnUpgrade);

            // Enter triggers the upgrade; repeated presses during a download are stopped by the
            // _isUpgrading guard.
            AcceptButton = _btnUpgrade;
        }

        /// <summary>
        /// Cancels any running download before closing; OnFormClosing also cancels, so closes that
        /// bypass this method still stop the transfer.
        /// </summary>
        private void CancelAndClose()
        {
            if (_cts != null)
            {
                try { _cts.Cancel(); } catch { }
            }
            Close();
        }

        /// <summary>
        /// Puts the UI into the busy state, awaits the download and verification, then either hands
        /// the installer path to _onUpgradeReady or resets the UI with a cancel or error message.
        /// </summary>
        private async void StartUpgradeAsync()
        {
            if (_isUpgrading) return;
            _isUpgrading = true;
            _cts = new CancellationTokenSource();
            _btnUpgrade.Enabled = false;
            _btnUpgrade.Text = "正在升级...";
            _btnUpgrade.BackColor = Color.FromArgb(148, 128, 86);
            _btnSkip.Enabled = false;
            _btnLater.Text = "取消下载";
            _progressBar.Visible = true;
            _progressBar.Indeterminate = true;

            _lblStatus.ForeColor = Color.FromArgb(226, 232, 240);
            _lblStatus.Text = "正在连接星翼更新服务器...";
            _lblSubStatus.ForeColor = Color.FromArgb(148, 168, 200);
            _lblSubStatus.Text = _manifest.Url;

            // The downloader may call this from a worker thread, so it posts every UI change
            // through BeginInvoke. A negative pct means the size is unknown: the bar switches to
            // indeterminate mode and the sub-status shows only the received bytes.
            void doReportProgress(int pct, long received, long total, string statusText)
            {
                // BeginInvoke needs a live handle, so updates that arrive after the form is gone
                // are dropped.
                if (IsDisposed || !IsHandleCreated) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // Checked again because the form can be disposed between posting and
                        // running; the surrounding catch absorbs a handle destroyed in that same
                        // gap.
                        if (IsDisposed) return;
                        _lblStatus.Text = statusText;
                        if (pct < 0)
                        {
                            _progressBar.Indeterminate = true;
                        }
                        else
                        {
                            _progressBar.Percent = pct;
                        }
                        // With a known total the line shows both sizes and a percentage; a
                        // negative pct prints as 0 so the text never shows a negative number.
                        if (total > 0)
                        {
                            _lblSubStatus.Text = string.Format(
                                "已下载 {0} / {1} ({2}%)",
                                AutoUpdater.FormatBytes(received),
                                AutoUpdater.FormatBytes(total),
                                pct >= 0 ? pct : 0
                            );
                        }
                        else if (received > 0)
                        {
                            _lblSubStatus.Text = "已下载 " + AutoUpdater.FormatBytes(received);
                        }
                    }));
                }
                catch { }
            }

            try
            {
                string installerPath = await AutoUpdater.DownloadAndVerifyInstallerAsync(
                    _manifest, doReportProgress, _cts.Token);

                // The continuation resumes on the UI thread, but the user may have closed the
                // dialog while the download finished; the controls must not be touched then.
                if (IsDisposed) return;

                _progressBar.Percent = 100;
                _lblStatus.ForeColor = Color.FromArgb(52, 211, 153);
                _lblStatus.Text = "SHA-256 校验通过！正在启动静默升级并重启星翼...";
                _lblSubStatus.Text = installerPath;

                // A successful download clears any stored skip.
                AutoUpdater.ClearSkippedVersion();
                // Keeps the success text on screen for 350 ms before control passes to the caller.
                await System.Threading.Tasks.Task.Delay(350);

                if (!IsDisposed && _onUpgradeReady != null)
                {
                    _onUpgradeReady(installerPath);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and errors reset the UI only if the form still exists, because
                // closing the dialog is itself one source of cancellation.
                if (!IsDisposed) ResetButtonsAfterFailure("已取消本次下载。", "您随时可以通过系统托盘菜单再次检查更新。");
            }
            catch (Exception ex)
            {
                if (!IsDisposed) ResetButtonsAfterFailure("升级未完成：" + ex.Message, "为确保安全，已终止安装流程；请稍后重试。");
            }
            finally
            {
                // The source is disposed and nulled on every exit path, so later closes skip
                // cancelling it and a retry creates a fresh one.
                if (_cts != null)
                {
                    try { _cts.Dispose(); } catch { }
                    _cts = null;
                }
            }
        }

        /// <summary>
        /// Returns the dialog to a retryable state: clearing _isUpgrading re-arms the upgrade
        /// button, and the progress bar stays visible but shows zero.
        /// </summary>
        private void ResetButtonsAfterFailure(string errTitle, string errSub)
        {
            _isUpgrading = false;
            _progressBar.Indeterminate = false;
            _progressBar.Percent = 0;
            _lblStatus.ForeColor = Color.FromArgb(248, 113, 113);
            _lblStatus.Text = errTitle;
            _lblSubStatus.ForeColor = Color.FromArgb(148, 163, 184);
            _lblSubStatus.Text = errSub;
            _btnUpgrade.Enabled = true;
            _btnUpgrade.Text = "重新尝试升级";
            _btnUpgrade.BackColor = Color.FromArgb(230, 196, 128);
            _btnSkip.Enabled = true;
            _btnLater.Text = "稍后提醒";
        }

        private void DragDown(object sender, MouseEventArgs e)
        {
            // Only left-button presses act. ReleaseCapture frees the mouse from the control that
            // was pressed before the message goes to the form's own handle.
            if (e.Button == MouseButtons.Left)
            {
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(Handle, 0xA1, 0x2, 0);
            }
        }

        /// <summary>
        /// Covers every way of closing, such as Alt+F4 or the owner closing the form, so a running
        /// download is always cancelled.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_cts != null)
            {
                try { _cts.Cancel(); } catch { }
            }
            base.OnFormClosing(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // 顶部蓝色柔光
            using (GraphicsPath path = new GraphicsPath())
            {
                // The ellipse extends past the top and right edges, so only part of it shows; its
                // centre is translucent blue and it fades to a fully transparent copy of the
                // background colour.
                path.AddEllipse(Width - S(260), -S(120), S(380), S(320));
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    brush.CenterColor = Color.FromArgb(38, 72, 130, 220);
                    brush.SurroundColors = new Color[] { Color.FromArgb(0, 9, 13, 26) };
                    g.FillPath(brush, path);
                }
            }

            // 外层边框
            using (Pen borderPen = new Pen(Color.FromArgb(44, 255, 255, 255), 1f))
            {
                // The inset by one pixel keeps the outer frame inside the client area.
                g.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            }

            // 分隔线
            using (Pen subtle = new Pen(Color.FromArgb(24, 255, 255, 255), 1f))
            {
                // The lines at 86 and 356 separate the header from the notes, and the status area
                // from the button row.
                g.DrawLine(subtle, S(30), S(86), Width - S(30), S(86));
                g.DrawLine(subtle, S(30), S(356), Width - S(30), S(356));
            }

            // Logo
            if (_logoBmp != null)
            {
                g.DrawImage(_logoBmp, new Rectangle(S(28), S(24), S(40), S(40)));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the bitmap made from the icon belongs to this form; the icon itself belongs to
            // the caller and is left alone.
            if (disposing && _logoBmp != null)
            {
                try { _logoBmp.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
