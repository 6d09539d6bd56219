/*
 * The admin panel, opened from the sidebar after the master password. It shows the sidebar's
 * admin status and offers the admin's levers, each of which goes straight to the sidebar: the
 * fee switch, adding or taking away days, locking in a few minutes, and clearing the user's lock
 * password. After every change the status, the switch and the clear button are read back from
 * the sidebar, so the panel always shows the licence as it now stands. Laid out like the other
 * dialogs: a fixed dialog in the paper colour with controls at scaled design coordinates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrateTra
{
    internal class AdminDialog : Form
    {
        private readonly Sidebar bar;
        private readonly float scale;
        private readonly Label status;
        private readonly CheckBox paid;
        private readonly NumericUpDown days;
        private readonly Button clear;
        /// <summary>Set while the controls are filled from the sidebar, so the switch's own event stays quiet.</summary>
        private bool filling;

        private int S(int v) { return (int)(v * scale); }

        public AdminDialog(Sidebar bar, float scale)
        {
            this.bar = bar;
            this.scale = scale;
            Text = "Quản lý DrateTra (admin)";
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            if (!Theme.Current.Flat) BackColor = Theme.Current.Paper;
            ClientSize = new Size(S(380), S(282));

            status = Put(new Label(), 12, 12, 356, 76);
            paid = Put(new CheckBox(), 12, 94, 356, 24);
            paid.Text = "Tính phí (tắt: dùng không giới hạn)";
            paid.CheckedChanged += delegate { if (!filling) Change(delegate { bar.AdminSetPaidMode(paid.Checked); }); };

            Put(new Label(), 12, 131, 150, 20).Text = "Cộng / trừ số ngày dùng:";
            days = Put(new NumericUpDown(), 166, 128, 80, 24);
            days.Minimum = -License.MostDays;
            days.Maximum = License.MostDays;
            days.Value = License.PaidDays;
            Button shift = Put(new Button(), 254, 126, 114, 28);
            shift.Text = "Áp dụng";
            // Zero days would change nothing but still fold the ledger into an admin deadline.
            shift.Click += delegate { if (days.Value != 0) Change(delegate { bar.AdminShift((int)days.Value); }); };

            Button soon = Put(new Button(), 12, 166, 356, 28);
            soon.Text = "Khóa sau " + License.LockMinutes + " phút (bật tính phí)";
            soon.Click += delegate { Change(bar.AdminLockSoon); };
            clear = Put(new Button(), 12, 202, 356, 28);
            clear.Text = "Xóa mật khẩu khóa của người dùng";
            clear.Click += delegate { Change(bar.AdminClearPassword); };

            Button close = Put(new Button(), 288, 244, 80, 28);
            close.Text = "Đóng";
            close.DialogResult = DialogResult.OK;
            AcceptButton = CancelButton = close;
            ActiveControl = close;
            Fill();
        }

        private T Put<T>(T control, int x, int y, int w, int h) where T : Control
        {
            control.SetBounds(S(x), S(y), S(w), S(h));
            Controls.Add(control);
            return control;
        }

        private void Change(MethodInvoker change)
        {
            change();
            Fill();
        }

        private void Fill()
        {
            filling = true;
            status.Text = bar.AdminStatus;
            paid.Checked = bar.AdminPaidMode;
            clear.Enabled = bar.HasUserPassword;
            filling = false;
        }
    }
}
