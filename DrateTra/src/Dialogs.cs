/*
 * Builds every dialog in code: each public method creates a form through Box or Setup and places
 * controls at fixed coordinates multiplied by the scale factor s. Button handlers are anonymous
 * delegates that capture the method's local variables, and those locals, together with the form's
 * DialogResult, become the return value once ShowDialog returns. The hotkey dialog uses KeyForm,
 * which passes raw key combinations to a Pressed callback. The program and browser dialogs read
 * and write through Programs, Paths and Browsers, and Browser supplies the entries shown in the
 * browser list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DrateTra {

/// <summary>
/// DrateTra's own dialogs: rename, assign a hotkey, add a web app, enter a password.
/// </summary>
static class Dialogs {
    /// <summary>Let the user press the key combination they want to use.</summary>
    /// <remarks>Esc closes the dialog without changing a thing, so Esc itself can never
    /// become the shortcut.</remarks>
    public static Keys? AssignHotkey(IWin32Window owner, float s, string what, Keys current, Func<Keys, string> usedBy, Func<Keys, bool> free) {
        // Returns null when cancelled, Keys.None when the user removes the shortcut, and otherwise
        // the accepted combination.
        using (var f = new KeyForm()) {
            Setup(f, "Gán phím tắt", 360, 190, s);
            Place(f, new Label(), 14, 12, 332, 36, s).Text = "Bấm tổ hợp phím để " + what + ".";

            var shown = Place(f, new Label(), 14, 52, 332, 34, s);
            shown.BorderStyle = BorderStyle.FixedSingle;
            shown.TextAlign = ContentAlignment.MiddleCenter;
            shown.Font = new Font("Segoe UI", 12f, FontStyle.Bold);

            var note = Place(f, new Label(), 14, 92, 332, 52, s);

            // chosen only changes on a press that Refuse lets through, so a refused press leaves
            // it on the last acceptable combination while Save stays disabled.
            Keys chosen = current;
            var save = Place(f, new Button(), 80, 150, 80, 28, s);
            save.Text = "Lưu";
            var remove = Place(f, new Button(), 168, 150, 96, 28, s);
            remove.Text = "Bỏ phím tắt";
            // Removal is offered only when there is a shortcut to clear.
            remove.Enabled = current != Keys.None;
            var cancel = Choice(f, "Hủy", DialogResult.Cancel, 272, 150, 74, s);
            f.CancelButton = cancel;
            f.AcceptButton = save;

            // Writes the note below the combination, in red for a problem and in grey-blue for a
            // hint.
            Action<string, bool> say = delegate(string text, bool bad) {
                note.Text = text;
                note.ForeColor = bad ? Color.FromArgb(200, 30, 30) : Color.FromArgb(94, 108, 132);
            };
            shown.Text = current == Keys.None ? "(chưa gán)" : Hotkeys.Text(current);
            say("Phím tắt dùng được cả khi đang ở ứng dụng khác.", false);
            // Save stays disabled until a press passes Refuse, so the dialog can't return the
            // unchanged current combination through Save.
            save.Enabled = false;

            // KeyForm calls this with keyData, which includes the modifier flags. Enter, Esc and
            // Tab never arrive here.
            f.Pressed = delegate(Keys keys) {
                string refused = Hotkeys.Refuse(keys);

                // Bare modifiers make no combination of their own - keep waiting.
                if ((keys & Keys.KeyCode) == Keys.Menu || (keys & Keys.KeyCode) == Keys.ControlKey || (keys & Keys.KeyCode) == Keys.ShiftKey) return;

                shown.Text = Hotkeys.Text(keys);
                // Save follows the latest press: a refused press disables it even after an earlier
                // acceptable one, and the display shows the refused keys.
                save.Enabled = refused == null;
                if (refused != null) { say(refused, true); return; }

                chosen = keys;
                // usedBy names whatever already holds the combination, or returns null. The dialog
                // only warns about it and reassigns nothing itself.
                string holder = usedBy(keys);
                say(holder == null ? "Bấm Lưu để dùng." : "Đang gán cho \"" + holder + "\". Bấm Lưu sẽ chuyển sang đây.", false);
            };

            save.Click += delegate {
                // The free check runs at save time, not on each press. On failure Save stays
                // disabled until the next acceptable press enables it again.
                if (!free(chosen)) { say("Tổ hợp này đang được ứng dụng khác dùng. Hãy chọn tổ hợp khác.", true); save.Enabled = false; return; }
                f.DialogResult = DialogResult.OK;
            };
            // Keys.None rather than null lets the caller tell a removal apart from a cancel.
            remove.Click += delegate { chosen = Keys.None; f.DialogResult = DialogResult.OK; };
            f.ActiveControl = cancel;
            // The cast to Keys? gives both branches of the conditional one type.
            return f.ShowDialog(owner) == DialogResult.OK ? (Keys?)chosen : null;
        }
    }

    /// <summary>
    /// The caller owns the returned form and disposes it through its using block.
    /// </summary>
    static Form Box(string title, int width, int height, float s) {
        var f = new Form();
        Setup(f, title, width, height, s);
        return f;
    }
    /// <summary>
    /// Shared by Box and by AssignHotkey, which needs a KeyForm rather than a plain Form. With
    /// AutoScaleMode.None the only scaling is the multiplication by s.
    /// </summary>
    static void Setup(Form f, string title, int width, int height, float s) {
        f.Text = title;
        f.Font = new Font("Segoe UI", 9f);
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.MinimizeBox = f.MaximizeBox = false;
        f.ShowInTaskbar = false;
        f.TopMost = true;
        f.AutoScaleMode = AutoScaleMode.None;
        if (!Theme.Current.Flat) f.BackColor = Theme.Current.Paper;
        // Truncates, so a height of 190 at s = 1.25 gives 237 pixels rather than 237.5.
        f.ClientSize = new Size((int)(width * s), (int)(height * s));
    }

    /// <summary>The same bounds in DPU's, multiplied by the Windows scale.</summary>
    static T Place<T>(Form f, T control, int x, int y, int w, int h, float s) where T : Control {
        // Each value is scaled and truncated on its own, so at s = 1.5, x 14 becomes 21 and w 332
        // becomes 498.
        control.SetBounds((int)(x * s), (int)(y * s), (int)(w * s), (int)(h * s));
        f.Controls.Add(control);
        return control;
    }
    /// <summary>
    /// All choice buttons are 28 units high. Giving the button a DialogResult makes a click close
    /// the form with that result, with no handler needed.
    /// </summary>
    static Button Choice(Form f, string text, DialogResult result, int x, int y, int w, float s) {
        var b = Place(f, new Button(), x, y, w, 28, s);
        b.Text = text;
        b.DialogResult = result;
        return b;
    }

    /// <summary>
    /// Returns the trimmed name, or null when the dialog is closed without Save or the text is
    /// empty or only whitespace.
    /// </summary>
    public static string Rename(IWin32Window owner, float s, string current) {
        using (var f = Box("Đổi tên", 280, 88, s)) {
            var box = Place(f, new TextBox(), 12, 14, 256, 24, s);
            box.Text = current; box.MaxLength = 30;
            f.AcceptButton = Choice(f, "Lưu", DialogResult.OK, 188, 48, 80, s);
            return f.ShowDialog(owner) == DialogResult.OK && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
        }
    }

    /// <summary>
    /// Returns the text exactly as typed, which can be empty, or null on cancel. Checking it is
    /// left to the caller.
    /// </summary>
    public static string AdminPassword(IWin32Window owner, float s) {
        using (var f = Box("Admin", 280, 108, s)) {
            Place(f, new Label(), 12, 12, 256, 20, s).Text = "Nhập mật khẩu admin:";
            var box = Place(f, new TextBox(), 12, 36, 256, 24, s);
            box.UseSystemPasswordChar = true; box.MaxLength = 64;
            f.AcceptButton = Choice(f, "Vào", DialogResult.OK, 100, 70, 80, s);
            f.CancelButton = Choice(f, "Hủy", DialogResult.Cancel, 188, 70, 80, s);
            f.ActiveControl = box;
            return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
        }
    }

    /// <summary>Ask a yes or no question, in words instead of buttons named OK and Cancel.</summary>
    public static bool Confirm(IWin32Window owner, float s, string title, string message, string yes, string no) {
        // Enter and Esc both go to the "no" button and it starts with focus, so true comes only
        // from clicking the "yes" button.
        using (var f = Box(title, 420, 190, s)) {
            Place(f, new Label(), 16, 16, 388, 120, s).Text = message;
            Choice(f, yes, DialogResult.OK, 206, 148, 96, s);
            var stay = Choice(f, no, DialogResult.Cancel, 308, 148, 96, s);
            f.AcceptButton = stay;
            f.CancelButton = stay;
            f.ActiveControl = stay;
            return f.ShowDialog(owner) == DialogResult.OK;
        }
    }

    /// <summary>When DrateTra is closed: close the apps too, close only DrateTra, or stay.</summary>
    public static DialogResult AskClose(IWin32Window owner, float s) {
        // Returns Yes, No or Cancel as they are. Enter, Esc and closing the window all give
        // Cancel.
        using (var f = Box("Tắt DrateTra", 420, 96, s)) {
            Place(f, new Label(), 16, 18, 388, 24, s).Text = "Có đóng luôn các ứng dụng đang chạy không?";
            Choice(f, "Đóng tất cả", DialogResult.Yes, 62, 54, 110, s);
            Choice(f, "Chỉ đóng DrateTra", DialogResult.No, 180, 54, 140, s);
            var cancel = Choice(f, "Hủy", DialogResult.Cancel, 328, 54, 76, s);
            f.AcceptButton = cancel;
            f.CancelButton = cancel;
            f.ActiveControl = cancel;
            return f.ShowDialog(owner);
        }
    }

    /// <summary>Drag the tabs into the order they should be in.</summary>
    public static List<Account> Reorder(IWin32Window owner, float s, List<Account> items) {
        // The list holds the Account objects themselves. On Save a new list is built in the
        // displayed order, and the caller's list is never changed. Cancel returns null.
        using (var f = Box("Sắp xếp thứ tự tab", 320, 388, s)) {
            Place(f, new Label(), 12, 10, 296, 18, s).Text = "Kéo thả, hoặc chọn rồi bấm Lên / Xuống.";
            var list = Place(f, new ListBox(), 12, 32, 208, 308, s);
            // Keeps the exact scaled height instead of shrinking it to a whole number of rows.
            list.IntegralHeight = false;
            list.Font = new Font("Segoe UI", 10.5f);
            list.AllowDrop = true;
            foreach (var a in items) list.Items.Add(a);
            // Selecting the first item gives Up and Down a target. An empty list stays at -1.
            list.SelectedIndex = list.Items.Count > 0 ? 0 : -1;

            // Out-of-range moves are ignored. With three items, Up on index 0 gives to = -1 and
            // Down on index 2 gives to = 3, so both return. from < 0 covers having no selection.
            Action<int, int> move = delegate(int from, int to) {
                if (from < 0 || to < 0 || to >= list.Items.Count || from == to) return;
                var item = list.Items[from];
                list.Items.RemoveAt(from);
                list.Items.Insert(to, item);
                list.SelectedIndex = to;
            };

            var up = Place(f, new Button(), 232, 32, 76, 30, s);
            up.Text = "▲ Lên";
            up.Click += delegate { move(list.SelectedIndex, list.SelectedIndex - 1); };
            var down = Place(f, new Button(), 232, 68, 76, 30, s);
            down.Text = "▼ Xuống";
            down.Click += delegate { move(list.SelectedIndex, list.SelectedIndex + 1); };

            int grabbed = -1;
            Point start = Point.Empty;
            // IndexFromPoint gives -1 below the last item, which keeps a press on empty space from
            // starting a drag.
            list.MouseDown += delegate(object o, MouseEventArgs e) { grabbed = list.IndexFromPoint(e.Location); start = e.Location; };
            list.MouseMove += delegate(object o, MouseEventArgs e) {
                // A drag starts only once vertical movement reaches the system drag height.
                // Horizontal movement never starts one.
                if (e.Button != MouseButtons.Left || grabbed < 0 || Math.Abs(e.Y - start.Y) < SystemInformation.DragSize.Height) return;
                // DoDragDrop blocks until the drop ends and carries the grabbed index as an int.
                // grabbed is then reset so further mouse movement doesn't start a second drag.
                list.DoDragDrop(grabbed, DragDropEffects.Move);
                grabbed = -1;
            };
            list.DragOver += delegate(object o, DragEventArgs e) { e.Effect = DragDropEffects.Move; };
            list.DragDrop += delegate(object o, DragEventArgs e) {
                // e.X and e.Y are screen coordinates, so they are converted to the list's
                // coordinates first. A drop below the last item moves the item to the end.
                int to = list.IndexFromPoint(list.PointToClient(new Point(e.X, e.Y)));
                if (to < 0) to = list.Items.Count - 1;
                move((int)e.Data.GetData(typeof(int)), to);
            };

            f.AcceptButton = Choice(f, "Lưu", DialogResult.OK, 146, 350, 76, s);
            f.CancelButton = Choice(f, "Hủy", DialogResult.Cancel, 232, 350, 76, s);
            if (f.ShowDialog(owner) != DialogResult.OK) return null;

            var order = new List<Account>();
            foreach (Account a in list.Items) order.Add(a);
            return order;
        }
    }

    /// <summary>Ask for the current admin password, a new one, or both.</summary>
    public static string PasswordForm(IWin32Window owner, float s, string title, Func<string, bool> checkCurrent, bool askNew, string hint) {
        // The form has up to three password fields: the current one when checkCurrent is given,
        // and two for the new one when askNew is set. On success it returns the new password, or
        // an empty string when only the current one was checked. Cancel returns null. For example,
        // both fields plus a hint give a height of 3 × 52 + 80 + 40 = 276.
        string result = null;
        int rows = (checkCurrent != null ? 1 : 0) + (askNew ? 2 : 0);
        int extra = hint == null ? 0 : 40;
        using (var f = Box(title, 320, rows * 52 + 80 + extra, s)) {
            // y is the running top. The add delegate captures it and moves it down 52 units per
            // field, so the order of the add calls sets the layout.
            int y = 10;
            if (hint != null) {
                var help = Place(f, new Label(), 12, y, 296, 36, s);
                help.Text = hint;
                help.ForeColor = Color.FromArgb(94, 108, 132);
                y += extra;
            }

            Func<string, TextBox> add = delegate(string label) {
                Place(f, new Label(), 12, y, 296, 18, s).Text = label;
                var box = Place(f, new TextBox(), 12, y + 20, 296, 24, s);
                box.UseSystemPasswordChar = true; box.MaxLength = 64;
                y += 52;
                return box;
            };
            // The label depends on whether a new password follows, and the same text is reused in
            // the error message.
            string old = askNew ? "Mật khẩu cũ" : "Mật khẩu hiện tại";
            var current = checkCurrent != null ? add(old) : null;
            var first = askNew ? add("Mật khẩu mới") : null;
            var again = askNew ? add("Nhập lại mật khẩu mới") : null;

            // The error line and the buttons go below the last field, wherever y ended up.
            var error = Place(f, new Label(), 12, y, 296, 20, s);
            error.ForeColor = Color.FromArgb(200, 30, 30);

            var ok = Place(f, new Button(), 140, y + 28, 80, 28, s);
            ok.Text = "Đồng ý";
            f.AcceptButton = ok;
            f.CancelButton = Choice(f, "Hủy", DialogResult.Cancel, 228, y + 28, 80, s);

            ok.Click += delegate {
                // The checks run in order, and the first failure shows its message and focuses
                // that field. DialogResult stays unset, so the form stays open.
                if (current != null && !checkCurrent(current.Text)) { error.Text = old + " không đúng."; current.SelectAll(); current.Focus(); return; }
                if (first != null && first.Text.Length == 0) { error.Text = "Hãy nhập mật khẩu mới."; first.Focus(); return; }
                if (again != null && again.Text != first.Text) { error.Text = "Hai lần nhập không giống nhau."; again.SelectAll(); again.Focus(); return; }
                // The empty string marks a successful check-only run, which the caller can tell
                // apart from the null of a cancel.
                result = first != null ? first.Text : "";
                f.DialogResult = DialogResult.OK;
            };
            return f.ShowDialog(owner) == DialogResult.OK ? result : null;
        }
    }

    /// <summary>Point an app at its own file.</summary>
    public static bool PickProgram(IWin32Window owner, Kind kind) {
        // Every kind other than LarkApp gets the other program's name.
        string app = kind == Kind.LarkApp ? "Lark PC" : "Zalo PC";
        string file = Programs.FileName(kind);
        using (var dialog = new OpenFileDialog()) {
            dialog.Title = "Chọn file " + file + " của " + app;
            dialog.Filter = file + " hoặc biểu tượng|" + file + ";*.lnk|Chương trình|*.exe";
            dialog.InitialDirectory = StartFolder(kind);
            // Asks again until Programs.Remember accepts the file or the user cancels, so true
            // means a file was accepted. The filter lists .lnk and .exe files, but Remember
            // decides what counts.
            while (true) {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                if (Programs.Remember(kind, dialog.FileName)) return true;
                MessageBox.Show(owner, "File vừa chọn không phải " + file + ".", "DrateTra Messenger");
            }
        }
    }

    /// <summary>
    /// Tries the folder of the usual path first, then a Programs folder under Paths.Local, then
    /// Paths.Local itself. Directory.Exists returns false for the null that GetDirectoryName can
    /// return.
    /// </summary>
    static string StartFolder(Kind kind) {
        string usual = Path.GetDirectoryName(Programs.Usual(kind));
        if (Directory.Exists(usual)) return usual;

        string local = Path.Combine(Paths.Local, "Programs");
        return Directory.Exists(local) ? local : Paths.Local;
    }

    /// <summary>Show the file each app would use, and let the user replace or reset it.</summary>
    public static void ProgramPaths(IWin32Window owner, float s) {
        // Each row takes 88 units, starting at 10 and 98. Changes are stored through Programs as
        // soon as they are made, and closing the dialog undoes none of them.
        using (var f = Box("Vị trí cài Zalo, Lark", 520, 224, s)) {
            ProgramRow(f, s, Kind.ZaloDefault, "Zalo PC", 10);
            ProgramRow(f, s, Kind.LarkApp, "Lark PC", 98);

            var note = Place(f, new Label(), 12, 194, 400, 18, s);
            note.Text = "Đổi vị trí có hiệu lực từ lần mở Zalo / Lark sau.";
            note.ForeColor = Color.FromArgb(94, 108, 132);

            f.CancelButton = f.AcceptButton = Choice(f, "Đóng", DialogResult.OK, 428, 188, 80, s);
            f.ShowDialog(owner);
        }
    }

    /// <summary>
    /// The controls keep no state of their own. show reads everything back from Programs when the
    /// row is built and after every change.
    /// </summary>
    static void ProgramRow(Form f, float s, Kind kind, string name, int y) {
        Place(f, new Label(), 12, y, 200, 18, s).Text = name;

        var path = Place(f, new TextBox(), 12, y + 21, 408, 24, s);
        path.ReadOnly = true;

        var change = Place(f, new Button(), 428, y + 19, 80, 28, s);
        change.Text = "Chọn…";

        var note = Place(f, new Label(), 12, y + 54, 300, 18, s);
        note.ForeColor = Color.FromArgb(94, 108, 132);

        var usual = Place(f, new Button(), 378, y + 50, 130, 28, s);
        usual.Text = "Dùng mặc định";

        MethodInvoker show = delegate {
            string recognised = Programs.Of(kind);
            bool chosen = Programs.Chosen(kind) != null;
            // When nothing is recognised, the usual path is still shown and the note says nothing
            // was found.
            path.Text = recognised ?? Programs.Usual(kind);
            // Moving the caret to the end and scrolling keeps the file name visible when the path
            // is longer than the box.
            path.Select(path.Text.Length, 0);
            path.ScrollToCaret();

            // The note has three states: not found, chosen by the user, or the default. The reset
            // button is enabled only when a user choice exists.
            note.Text = recognised == null ? "Không tìm thấy trên máy." : chosen ? "Bạn đã chọn." : "Mặc định của máy (app tự tìm).";
            usual.Enabled = chosen;
        };

        // The row refreshes only when a file was accepted.
        change.Click += delegate { if (PickProgram(f, kind)) show(); };
        usual.Click += delegate { Programs.Forget(kind); show(); };
        show();
    }

    /// <summary>Add a web messaging app; each tab keeps its own browser and login.</summary>
    /// <remarks>
    /// The browser row is only shown when more than one browser is installed - with a single
    /// browser there is nothing to choose.
    /// </remarks>
    public static bool AddApp(IWin32Window owner, float s, out string name, out string url, out string browserId) {
        // resultBrowser keeps this default id whenever no browser row is shown. On cancel, name
        // and url come back null but browserId still holds the default.
        string resultName = null, resultUrl = null, resultBrowser = "msedge";

        var browsers = Browsers.Installed(true);
        // rowH moves every control below the browser row down by 54 units and makes the form that
        // much taller. At 0 the name fields take the row's place at y 64.
        int rowH = browsers.Count > 1 ? 54 : 0;

        using (var f = Box("Thêm ứng dụng nhắn tin", 360, 170 + rowH, s)) {
            Place(f, new Label(), 12, 10, 336, 18, s).Text = "Địa chỉ trang web (URL)";
            var address = Place(f, new TextBox(), 12, 30, 336, 24, s);

            ComboBox pick = null;
            if (rowH > 0) {
                Place(f, new Label(), 12, 64, 336, 18, s).Text = "Trình duyệt (cố định cho tab này, đăng nhập riêng)";
                pick = Place(f, new ComboBox(), 12, 84, 336, 24, s);
                pick.DropDownStyle = ComboBoxStyle.DropDownList;
                foreach (var b in browsers) pick.Items.Add(b);
                string last = Browsers.LastChoice();
                int i = browsers.FindIndex(delegate(Browser b) { return b.Id == last; });
                // FindIndex returns -1 when the last choice isn't installed, and Math.Max then
                // falls back to the first browser.
                pick.SelectedIndex = Math.Max(0, i);
            }

            Place(f, new Label(), 12, 64 + rowH, 336, 18, s).Text = "Tên hiển thị (để trống sẽ lấy theo địa chỉ)";
            var title = Place(f, new TextBox(), 12, 84 + rowH, 336, 24, s);
            title.MaxLength = 30;

            var ok = Place(f, new Button(), 180, 128 + rowH, 80, 28, s);
            ok.Text = "Thêm";
            var cancel = Choice(f, "Hủy", DialogResult.Cancel, 268, 128 + rowH, 80, s);
            f.AcceptButton = ok;
            f.CancelButton = cancel;

            ok.Click += delegate {
                var a = address.Text.Trim();
                if (a.Length > 0 && !a.Contains("://")) a = "https://" + a;
                Uri u;
                if (!Uri.TryCreate(a, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http") || u.Host.Length == 0) {
                    MessageBox.Show(f, "Địa chỉ chưa đúng. Ví dụ: https://web.telegram.org", f.Text);
                    return;
                }
                resultUrl = u.AbsoluteUri;
                resultName = title.Text.Trim();
                if (resultName.Length == 0) resultName = u.Host.StartsWith("www.") ? u.Host.Substring(4) : u.Host;
                if (pick != null) resultBrowser = ((Browser)pick.SelectedItem).Id;
                f.DialogResult = DialogResult.OK;
            };
            bool accepted = f.ShowDialog(owner) == DialogResult.OK;
            // The out parameters are assigned only after the form closes, but before every return,
            // as C# requires.
            name = resultName; url = resultUrl; browserId = resultBrowser;
            return accepted;
        }
    }

    /// <summary>Hands every key combination to <see cref="Pressed"/>, except Enter, Esc and Tab.</summary>
    /// <remarks>The Alt key menu is blocked so that Alt combinations reach the capture
    /// instead of opening the window menu.</remarks>
    class KeyForm : Form {
        /// <summary>
        /// Set by AssignHotkey. When it is null, key presses are swallowed and nothing is reported.
        /// </summary>
        public Action<Keys> Pressed;

        /// <summary>
        /// Enter, Esc and Tab go through normal handling so that the accept button, the cancel
        /// button and focus movement still work. Returning true marks every other key as handled,
        /// so no control acts on it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            switch (keyData) {
                case Keys.Return: case Keys.Escape: case Keys.Tab:
                    return base.ProcessCmdKey(ref msg, keyData);
            }
            if (Pressed != null) Pressed(keyData);
            return true;
        }

        protected override void WndProc(ref Message m) {
            // WM_SYSCOMMAND with SC_KEYMENU
            if (m.Msg == Win.WM_SYSCOMMAND && (m.WParam.ToInt32() & 0xFFF0) == 0xF100) return;
            base.WndProc(ref m);
        }
    }
}

/// <summary>
/// ToString returns Name, so a ComboBox holding Browser objects lists them by name.
/// </summary>
class Browser {
    public string Id;
    public string Name;
    public string Exe;

    public override string ToString() { return Name; }

    /// <summary>The page where this browser installs and turns off extensions.</summary>
    /// <remarks>Each browser has its own scheme for it.</remarks>
    public string ExtensionsUrl {
        get {
            // Any Id not listed here gets the chrome scheme.
            switch (Id) {
                case "msedge": return "edge://extensions";
                case "browser": return "coccoc://extensions";
                case "opera": case "opera_gx": return "opera://extensions";
                case "brave": return "brave://extensions";
                case "vivaldi": return "vivaldi://extensions";
                default: return "chrome://extensions";
            }
        }
    }
}
}
