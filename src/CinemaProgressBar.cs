/*
 * Draws a thin gold progress bar as a custom-painted control with two modes: a fill proportional
 * to Percent, or a gradient band sweeping across while Indeterminate is true. Setting Percent
 * always leaves sweep mode and stops the timer, while setting Indeterminate starts or stops it;
 * each tick moves the band and repaints. All drawing happens in OnPaint on a double buffer, and
 * Dispose releases the timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TaltaNo
{
    /// <summary>
    /// 电影院级高保真金线金纹流光进度条（窗体 Timer 驱动动画、双缓冲 GDI+ 抗锯齿 0 闪烁渲染）
    /// </summary>
    internal sealed class CinemaProgressBar : Control
    {
        /// <summary>
        /// Always 0 to 100 because the setter clamps it.
        /// </summary>
        private int _percent;
        private bool _indeterminate;
        /// <summary>
        /// Band position as a fraction of the width, cycling from -0.35 to 1.35 so the band enters
        /// and leaves from off-screen.
        /// </summary>
        private float _sweepPhase;
        /// <summary>
        /// Created on the first StartAnim and reused after; a Windows Forms timer, so ticks run on
        /// the UI thread.
        /// </summary>
        private Timer _animTimer;

        public CinemaProgressBar()
        {
            // These styles make OnPaint draw everything to an off-screen buffer with no separate
            // background erase, which is what avoids flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(9, 13, 26);
            Height = 10;
        }

        public int Percent
        {
            get
            {
                return _percent;
            }
            set
            {
                // Example: 150 becomes 100 and -5 becomes 0.
                int safe = Math.Max(0, Math.Min(100, value));
                // Also applies when the value is unchanged but the bar was indeterminate, so
                // assigning Percent always ends the sweep.
                if (_percent != safe || _indeterminate)
                {
                    _percent = safe;
                    _indeterminate = false;
                    StopAnim();
                    Invalidate();
                }
            }
        }

        public bool Indeterminate
        {
            get
            {
                return _indeterminate;
            }
            set
            {
                if (_indeterminate != value)
                {
                    _indeterminate = value;
                    if (value)
                    {
                        StartAnim();
                    }
                    else
                    {
                        StopAnim();
                    }
                    Invalidate();
                }
            }
        }

        private void StartAnim()
        {
            if (_animTimer == null)
            {
                _animTimer = new Timer();
                _animTimer.Interval = 30;
                _animTimer.Tick += delegate
                {
                    // 0.035 per 30 ms tick covers the 1.7 span in about 49 ticks, roughly 1.5
                    // seconds per sweep.
                    _sweepPhase += 0.035f;
                    if (_sweepPhase > 1.35f)
                    {
                        _sweepPhase = -0.35f;
                    }
                    Invalidate();
                };
            }
            _animTimer.Start();
        }

        private void StopAnim()
        {
            if (_animTimer != null)
            {
                _animTimer.Stop();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_animTimer != null)
                {
                    _animTimer.Stop();
                    _animTimer.Dispose();
                    _animTimer = null;
                }
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // One pixel less per axis because DrawRectangle paints one pixel past its width and
            // height.
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            // A control three pixels or smaller in either direction stays unpainted.
            if (bounds.Width <= 2 || bounds.Height <= 2)
            {
                return;
            }

            // 槽位外槽背景色
            using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(18, 26, 46)))
            {
                g.FillRectangle(bgBrush, 0, 0, Width, Height);
            }

            if (_indeterminate)
            {
                // Band is a third of the width but at least 40 px; at phase -0.35 its left edge
                // sits at -0.35 of the width, just outside the left side.
                int barW = Math.Max(40, Width / 3);
                int offsetX = (int)Math.Round(_sweepPhase * Width);
                Rectangle sweepRect = new Rectangle(offsetX, 1, barW, Math.Max(1, Height - 2));
                using (LinearGradientBrush fillBrush = new LinearGradientBrush(sweepRect,
                    Color.FromArgb(40, 230, 196, 128),
                    Color.FromArgb(242, 212, 148),
                    LinearGradientMode.Horizontal))
                {
                    // Clipping to the inner area keeps the band off the one-pixel border.
                    g.SetClip(new Rectangle(1, 1, Math.Max(1, Width - 2), Math.Max(1, Height - 2)));
                    g.FillRectangle(fillBrush, sweepRect);
                    g.ResetClip();
                }
            }
            else if (_percent > 0)
            {
                // Example: width 202 at 50% gives round(200 × 0.5) = 100 px inside the border.
                int fillW = (int)Math.Round(((Width - 2) * (_percent / 100.0)));
                // LinearGradientBrush cannot take a zero-width rectangle, so a percent that rounds
                // to 0 draws no fill.
                if (fillW > 0)
                {
                    Rectangle fillRect = new Rectangle(1, 1, fillW, Math.Max(1, Height - 2));
                    using (LinearGradientBrush fillBrush = new LinearGradientBrush(fillRect,
                        Color.FromArgb(208, 168, 96),
                        Color.FromArgb(246, 220, 158),
                        LinearGradientMode.Horizontal))
                    {
                        g.FillRectangle(fillBrush, fillRect);
                    }
                }
            }

            // 外描边
            using (Pen p = new Pen(Color.FromArgb(44, 60, 94), 1.0f))
            {
                g.DrawRectangle(p, bounds);
            }
        }
    }
}
