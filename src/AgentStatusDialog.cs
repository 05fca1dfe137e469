/*
 * Reports whether a background agent process and its watchdog task are present, and lets the user
 * re-check or restart the agent. Every size and position passes through S, which scales design
 * pixels by the screen DPI measured in the constructor, so the scale must be set before BuildUi
 * runs. Inspection and restart run on thread-pool tasks through AgentWatchdogHelper, and the async
 * handlers fill the labels once the work returns. Both handlers disable the action buttons while
 * busy, and a restart ends by chaining into a refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaltaNo
{
    internal sealed class AgentStatusDialog : Form
    {
        private Label lblTaskVal;
        private Label lblProcVal;
        private Label lblUptimeVal;
        private Label lblDirVal;
        private Label lblHint;
        private Button btnRefresh;
        private Button btnRestart;
        private Button btnClose;
        /// <summary>
        /// Rounds to the nearest pixel; at 144 DPI the scale is 1.5, so S(500) gives 750 and S(22)
        /// gives 33.
        /// </summary>
        private int S(int px) { return (int)Math.Round(px * dpiScale); }
        /// <summary>
        /// Stays 1 when the DPI probe fails or reports zero, which keeps the layout at its 96-DPI
        /// design size.
        /// </summary>
        private float dpiScale = 1f;

        public AgentStatusDialog(Icon icon)
        {
            // Reads the DPI from a desktop graphics context; this must come before ClientSize and
            // BuildUi, because both read dpiScale through S.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { if (g.DpiX > 0f) dpiScale = g.DpiX / 96f; } } catch { dpiScale = 1f; }

            this.Text = "本机 Agent 守护状态 · SoldaRen Air";
            this.Icon = icon;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(S(500), S(296));
            this.BackColor = Color.FromArgb(14, 17, 24);
            this.ForeColor = Color.FromArgb(236, 240, 248);
            this.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Regular);

            BuildUi();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar call needs a real window handle, so it runs here rather than in the
            // constructor, and again if the handle is ever recreated.
            NativeMethods.ApplyDarkTitleBar(this.Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first check starts only once the form is visible, so the placeholder texts show
            // until the background inspection returns.
            RefreshStatusAsync();
        }

        private void BuildUi()
        {
            Label title = new Label();
            title.Text = "SoldaRen Air 本机守护进程诊断";
            title.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(245, 247, 252);
            title.Location = new Point(S(22), S(18));
            title.AutoSize = true;
            this.Controls.Add(title);

            Panel card = new Panel();
            card.Location = new Point(S(22), S(54));
            card.Size = new Size(S(456), S(148));
            card.BackColor = Color.FromArgb(21, 26, 38); // slightly lighter than form
            this.Controls.Add(card);

            // Rows start at 16 and sit 32 design pixels apart, so the last row at 112 plus its
            // 24-pixel height ends at 136, inside the card's height of 148.
            AddRow(card, "计划任务 (Watchdog):", 16, out lblTaskVal);
            AddRow(card, "Node Agent 进程:", 48, out lblProcVal);
            AddRow(card, "已连续运行:", 80, out lblUptimeVal);
            AddRow(card, "Agent 目录:", 112, out lblDirVal);

            lblHint = new Label();
            lblHint.Text = "正在检测本机守护状态...";
            lblHint.ForeColor = Color.FromArgb(156, 168, 192);
            lblHint.Location = new Point(S(22), S(212));
            lblHint.Size = new Size(S(456), S(24));
            this.Controls.Add(lblHint);

            btnRestart = MakeButton("重启 Agent 守护", new Point(S(22), S(246)), new Size(S(152), S(34)), Color.FromArgb(37, 99, 235));
            btnRestart.Click += (snd, ev) => { RestartAsync(); };
            this.Controls.Add(btnRestart);

            btnRefresh = MakeButton("刷新状态", new Point(S(184), S(246)), new Size(S(98), S(34)), Color.FromArgb(34, 42, 60));
            btnRefresh.Click += (snd, ev) => { RefreshStatusAsync(); };
            this.Controls.Add(btnRefresh);

            btnClose = MakeButton("关闭", new Point(S(380), S(246)), new Size(S(98), S(34)), Color.FromArgb(34, 42, 60));
            btnClose.Click += (snd, ev) => { this.Close(); };
            this.Controls.Add(btnClose);
            this.CancelButton = btnClose;
        }

        /// <summary>
        /// Places a caption label and a value label at the same top offset; the value label is
        /// returned through out so the refresh code can fill it later.
        /// </summary>
        private void AddRow(Panel card, string keyText, int top, out Label valLabel)
        {
            Label k = new Label();
            k.Text = keyText;
            k.ForeColor = Color.FromArgb(150, 162, 186);
            k.Location = new Point(S(16), S(top));
            k.Size = new Size(S(154), S(24));
            card.Controls.Add(k);

            valLabel = new Label();
            valLabel.Text = "检测中...";
            valLabel.ForeColor = Color.FromArgb(236, 240, 248);
            valLabel.Location = new Point(S(174), S(top));
            valLabel.Size = new Size(S(270), S(24));
            // Long values such as a deep folder path are cut off with an ellipsis instead of
            // spilling past the 270-pixel width.
            valLabel.AutoEllipsis = true;
            card.Controls.Add(valLabel);
        }

        private Button MakeButton(string text, Point loc, Size size, Color bg)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Location = loc;
            btn.Size = size;
            btn.BackColor = bg;
            btn.ForeColor = Color.White;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderColor = Color.FromArgb(56, 68, 96);
            btn.FlatAppearance.BorderSize = 1;
            btn.Cursor = Cursors.Hand;
            return btn;
        }

        /// <summary>
        /// Declared async void because events call it; every exception is caught inside, since no
        /// caller could observe one.
        /// </summary>
        private async void RefreshStatusAsync()
        {
            // Keeps a second refresh or a restart from starting while this one is in flight.
            btnRefresh.Enabled = false;
            btnRestart.Enabled = false;
            lblHint.Text = "正在检测 SoldaRenAirAgentWatchdog 与 Node Agent 进程...";

            try
            {
                AgentStatusInfo info = await Task.Run(() => AgentWatchdogHelper.Inspect());
                // The dialog may close while the inspection runs, and setting properties on
                // disposed labels would throw, so the method stops here.
                if (this.IsDisposed) return;

                lblTaskVal.Text = info.TaskInstalled ? "● " + info.TaskState : "● 未安装 (SoldaRenAirAgentWatchdog)";
                lblTaskVal.ForeColor = info.TaskInstalled ? Color.FromArgb(52, 211, 153) : Color.FromArgb(251, 191, 36);

                if (info.AgentPids.Count > 0)
                {
                    var pidStrs = new List<string>();
                    foreach (int p in info.AgentPids) pidStrs.Add(p.ToString());
                    lblProcVal.Text = "● 运行中 (PID: " + string.Join(", ", pidStrs.ToArray()) + ")";
                    lblProcVal.ForeColor = Color.FromArgb(52, 211, 153);
                }
                else
                {
                    lblProcVal.Text = "● 未检测到 soldaren-air-agent.mjs 进程";
                    lblProcVal.ForeColor = Color.FromArgb(248, 113, 113);
                }

                lblUptimeVal.Text = info.AgentPids.Count > 0 ? info.AgentUptimeText : "未运行";
                lblDirVal.Text = info.ConfigDirExists ? info.ConfigDir : "未找到 (~/.soldaren-air)";

                // Hints are chosen in order: a process plus a task is healthy; a process without a
                // task has no autostart; a task or start script without a process can be
                // restarted; otherwise nothing local is set up.
                if (info.AgentPids.Count > 0 && info.TaskInstalled)
                {
                    lblHint.Text = "本机 Agent 守护运行健康，可正常响应星翼指令。";
                }
                else if (info.AgentPids.Count > 0 && !info.TaskInstalled)
                {
                    lblHint.Text = "Node Agent 正在运行，但未注册开机守护计划任务。";
                }
                else if (info.TaskInstalled || info.StartVbsExists)
                {
                    lblHint.Text = "未检测到运行中的 Agent 进程，可点击「重启 Agent 守护」立即拉起。";
                }
                else
                {
                    lblHint.Text = "本机未配置本地 Agent（仅使用云端星翼工作台无需安装）。";
                }
            }
            catch (Exception ex)
            {
                if (!this.IsDisposed) lblHint.Text = "检测失败：" + ex.Message;
            }
            finally
            {
                // Re-enables the buttons after success and failure alike, but only while the form
                // still exists.
                if (!this.IsDisposed)
                {
                    btnRefresh.Enabled = true;
                    btnRestart.Enabled = true;
                }
            }
        }

        private async void RestartAsync()
        {
            btnRefresh.Enabled = false;
            btnRestart.Enabled = false;
            lblHint.Text = "正在重启本机 Agent 守护，请稍候...";

            try
            {
                string result = await Task.Run(() => AgentWatchdogHelper.RestartAgent());
                if (this.IsDisposed) return;

                lblHint.Text = result;
                // Gives the restarted process 1.5 seconds to appear before the refresh inspects
                // it; the buttons stay disabled through the wait and the refresh re-enables them.
                await Task.Delay(1500);
                if (!this.IsDisposed) RefreshStatusAsync();
            }
            catch (Exception ex)
            {
                // Only this failure path re-enables the buttons itself; on success the chained
                // refresh does it.
                if (!this.IsDisposed)
                {
                    lblHint.Text = "重启失败：" + ex.Message;
                    btnRefresh.Enabled = true;
                    btnRestart.Enabled = true;
                }
            }
        }
    }
}
