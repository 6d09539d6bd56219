/*
 * Runs the sidebar's lock panel, its guard over the accounts' windows while locked, and the
 * fireworks animation, and holds small helper classes for background reads and timed chat
 * searches. The panel buttons go through AskPassword to the Password store, then report through
 * Say, which feeds RefreshPanel. Lock sets the locked state and starts GuardLock, which hides or
 * moves the accounts' windows and records what it touched in hiddenByLock and popupHomes; Unlock
 * reads those records back to restore the windows and then empties them. For fireworks,
 * ApplyFireworks picks one of two timers: the 40 ms fireworkTimer, which drives FireworkStep,
 * ScheduleFireworks and both layers, or the slower hourlyTimer, which polls HourlyCheck. The
 * helper classes do slow work on pool threads and hand results back to the UI thread with
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DrateTra
{
    internal partial class Sidebar : Form
    {
        /// <summary>True while a left-click is being held down.</summary>
        internal static Func<bool> MouseHeld = () =>
            (Win.GetAsyncKeyState(SystemInformation.MouseButtonsSwapped ? 2 : 1) & 0x8000) != 0;

        /// <summary>Free system memory in GB.</summary>
        internal static Func<double> FreeMemory = Win.FreeGigabytes;

        /// <summary>Hosts of the pages this tool opens by itself.</summary>
        private static readonly string[] OwnFindHosts =
            { "docs.google.com" };

        /// <summary>
        /// Asks Windows for the message id registered under this name. Every process that registers
        /// the same name gets the same id, so incoming messages can be compared against it.
        /// </summary>
        private static readonly int ButtonCreated = Win.RegisterWindowMessage("TaskbarButtonCreated");

        /// <summary>This process's id.</summary>
        private static readonly int OwnPid = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Static, so the set is shared by every Sidebar instance in the process.
        /// </summary>
        private static readonly HashSet<nint> framed = new HashSet<nint>();

        /// <summary>Whether the fireworks switch is on.</summary>
        internal bool FireworksOn
        {
            // Inverts fireworksOff, which CreateFireworks loads from the marker file and
            // ToggleFireworks keeps in step with that file.
            get { return !fireworksOff; }
        }

        // ------------------------------------------------------------ lock panel

        private void CreatePanelControls()
        {
            // Starts hidden; RefreshPanel alone decides when it shows. MaxLength caps a typed
            // password at 64 characters.
            unlockBox = new TextBox
            {
                UseSystemPasswordChar = true,
                MaxLength = 64,
                Font = new Font("Segoe UI", 12f),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Center,
                Visible = false
            };
            // Enter submits the password; every other key is left to the text box.
            unlockBox.KeyDown += (o, e) =>
            {
                if (e.KeyCode != Keys.Enter)
                    return;
                // Stops the Enter from going on as a key press into the single-line box.
                e.SuppressKeyPress = true;
                TryUnlock();
            };
            // Lets a correct password unlock without pressing Enter, because AutoUnlock checks the
            // text after every change.
            unlockBox.TextChanged += (o, e) => AutoUnlock();
            Controls.Add(unlockBox);

            // Drawn like a link, with no border and no tab stop, so Tab moves between the real
            // controls only.
            forgotButton = PanelButton("Quên mật khẩu", false, (o, e) => ForgotPassword());
            forgotButton.Font = new Font("Segoe UI", 8.5f);
            forgotButton.FlatAppearance.BorderSize = 0;
            forgotButton.TabStop = false;

            // Set and lock are the primary buttons, bold and borderless; change and off get a
            // one-pixel border. StylePanel must run after all five buttons exist, because it
            // touches each one.
            setButton = PanelButton("Đặt mật khẩu khóa", true, (o, e) => SetPassword());
            lockButton = PanelButton("Khóa ngay", true, (o, e) => Lock());
            changeButton = PanelButton("Đổi mật khẩu", false, (o, e) => ChangePassword());
            offButton = PanelButton("Tắt mật khẩu", false, (o, e) => TurnOffPassword());
            StylePanel();
        }

        /// <summary>Gives the panel's buttons the current theme's colours.</summary>
        private void StylePanel()
        {
            // Colours come from whatever Theme.Current is at call time, and the buttons keep them
            // until StylePanel runs again.
            Theme theme = Theme.Current;
            foreach (Button primary in new[] { setButton, lockButton })
            {
                primary.BackColor = theme.Accent;
                primary.ForeColor = Color.White;
            }
            foreach (Button plain in new[] { changeButton, offButton })
            {
                // Flat themes give the plain buttons a white face; other themes use the theme's
                // Selected colour.
                plain.BackColor = theme.Flat ? Color.White : theme.Selected;
                plain.ForeColor = theme.Ink;
                plain.FlatAppearance.BorderColor = theme.ButtonEdge;
            }
            forgotButton.ForeColor = theme.Sub;
            // Hover and press colours equal the background, so the link-like button never shows a
            // highlight.
            forgotButton.BackColor = forgotButton.FlatAppearance.MouseOverBackColor =
                forgotButton.FlatAppearance.MouseDownBackColor = theme.Paper;
        }

        /// <summary>
        /// Each button is created hidden and added to the form's Controls at once. Only primary
        /// buttons are borderless.
        /// </summary>
        private Button PanelButton(string text, bool primary, EventHandler click)
        {
            Button button = new Button
            {
                Text = text,
                Font = new Font("Segoe UI", 9f, primary ? FontStyle.Bold : FontStyle.Regular),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Visible = false
            };
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.Click += click;
            Controls.Add(button);
            return button;
        }

        /// <summary>Shows and places the panel's controls for what the panel shows now.</summary>
        private void RefreshPanel()
        {
            // The panel shows only when welcome is set and the window is Normal. Home means
            // unlocked with no active account.
            bool shown = welcome && WindowState == FormWindowState.Normal;
            bool home = shown && !locked && active == null;
            // A fingerprint of everything that changes which controls show or where they go. An
            // unchanged fingerprint skips the work. Size is part of it, so resizing re-lays out
            // the controls, and the notice text is part of it, so a new message does too.
            string state = string.Concat(shown, "|", locked, "|", home, "|", hasPassword,
                "|", Size, "|", notice);
            if (state == panelState)
                return;
            panelState = state;

            // Locked shows the password box and the forgot link. Home without a password shows
            // only the set button. Home with a password shows the row of three buttons.
            unlockBox.Visible = forgotButton.Visible = shown && locked;
            setButton.Visible = home && !hasPassword;
            lockButton.Visible = changeButton.Visible = offButton.Visible = home && hasPassword;

            if (shown)
            {
                // Every control is centred on the middle of the Action rectangle and sits at its
                // top. Only one group is visible at a time, so the groups may overlap.
                Rectangle action = MeasurePanel().Action;
                int middle = action.X + action.Width / 2;

                // The box is never wider than the action area, so a narrow window shrinks it
                // instead of letting it spill over.
                int boxWidth = Math.Min(S(240), action.Width);
                unlockBox.SetBounds(middle - boxWidth / 2, action.Y, boxWidth, S(30));
                forgotButton.SetBounds(middle - S(60), action.Y + S(36), S(120), S(24));

                int setWidth = Math.Min(S(200), action.Width);
                setButton.SetBounds(middle - setWidth / 2, action.Y, setWidth, S(34));

                int rowWidth = Math.Min(S(376), action.Width);
                int gap = S(8);
                // The row splits into three equal buttons with two gaps. For example, a row of 376
                // with a gap of 8 gives third = (376 - 16) / 3 = 120.
                int third = (rowWidth - 2 * gap) / 3;
                lockButton.SetBounds(middle - rowWidth / 2, action.Y, third, S(34));
                changeButton.SetBounds(lockButton.Right + gap, action.Y, third, S(34));
                offButton.SetBounds(changeButton.Right + gap, action.Y, third, S(34));
            }
            // Repaints the form and, if present, the notice panel, so painted text around the
            // controls matches the new state.
            Invalidate();
            if (noticePanel != null)
                noticePanel.Invalidate();
        }

        /// <summary>
        /// Stores the message and whether it reports a failure. An empty or null text clears the
        /// notice.
        /// </summary>
        private void Say(string text, bool bad)
        {
            notice = text;
            noticeBad = bad;
            RefreshPanel();
            // noticeBad is not part of RefreshPanel's fingerprint, so a change in that flag alone
            // would return early there; this call still repaints.
            Invalidate();
        }

        /// <summary>Asks for a password in a dialog; null when the user cancels.</summary>
        private string AskPassword(string title, bool needCurrent, bool askNew, string hint = null)
        {
            // busy stays set for as long as the modal dialog is open. The finally block clears it
            // even if the dialog throws.
            busy = true;
            try
            {
                // The current password is checked only when the caller asks for it, and then
                // against Password.IsUser alone, without the admin check used at unlock.
                Func<string, bool> current = null;
                if (needCurrent)
                    current = Password.IsUser;
                return Dialogs.PasswordForm(this, scale, title, current, askNew, hint);
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Works only while locked. A non-null result from the dialog becomes the new password and
        /// unlocks the screen. The hint string stays exactly as written.
        /// </summary>
        private void ForgotPassword()
        {
            if (!locked)
                return;
            string password = AskPassword("Quên mật khẩu", true, true,
                "Không nhớ mật khẩu cũ: liên hệ admin (facebook.com/example.admin) để hủy mật khẩu.");
            // On cancel, focus goes back to the unlock box so typing can continue.
            if (password == null)
            {
                unlockBox.Focus();
                return;
            }
            Password.Set(password);
            hasPassword = true;
            Unlock();
            Say(null, false);
        }

        private void SetPassword()
        {
            // Setting a first password needs no current one, only a new one.
            string password = AskPassword("Đặt mật khẩu khóa", false, true);
            if (password == null)
                return;
            Password.Set(password);
            hasPassword = true;
            Say(null, false);
        }

        private void ChangePassword()
        {
            // A password already exists here, so hasPassword stays as it is.
            string password = AskPassword("Đổi mật khẩu", true, true);
            if (password == null)
                return;
            Password.Set(password);
            Say(null, false);
        }

        private void TurnOffPassword()
        {
            // Asks only for the current password, with no new one. Any non-null result counts as
            // confirmation.
            if (AskPassword("Tắt mật khẩu", true, false) == null)
                return;
            Password.Clear();
            hasPassword = false;
            Say(null, false);
        }

        private void Lock()
        {
            // Locking needs a password; without one, Lock does nothing.
            if (!hasPassword)
                return;
            // ShowHome runs before locked is set. locked must be set before RefreshPanel, so the
            // fingerprint picks the locked layout.
            ShowHome();
            locked = true;
            notice = null;
            unlockBox.Clear();
            RefreshPanel();
            ActiveControl = unlockBox;
            // Resetting guardAt means the first GuardLock pass is never skipped by its 100 ms
            // throttle.
            guardAt = DateTime.MinValue;
            Reflow();
            LayoutNotice();
            GuardLock();
            PreviewChanged();
        }

        /// <summary>Unlocks as soon as the typed text is a valid password.</summary>
        private void AutoUnlock()
        {
            // Skips the check on empty text. Accepts the user or admin password, then goes through
            // TryUnlock for the same unlock path as Enter.
            if (locked && unlockBox.Text.Length > 0 && Password.UserOrAdmin(unlockBox.Text))
                TryUnlock();
        }

        /// <summary>
        /// A wrong password shows a failure notice and selects the text, so the next attempt
        /// replaces it.
        /// </summary>
        private void TryUnlock()
        {
            if (!locked)
                return;
            if (!Password.UserOrAdmin(unlockBox.Text))
            {
                Say("Sai mật khẩu.", true);
                unlockBox.SelectAll();
                unlockBox.Focus();
                return;
            }
            Unlock();
            Say(null, false);
        }

        /// <summary>Brings back the windows and popups the lock put away.</summary>
        private void Unlock()
        {
            // Clears locked first, so the layout calls below treat the sidebar as unlocked.
            locked = false;
            // Reshows each window the guard recorded, skipping handles that no longer name a
            // window.
            foreach (nint window in hiddenByLock)
                if (Win.IsWindow(window))
                    Win.ShowWindow(window, Win.SW_SHOWNA);
            hiddenByLock.Clear();

            // A popup goes back to its saved spot only if it is still off screen, so one the user
            // has already brought back is not moved again.
            foreach (KeyValuePair<nint, Point> home in popupHomes)
                if (Win.IsWindow(home.Key) && Win.OffScreen(home.Key))
                    Win.SetWindowPos(home.Key, IntPtr.Zero, home.Value.X, home.Value.Y, 0, 0,
                        Win.NOSIZE | Win.NOZORDER | Win.NOACTIVATE);
            popupHomes.Clear();

            unlockBox.Clear();
            lastForeground = Win.GetForegroundWindow();
            Reflow();
            LayoutNotice();
            RefreshPanel();
            Invalidate();
        }

        /// <summary>
        /// Restores a minimised sidebar, shows the message as a failure and puts focus in the
        /// password box.
        /// </summary>
        private void RefuseWhileLocked(string message)
        {
            if (WindowState != FormWindowState.Normal)
                WindowState = FormWindowState.Normal;
            Say(message, true);
            Activate();
            unlockBox.Focus();
        }

        /// <summary>Keeps the accounts' windows out of sight while the screen is locked.</summary>
        private void GuardLock()
        {
            // Maps every process id to its account. If two accounts list the same id, the later
            // account wins.
            Dictionary<int, Account> byPid = new Dictionary<int, Account>();
            foreach (Account account in accounts)
                foreach (int pid in account.Pids)
                    byPid[pid] = account;

            IntPtr front = Win.GetForegroundWindow();
            Account frontOwner;
            // Runs on every call, without the throttle. If the foreground window belongs to any
            // account, a non-popup is put away and the sidebar takes the foreground back.
            if (front != IntPtr.Zero && byPid.TryGetValue(Win.PidOf(front), out frontOwner))
            {
                if (!Popups.Match(front, frontOwner))
                {
                    bool main = !frontOwner.Embedded && front == frontOwner.Window;
                    // Another big window put away here is recorded for Unlock, as in the sweep
                    // below, which skips it once it is hidden.
                    Rectangle bounds = Win.Bounds(front);
                    Win.ShowWindow(front, main ? Win.SW_MINIMIZE : Win.SW_HIDE);
                    if (!main && bounds.Width >= 380 && bounds.Height >= 480 && !hiddenByLock.Contains(front))
                        hiddenByLock.Add(front);
                }
                Win.SetForegroundWindow(Handle);
            }

            // The full sweep below runs at most once per 100 ms. For example, a call 60 ms after
            // the last sweep returns here.
            if ((DateTime.Now - guardAt).TotalMilliseconds < 100)
                return;
            guardAt = DateTime.Now;

            foreach (Account account in accounts)
            {
                // Hides each account's visible host window and marks the account as away.
                if (account.Host != null && Win.IsWindowVisible(account.Host.Handle))
                {
                    Win.ShowWindow(account.Host.Handle, Win.SW_HIDE);
                    account.Away = true;
                }
            }

            foreach (nint window in Win.TopWindows(new List<int>(byPid.Keys)))
            {
                Account owner;
                if (!byPid.TryGetValue(Win.PidOf(window), out owner) || !Win.IsWindowVisible(window))
                    continue;
                // A minimised window counts as showing, because it can be restored. So does any
                // window not already off screen.
                bool showing = Win.IsIconic(window) || !Win.OffScreen(window);
                if (!owner.Embedded && window == owner.Window)
                {
                    // An undocked account's main window that is showing gets parked; otherwise
                    // Cluster.Hide is used. Both cases mark the account as away.
                    if (showing)
                        Win.Park(window);
                    else
                        Cluster.Hide(window);
                    owner.Away = true;
                }
                else if (showing && Popups.Match(window, owner))
                {
                    Rectangle bounds = Win.Bounds(window);
                    // Only the first position is saved, so later sweeps don't overwrite it with
                    // the off-screen spot.
                    if (!popupHomes.ContainsKey(window))
                        popupHomes[window] = bounds.Location;
                    // Moves the popup 200 px past the right edge of the whole virtual screen and
                    // keeps its Y.
                    Win.SetWindowPos(window, IntPtr.Zero,
                        SystemInformation.VirtualScreen.Right + 200, bounds.Y, 0, 0,
                        Win.NOSIZE | Win.NOZORDER | Win.NOACTIVATE);
                }
                else if (showing)
                {
                    Rectangle bounds = Win.Bounds(window);
                    // Only minimised or large windows are recorded for Unlock. For example,
                    // 400x500 is recorded, but 300x600 fails the width test and stays hidden after
                    // unlock.
                    bool big = Win.IsIconic(window) || bounds.Width >= 380 && bounds.Height >= 480;
                    Win.ShowWindow(window, Win.SW_HIDE);
                    if (big && !hiddenByLock.Contains(window))
                        hiddenByLock.Add(window);
                }
            }
        }

        // ------------------------------------------------------------ fireworks

        private void CreateFireworks()
        {
            // The switch persists across runs through whether the marker file exists.
            fireworksOff = File.Exists(Paths.FireworksOffFile);
            fireworkTimer.Interval = 40;
            fireworkTimer.Tick += (o, e) => FireworkStep();
            hourlyTimer.Tick += (o, e) => HourlyCheck();
            // The bar layer and the panel layer share one Random.
            barFireworks = new FireworkLayer(this, BarWidth, true, scale, fireworkRandom);
            panelFireworks = new FireworkLayer(noticePanel, 0, false, scale, fireworkRandom);
            // When the form is disposed, the timers stop and both layers are freed.
            Disposed += (o, e) => RemoveFireworks();
        }

        private void FollowFireworks()
        {
            // Null-checked, because RemoveFireworks clears the layer on dispose.
            if (barFireworks != null)
                barFireworks.Follow();
        }

        private void FollowPanelFireworks()
        {
            if (panelFireworks != null)
                panelFireworks.Follow();
        }

        internal void ToggleFireworks()
        {
            // Flips the switch, then persists it by deleting the marker file or writing it empty.
            // IO or permission errors are ignored, so the new state then lasts only for this
            // session.
            fireworksOff = !fireworksOff;
            try
            {
                if (!fireworksOff)
                {
                    File.Delete(Paths.FireworksOffFile);
                }
                else
                {
                    Directory.CreateDirectory(Paths.Root);
                    File.WriteAllText(Paths.FireworksOffFile, "");
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            if (fireworksOff)
            {
                // Turning off ends any salvo and wipes particles. The panel layer stays up while
                // the hourly show is active.
                salvoTimeLeft = salvoNextShot = 0f;
                barFireworks.ClearParticles();
                panelFireworks.ClearParticles();
                barFireworks.Hide();
                if (!hourlyShow.Active)
                    panelFireworks.Hide();
            }
            else
            {
                // Turning on schedules the first rocket 0.2 s later with no paired follow-up
                // pending.
                nextShot = 0.2f;
                pairPending = 0;
            }
            ApplyFireworks();
            noticePanel.Invalidate();
        }

        /// <summary>Starts or stops the fireworks to match the theme and the switch.</summary>
        private void ApplyFireworks()
        {
            if (noticePanel != null)
                noticePanel.SyncNewYear();

            // A theme other than NewYear, or closing, stops both timers and clears every layer and
            // cached scene.
            if (!Theme.Current.NewYear || closing)
            {
                fireworkTimer.Stop();
                hourlyTimer.Stop();
                salvoTimeLeft = salvoNextShot = 0f;
                hourlyShow.Reset();
                leftBarScenes.ClearCache();
                if (barFireworks != null)
                {
                    barFireworks.ClearParticles();
                    barFireworks.Hide();
                }
                if (panelFireworks != null)
                {
                    panelFireworks.ClearParticles();
                    panelFireworks.Hide();
                }
                fireworksUp = false;
                return;
            }

            // The 40 ms loop runs while the switch is on or the hourly show is active; otherwise
            // only HourlyCheck's polling continues.
            if (!fireworksOff || hourlyShow.Active)
            {
                hourlyTimer.Stop();
                StartFireworkLoop();
                return;
            }
            fireworkTimer.Stop();
            barFireworks.Hide();
            panelFireworks.Hide();
            HourlyCheck();
        }

        private void StartFireworkLoop()
        {
            // Guards against starting twice. Restarting the clock keeps the first step's dt small.
            if (fireworkTimer.Enabled || closing || !Theme.Current.NewYear)
                return;
            fireworkClock.Restart();
            fireworkTimer.Start();
        }

        /// <summary>Waits for the hourly show while the normal fireworks are off.</summary>
        private void HourlyCheck()
        {
            // Each pass stops the timer and starts it again with a fresh interval, so the timer
            // acts as a one-shot.
            hourlyTimer.Stop();
            if (!Theme.Current.NewYear || closing)
                return;

            bool visible = !closing && Visible && WindowState == FormWindowState.Normal && !unitMinimized;
            bool panelOpen = visible && noticePanel.Visible && !NoticeCollapsed;
            if (!panelOpen)
            {
                // fireworksUp remembers the last state seen, so hourlyShow hears only about
                // changes between shown and hidden.
                if (fireworksUp)
                {
                    hourlyShow.OnHidden();
                    fireworksUp = false;
                }
                // While the panel is closed, checks every 2 s.
                hourlyTimer.Interval = 2000;
                hourlyTimer.Start();
                return;
            }

            if (!fireworksUp)
            {
                fireworksUp = true;
                hourlyShow.OnShown();
            }
            // Update gives the wait in milliseconds until the next check, with a floor of 50 ms.
            // An active show hands over to the fast loop.
            int wait = hourlyShow.Update(StartHourlySalvo);
            if (hourlyShow.Active)
            {
                StartFireworkLoop();
                return;
            }
            hourlyTimer.Interval = Math.Max(50, wait);
            hourlyTimer.Start();
        }

        private void StartHourlySalvo()
        {
            if (fireworksOff || closing)
                return;
            // A salvo lasts 3.4 s, with its next shot 0.28 s away. Two rockets go up at once if
            // the panel is open.
            salvoTimeLeft = 3.4f;
            salvoNextShot = 0.28f;
            if (noticePanel.Visible && !NoticeCollapsed)
            {
                panelFireworks.Launch(true, NoticeNarrow);
                panelFireworks.Launch(true, NoticeNarrow);
            }
            StartFireworkLoop();
        }

        private void FireworkStep()
        {
            // dt is the real time since the last tick, held between 1 ms and 50 ms. For example,
            // after a 300 ms stall the step uses 0.05 s, so particles don't jump.
            float dt = (float)Math.Min(0.05, Math.Max(0.001, fireworkClock.Elapsed.TotalSeconds));
            fireworkClock.Restart();

            bool visible = !closing && Visible && WindowState == FormWindowState.Normal && !unitMinimized;
            bool panelOpen = visible && noticePanel.Visible && !NoticeCollapsed;
            if (!panelOpen)
            {
                if (fireworksUp)
                {
                    hourlyShow.OnHidden();
                    // Closing the panel ends any salvo in progress.
                    salvoTimeLeft = 0f;
                    fireworksUp = false;
                }
            }
            else
            {
                if (!fireworksUp)
                {
                    fireworksUp = true;
                    hourlyShow.OnShown();
                }
                hourlyShow.Update(StartHourlySalvo);
            }

            if (!visible)
            {
                barFireworks.Hide();
                panelFireworks.Hide();
                // Hidden, with the switch off and no hourly show, so the fast loop hands over to
                // HourlyCheck's polling.
                if (fireworksOff && !hourlyShow.Active)
                {
                    fireworkTimer.Stop();
                    HourlyCheck();
                }
                return;
            }

            if (!fireworksOff)
                ScheduleFireworks(dt, panelOpen);
            // The bar layer runs only while the switch is on; the panel layer also runs for the
            // hourly show.
            barFireworks.Step(visible && !fireworksOff, dt, false, null);
            panelFireworks.Step(panelOpen && (!fireworksOff || hourlyShow.Active), dt, NoticeNarrow, hourlyShow);

            // Stops only after both layers have finished their last particles, so bursts fade out
            // instead of being cut off.
            if (fireworksOff && !hourlyShow.Active && !panelFireworks.HasWork && !barFireworks.HasWork)
            {
                fireworkTimer.Stop();
                barFireworks.Hide();
                panelFireworks.Hide();
                HourlyCheck();
            }
        }

        /// <summary>Decides when the next rocket goes up, for a salvo or the normal bursts.</summary>
        private void ScheduleFireworks(float dt, bool noticeOpen)
        {
            // In salvo mode both counters tick down, and shots fire only while the panel is open.
            if (salvoTimeLeft > 0f)
            {
                salvoTimeLeft -= dt;
                salvoNextShot -= dt;
                if (salvoNextShot <= 0f && noticeOpen)
                {
                    panelFireworks.Launch(true, NoticeNarrow);
                    // In the last 0.45 s each shot gets a second rocket, unless 5 or more are
                    // already flying. The next shot comes in 0.26 to 0.40 s.
                    if (salvoTimeLeft <= 0.45f && panelFireworks.ActiveRockets < 5)
                        panelFireworks.Launch(true, NoticeNarrow);
                    salvoNextShot = 0.26f + (float)fireworkRandom.NextDouble() * 0.14f;
                }
                if (salvoTimeLeft <= 0f)
                {
                    salvoTimeLeft = 0f;
                    // After a salvo ends, normal bursts resume 1.8 to 3.2 s later.
                    nextShot = 1.8f + (float)fireworkRandom.NextDouble() * 1.4f;
                    pairPending = 0;
                }
                return;
            }

            nextShot -= dt;
            // In normal mode, at most 2 rockets fly across both layers at once.
            if (nextShot > 0f || barFireworks.ActiveRockets + panelFireworks.ActiveRockets >= 2)
                return;

            // When the panel is open, 72 percent of rockets go there.
            bool onPanel = noticeOpen && fireworkRandom.NextDouble() < 0.72;
            if (onPanel)
                panelFireworks.Launch(false, NoticeNarrow);
            else
                barFireworks.Launch(false, false);

            if (pairPending > 0)
            {
                // A pending pair sends a quick follow-up 0.28 to 0.55 s later.
                pairPending--;
                nextShot = 0.28f + (float)fireworkRandom.NextDouble() * 0.27f;
                return;
            }
            // One launch in four is followed by a paired shot. Otherwise the next gap is 1.6 to
            // 3.6 s.
            if (fireworkRandom.NextDouble() < 0.25)
                pairPending = 1;
            nextShot = 1.6f + (float)fireworkRandom.NextDouble() * 2f;
        }

        private void RemoveFireworks()
        {
            fireworkTimer.Stop();
            hourlyTimer.Stop();
            // Setting the layers to null turns both Follow methods into no-ops after disposal.
            leftBarScenes.Dispose();
            if (barFireworks != null)
            {
                barFireworks.Dispose();
                barFireworks = null;
            }
            if (panelFireworks != null)
            {
                panelFireworks.Dispose();
                panelFireworks = null;
            }
        }

        /// <summary>A popup being watched after a click.</summary>
        private class PopupState
        {
            /// <summary>Handles found in the last pass.</summary>
            public int[] Pending;

            /// <summary>Handles counted so far.</summary>
            public int[] Recorded;

            /// <summary>When <c>Recorded</c> was taken.</summary>
            public DateTime RecordedAt = DateTime.MinValue;

            public bool Listed, ByRow;

            public bool Shooting;

            /// <summary>When the first count was taken.</summary>
            public DateTime First = DateTime.Now;
        }

        /// <summary>The watch on a page's own chat text.</summary>
        private class ChatWatch
        {
            /// <summary>A read is running right now.</summary>
            public bool Reading;
            public nint Page;
            public bool Started;

            /// <summary>When the page was last read.</summary>
            public DateTime LastRead = DateTime.MinValue;

            /// <summary>
            /// Starts empty for each watch, so a new ChatWatch keeps nothing from earlier reads.
            /// </summary>
            public readonly Dictionary<string, string> Seen =
                new Dictionary<string, string>();
        }

        /// <summary>One account's page to be read.</summary>
        private class ReadJob
        {
            public string Key;
            public Kind Kind;
            public bool IsZalo;
            public bool TakeAvatar;
            public bool TakeZaloName;
            public bool TakeFavicon;
            public bool UseChatCount;
            public nint Window, PageWindow;
        }

        /// <summary>What one page said.</summary>
        private class ReadResult
        {
            public string Key;
            public string Title, MainName;
            public Kind Kind;
            public bool IsZalo, UseChatCount, LoginScreen;
            public ZaloReading Zalo;
            public ZaloList List;
            public Bitmap Favicon;
            public int RedPixels;

            /// <summary>Frees pictures the reading took but never gave to anyone.</summary>
            public void DisposeUnused()
            {
                // Disposes each picture and sets it to null, so a second call does nothing. A
                // caller must null any picture it keeps before calling this.
                if (Zalo != null)
                {
                    if (Zalo.Badge != null) { Zalo.Badge.Dispose(); Zalo.Badge = null; }
                    if (Zalo.Avatar != null) { Zalo.Avatar.Dispose(); Zalo.Avatar = null; }
                }
                if (Favicon != null) { Favicon.Dispose(); Favicon = null; }
            }
        }

        /// <summary>Where each part of the panel goes.</summary>
        private class PanelLayout
        {
            /// <summary>
            /// RefreshPanel places the controls in Action; the other rectangles are painted
            /// elsewhere.
            /// </summary>
            public Rectangle Picture, Title, Sub, Action, Note, Legal;
        }

        /// <summary>Reads Windows' toasts on a worker thread and hands them back to
        /// the UI thread.</summary>
        private sealed class ToastRead
        {
            /// <summary>
            /// mine pairs a key with app names. owners is filled on the worker thread, then handed
            /// to TakeToasts on the UI thread.
            /// </summary>
            public List<KeyValuePair<string, List<string>>> mine;
            public Dictionary<string, string> owners;
            public Sidebar owner;

            public void Run(object state)
            {
                List<Toast> found = null;
                try
                {
                    // The filter accepts a toast when its app name, run through Plain, is in any
                    // entry's list. The first matching entry claims the toast id; a null id is
                    // stored under the empty key.
                    found = WinToasts.Read(
                        delegate(string app, string id)
                        {
                            foreach (KeyValuePair<string, List<string>> entry in mine)
                                if (entry.Value.Contains(Plain(app)))
                                {
                                    owners[id ?? ""] = entry.Key;
                                    return true;
                                }
                            return false;
                        });
                }
                catch (Exception) { }

                try
                {
                    owner.BeginInvoke((MethodInvoker)delegate
                    {
                        // Cleared on every return, so the next read can start even after a
                        // failure.
                        owner.readingToasts = false;
                        if (found != null && !owner.closing)
                            owner.TakeToasts(found, owners);
                    });
                }
                // Lost the race with shutting down.
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>Clicks a Zalo chat's row once it turns up in the list.</summary>
        private sealed class ZaloRowWait
        {
            public int tries;
            public System.Windows.Forms.Timer wait;
            public Sidebar owner;
            public Account account;
            public ZaloList row;

            public void Tick(object sender, EventArgs e)
            {
                tries++;
                // The click is wanted only while the sidebar is open, unlocked and still showing
                // this account, and its window is usable.
                bool ready = !owner.closing && !owner.locked
                    && object.ReferenceEquals(owner.active, account)
                    && Win.Usable(account.Window);
                // The list is read only when this account's window is the one docked.
                ZaloList now = ready && owner.docked == account.Window
                    ? ZaloList.Capture(account.Window) : null;
                int top = now == null ? -1 : now.Locate(row);
                if (top >= 0)
                    ClickZalo(account.Window, 120, top + 24);
                else if (now != null && tries == 3)
                    ClickZaloMessages(account.Window);
                // Keeps ticking until the row is found, conditions change, or 8 tries have passed.
                if (top < 0 && ready && tries < 8)
                    return;
                // Every path that gets past the return above ends the wait and frees its timer.
                wait.Stop(); wait.Dispose();
                // The hint appears only when the list could be read 8 times and never held the
                // row.
                if (top < 0 && ready)
                    owner.noticePanel.Hint(
                        "Không thấy đoạn chat này trong danh sách Zalo\n"
                        + "nên chỉ mở tab Zalo.");
            }
        }

        /// <summary>One search for a chat by name in an app's chat list, retried on a timer.</summary>
        private sealed class PcChatSearch
        {
            /// <summary>
            /// ticket is this search's number. A newer search changes owner.chatSearch, so StillWanted
            /// turns false for older ones.
            /// </summary>
            public int ticket, waited, looked;
            public bool looking;
            public System.Windows.Forms.Timer wait;
            public Sidebar owner;
            public Account account;
            public string chat, words;

            public void StopWaiting()
            {
                wait.Stop();
                wait.Dispose();
            }

            public bool StillWanted()
            {
                return ticket == owner.chatSearch && !owner.closing && !owner.locked
                    && object.ReferenceEquals(owner.active, account);
            }

            public void Tick(object sender, EventArgs e)
            {
                // Skips ticks while a worker pass runs, so two reads never overlap.
                if (looking)
                    return;
                if (!StillWanted())
                {
                    StopWaiting();
                    return;
                }
                nint window = account.Window;
                // Waits for the window to be docked and usable, and gives up after 40 ticks.
                if (owner.docked != window || !Win.Usable(window))
                {
                    if (++waited > 40)
                        StopWaiting();
                    return;
                }
                looking = true;
                // PcChats.Open runs on a pool thread with the wanted check passed in. The result
                // comes back to the UI thread.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    PcChats.Result result =
                        PcChats.Open(window, chat, words, StillWanted);
                    try
                    {
                        owner.BeginInvoke((MethodInvoker)delegate
                        {
                            looking = false;
                            if (!StillWanted())
                                return;
                            // A NotShown result is retried, so the search gets three passes in
                            // all. Any other result ends it at once.
                            if (result == PcChats.Result.NotShown && ++looked < 3)
                                return;
                            StopWaiting();
                            // Only NotShown and Twins tell the user anything; other results end
                            // without a hint.
                            if (result == PcChats.Result.NotShown)
                                owner.noticePanel.Hint(
                                    "Không thấy tên này trong danh sách chat đang hiện\n"
                                    + "nên chỉ mở tab " + account.Name + ".");
                            else if (result == PcChats.Result.Twins)
                                owner.noticePanel.Hint(
                                    "Có nhiều đoạn chat trùng tên đang hiện,\n"
                                    + "bạn tự chọn giúp nhé.");
                        });
                    }
                    catch (InvalidOperationException) { }
                });
            }
        }

        /// <summary>The same search for one chat id in a page's chat list.</summary>
        private sealed class PageChatSearch
        {
            public int ticket, waited, looked;
            public bool looking;
            public System.Windows.Forms.Timer wait;
            public Sidebar owner;
            public Account account;
            public string id;

            public void StopWaiting()
            {
                wait.Stop();
                wait.Dispose();
            }

            public bool StillWanted()
            {
                return ticket == owner.chatSearch && !owner.closing && !owner.locked
                    && object.ReferenceEquals(owner.active, account);
            }

            public void Tick(object sender, EventArgs e)
            {
                if (looking)
                    return;
                if (!StillWanted())
                {
                    StopWaiting();
                    return;
                }
                // Waits until the page window exists and the account's window is docked and
                // usable, and gives up after 40 ticks.
                if (!Win.IsWindow(account.PageWindow) || owner.docked != account.Window
                    || !Win.Usable(account.Window))
                {
                    if (++waited > 40)
                        StopWaiting();
                    return;
                }
                looking = true;
                nint window = account.Window, page = account.PageWindow;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    PcChats.Result result =
                        MessengerList.Open(window, page, id, StillWanted);
                    try
                    {
                        owner.BeginInvoke((MethodInvoker)delegate
                        {
                            looking = false;
                            if (!StillWanted())
                                return;
                            // A NotShown result is retried, so the search gets four passes in all.
                            if (result == PcChats.Result.NotShown && ++looked < 4)
                                return;
                            StopWaiting();
                            // Every result except Done shows the same hint.
                            if (result != PcChats.Result.Done)
                                owner.noticePanel.Hint(
                                    "Đoạn chat này không nằm trong phần danh sách đang hiện\n"
                                    + "nên chỉ mở tab " + account.Name + ".");
                        });
                    }
                    catch (InvalidOperationException) { }
                });
            }
        }
    }
}
