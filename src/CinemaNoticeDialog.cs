/*
 * Builds and paints a borderless notice window whose layout is given in 96-DPI pixel values and
 * scaled by S. The constructor reads the screen DPI into _dpiScale, sets up the form and then
 * calls BuildUi to place the labels and buttons. OnPaint draws the glow, border, divider lines and
 * logo behind those controls using the same scale. DragDown is hooked to the form and its labels.
 * A supplied retry action is held until its button closes the form, and Dispose frees the logo
 * bitmap made from the icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TaltaNo {
    internal sealed class CinemaNoticeDialog : Form {
        private readonly Bitmap _logoBmp;
        private readonly Action _onRetry;
        private readonly bool _isError;
        private float _dpiScale = 1.0f;
        /// <summary>
        /// Scales a 96-DPI pixel value and rounds it with Math.Round's default to-even rule: at 120
        /// DPI the scale is 1.25, so S(38) gives 47.5, which rounds to 48.
        /// </summary>
        private int S(int px) { return (int)Math.Round(px * _dpiScale); }

        public CinemaNoticeDialog(Icon icon, string title, string message, bool isError, Action onRetry) {
            _isError = isError;
            _onRetry = onRetry;
            try {
                // Reads the DPI of a Graphics made for a zero window handle. If the call throws or
                // reports zero, the scale stays 1 and the layout keeps its design size.
                using (var g = Graphics.FromHwnd(IntPtr.Zero)) {
                    if (g.DpiX > 0) _dpiScale = g.DpiX / 96f;
                }
            } catch { _dpiScale = 1.0f; }

            if (icon != null) {
                // If ToBitmap throws, _logoBmp stays null and OnPaint skips the logo, but the form
                // icon is still set.
                try { _logoBmp = icon.ToBitmap(); } catch { }
                Icon = icon;
            }
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(9, 13, 26);
            ForeColor = Color.FromArgb(241, 245, 249);
            DoubleBuffered = true;
            ShowInTaskbar = true;
            ClientSize = new Size(S(468), S(232));
            Font = new Font("Microsoft YaHei UI", 9.5f);
            Text = title;
            // Lets the form's KeyDown see Escape before the focused button does.
            KeyPreview = true;
            MouseDown += DragDown;
            KeyDown += (sender, ke) => { if (ke.KeyCode == Keys.Escape) Close(); };
            BuildUi(title, message);
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            NativeMethods.ApplyWin11RoundedCorners(Handle);
        }

        private void BuildUi(string title, string message) {
            // The close glyph spans x 424 to 456 in design pixels, inside the 468-wide client area
            // set in the constructor.
            var closeBtn = new Label { Text = "×", ForeColor = Color.FromArgb(148, 163, 184), BackColor = Color.Transparent, Font = new Font("Segoe UI", 14.5f), Size = new Size(S(32), S(32)), Location = new Point(S(424), S(12)), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            closeBtn.MouseEnter += (sender, e) => { closeBtn.ForeColor = Color.White; };
            closeBtn.MouseLeave += (sender, e) => { closeBtn.ForeColor = Color.FromArgb(148, 163, 184); };
            closeBtn.Click += (sender, e) => Close();
            Controls.Add(closeBtn);

            var titleLabel = new Label { Text = title, ForeColor = _isError ? Color.FromArgb(252, 165, 165) : Color.FromArgb(248, 250, 252), BackColor = Color.Transparent, Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold), AutoSize = true, Location = new Point(S(76), S(22)) };
            titleLabel.MouseDown += DragDown;
            Controls.Add(titleLabel);

            var subtitle = new Label { Text = "星翼 · SoldaRen Air 原生客户端 v" + AutoUpdater.AppVersion, ForeColor = Color.FromArgb(148, 163, 184), BackColor = Color.Transparent, Font = new Font("Microsoft YaHei UI", 8.5f), AutoSize = true, Location = new Point(S(77), S(50)) };
            subtitle.MouseDown += DragDown;
            Controls.Add(subtitle);

            var messageLabel = new Label { Text = message, ForeColor = Color.FromArgb(226, 232, 240), BackColor = Color.Transparent, Font = new Font("Microsoft YaHei UI", 9.4f), Location = new Point(S(28), S(96)), Size = new Size(S(412), S(58)) };
            messageLabel.MouseDown += DragDown;
            Controls.Add(messageLabel);

            if (_onRetry != null) {
                var btnRetry = new Button {
                    Text = "重新检查",
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(18, 26, 46),
                    ForeColor = Color.FromArgb(203, 213, 225),
                    Font = new Font("Microsoft YaHei UI", 9.2f),
                    Size = new Size(S(112), S(38)),
                    Location = new Point(S(28), S(172)),
                    Cursor = Cursors.Hand
                };
                btnRetry.FlatAppearance.BorderColor = Color.FromArgb(46, 62, 96);
                btnRetry.FlatAppearance.BorderSize = 1;
                // Closes the dialog before running the action, so the retry code runs only after
                // the dialog has begun closing.
                btnRetry.Click += (sender, e) => { Close(); _onRetry(); };
                Controls.Add(btnRetry);
            }

            // The right edge stays at 440 either way, matching the message label (28 + 412). With
            // a retry button this button starts at 154, which leaves 14 px after the retry
            // button's 28 + 112 = 140; without one it takes the full 28 to 440 width.
            var btnOk = new Button {
                Text = "知道了",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(230, 196, 128),
                ForeColor = Color.FromArgb(10, 15, 30),
                Font = new Font("Microsoft YaHei UI", 9.6f, FontStyle.Bold),
                Size = new Size(S(_onRetry != null ? 286 : 412), S(38)),
                Location = new Point(S(_onRetry != null ? 154 : 28), S(172)),
                Cursor = Cursors.Hand
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.MouseEnter += (sender, e) => { btnOk.BackColor = Color.FromArgb(242, 212, 148); };
            btnOk.MouseLeave += (sender, e) => { btnOk.BackColor = Color.FromArgb(230, 196, 128); };
            btnOk.Click += (sender, e) => Close();
            Controls.Add(btnOk);
            // Enter presses this button.
            AcceptButton = btnOk;
        }

        private void DragDown(object sender, MouseEventArgs e) {
            // Only a left press starts the drag. Capture is released first, then the message is
            // sent to this form's handle.
            if (e.Button == MouseButtons.Left) { NativeMethods.ReleaseCapture(); NativeMethods.SendMessage(Handle, 161, 2, 0); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (var path = new GraphicsPath()) {
                // The ellipse runs from Width - 220 to 100 px past the right edge and from y -100
                // to 140, so only its lower-left part shows as a corner glow.
                path.AddEllipse(Width - S(220), -S(100), S(320), S(240));
                using (var brush = new PathGradientBrush(path)) {
                    brush.CenterColor = _isError ? Color.FromArgb(34, 210, 76, 92) : Color.FromArgb(38, 72, 130, 220);
                    // The surround is fully transparent and has the same RGB as BackColor, so the
                    // glow fades into the background with no visible edge.
                    brush.SurroundColors = new[] { Color.FromArgb(0, 9, 13, 26) };
                    g.FillPath(brush, path);
                }
            }
            using (var border = new Pen(Color.FromArgb(44, 255, 255, 255), 1)) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            using (var line = new Pen(Color.FromArgb(24, 255, 255, 255), 1)) {
                // The dividers sit at y 80 and 158, around the message area (96 to 154), and above
                // the buttons at 172.
                g.DrawLine(line, S(28), S(80), Width - S(28), S(80));
                g.DrawLine(line, S(28), S(158), Width - S(28), S(158));
                if (_logoBmp != null) g.DrawImage(_logoBmp, new Rectangle(S(26), S(22), S(38), S(38)));
            }
        }

        protected override void Dispose(bool disposing) {
            // Only the bitmap made in the constructor is freed here; the Icon passed in is not
            // disposed.
            if (disposing && _logoBmp != null) { try { _logoBmp.Dispose(); } catch { } }
            base.Dispose(disposing);
        }
    }
}
