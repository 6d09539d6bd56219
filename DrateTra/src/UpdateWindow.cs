/*
 * Shows an offer to update, then downloads the new version on a pool thread while the dialog stays
 * responsive. Progress and the final result are marshalled back to the UI thread through Back. On
 * success, Sidebar.InstallUpdate takes over and the window does nothing more. On failure, the
 * button turns into a retry. Closing the window sets stopped, which both cancels the download and
 * suppresses further UI callbacks.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DrateTra
{
    internal class UpdateWindow : Form
    {
        private readonly Sidebar bar;
        private readonly UpdateInfo info;
        private readonly float scale;
        private readonly Label status;
        private readonly Button yes;
        private readonly ProgressBar progress;
        private volatile bool stopped;

        /// <summary>
        /// Converts design pixels to screen pixels with the scale factor passed in, because
        /// autoscaling is turned off.
        /// </summary>
        private int S(int v) { return (int)Math.Round(v * scale); }

        public UpdateWindow(Sidebar bar, float scale, UpdateInfo info, Bitmap mascot)
        {
            this.bar = bar;
            this.scale = scale;
            this.info = info;
            Text = "Cập nhật DrateTra";
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Current.Paper;
            ClientSize = new Size(S(440), S(262));

            PictureBox face = Put(new PictureBox(), 16, 16, 84, 84);
            face.SizeMode = PictureBoxSizeMode.Zoom;
            face.Image = mascot;

            Label head = Put(new Label(), 114, 16, 310, 28);
            head.Text = "Có bản mới " + info.Version.ToString(3) + " rồi nè!";
            head.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            head.ForeColor = Theme.Current.Ink;
            Label now = Put(new Label(), 114, 46, 310, 22);
            now.Text = "Bạn đang dùng bản " + Updates.Shown + ".";
            now.ForeColor = Theme.Current.Sub;

            TextBox notes = Put(new TextBox(), 114, 74, 310, 74);
            notes.Multiline = true;
            notes.ReadOnly = true;
            notes.BorderStyle = BorderStyle.None;
            notes.BackColor = Theme.Current.Paper;
            // Only longer notes (over 160 characters) get a scrollbar.
            notes.ScrollBars = info.Notes.Length > 160 ? ScrollBars.Vertical : ScrollBars.None;
            // Line endings are normalised to CRLF, since a multiline TextBox only breaks lines on
            // CRLF.
            notes.Text = info.Notes.Replace("\r\n", "\n").Replace("\n", "\r\n");
            notes.TabStop = false;

            status = Put(new Label(), 16, 154, 408, 40);
            status.Text = "Cập nhật thì app tắt (Zalo, Lark và các tab cũng tắt), cài xong tự mở lại. Đăng nhập và cài đặt giữ nguyên.";
            status.ForeColor = Theme.Current.Sub;
            progress = Put(new ProgressBar(), 16, 196, 408, 8);
            progress.Visible = false;

            yes = Put(new Button(), 16, 210, 408, 40);
            yes.Text = "Cập nhật ngay";
            yes.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            yes.FlatStyle = FlatStyle.Flat;
            yes.FlatAppearance.BorderSize = 0;
            yes.BackColor = Theme.Current.Accent;
            yes.ForeColor = Color.White;
            yes.Cursor = Cursors.Hand;
            yes.Click += delegate { Start(); };
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keys)
        {
            if (keys != Keys.Escape) return base.ProcessCmdKey(ref message, keys);
            Close();
            return true;
        }

        private T Put<T>(T control, int x, int y, int w, int h) where T : Control
        {
            control.SetBounds(S(x), S(y), S(w), S(h));
            Controls.Add(control);
            return control;
        }

        /// <summary>
        /// The dialog appears without taking focus away from whatever the user is typing in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        private void Start()
        {
            yes.Enabled = false;
            yes.Text = "Đang cập nhật…";
            progress.Visible = true;
            progress.Value = 0;
            status.Text = "Đang tải bản mới…";
            // Resetting the flag lets a retry run after an earlier attempt was cancelled.
            stopped = false;

            ThreadPool.QueueUserWorkItem(delegate
            {
                string problem = null;
                string file = null;
                int shown = -1;
                try
                {
                    // The percent callback runs on the download thread and posts to the UI only
                    // when the value changes, which keeps the message queue from being flooded.
                    // The cancel callback reads stopped, which the close handler sets.
                    file = Updates.Download(info, percent =>
                    {
                        if (percent == shown) return;
                        shown = percent;
                        Back(delegate
                        {
                            progress.Value = Math.Max(0, Math.Min(100, percent));
                            status.Text = "Đang tải bản mới… " + percent + "%";
                        });
                    }, () => stopped);
                }
                catch (Exception ex) { if (!Updates.Expected(ex)) throw; problem = ex.Message; }
                Back(delegate
                {
                    if (problem == null)
                    {
                        status.Text = "Đang cài, app sẽ tự mở lại…";
                        // The install runs on the UI thread. A null result means it succeeded and
                        // the window is left as it is.
                        problem = bar.InstallUpdate(file);
                        if (problem == null) return;
                    }
                    progress.Visible = false;
                    status.Text = "Chưa cập nhật được: " + problem;
                    yes.Text = "Thử lại";
                    yes.Enabled = true;
                });
            });
        }

        private void Back(MethodInvoker work)
        {
            // Posts nothing once the window is closing or gone. The catch covers the handle being
            // destroyed between the check and BeginInvoke.
            try { if (!stopped && IsHandleCreated && !IsDisposed) BeginInvoke(work); }
            catch (InvalidOperationException) { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Set before the base handler runs, so no later callback can touch disposed controls.
            stopped = true;
            base.OnFormClosed(e);
        }
    }
}
