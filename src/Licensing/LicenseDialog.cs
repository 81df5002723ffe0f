using System;
using System.Text;
using System.Threading;

namespace Obsaria.Licensing
{
    /// <summary>
    /// The window this plug-in shows for licensing. Everything here turns into one of
    /// <see cref="LicenseManager.Activate"/>, <see cref="LicenseManager.Deactivate"/>,
    /// <see cref="LicenseManager.Recheck"/> or <see cref="LicenseManager.ForgetKey"/>.
    /// </summary>
    internal sealed class LicenseDialog : Eto.Forms.Dialog
    {
        /// <summary>
        /// Width used for measuring before the window is shown, when it has no real width yet.
        /// </summary>
        private const int ClientWidth = 560;

        /// <summary>
        /// Shared by the table layout and the height sum in FitToContent; they must stay equal or
        /// the fitted height is off.
        /// </summary>
        internal const int ButtonRowSpacing = 12;

        /// <summary>
        /// Caps the fitted height at 80% of the working area, e.g. 864 px on a 1080 px tall area.
        /// </summary>
        private const double MaximumScreenShare = 0.8;

        private readonly LicenseManager _manager;
        private readonly Eto.Forms.Label _status;
        private readonly Eto.Forms.Label _detail;
        private readonly Eto.Forms.TextArea _key;
        private readonly Eto.Forms.Label _keyPrompt;
        private readonly Eto.Forms.Button _primary;
        private readonly Eto.Forms.Button _secondary;
        private readonly Eto.Forms.Label _busy;

        // The busy line and the message of an action that just finished are kept apart from the
        // manager's state, because Refresh() rebuilds every control from the manager.
        private readonly Eto.Forms.StackLayout _text;
        private readonly Eto.Forms.StackLayout _buttons;
        private string _busyText;
        private string _outcomeMessage;
        private bool _fitQueued;

        internal LicenseDialog(LicenseManager manager)
        {
            _manager = manager;

            Title = "Morphé Licence";
            Eto.Drawing.Icon icon = ObsariaWindowIcon.Get();
            if (icon != null)
            {
                Icon = icon;
            }

            Padding = new Eto.Drawing.Padding(16);
            Resizable = true;
            MinimumSize = new Eto.Drawing.Size(460, 200);

            _status = new Eto.Forms.Label
            {
                Font = Eto.Drawing.SystemFonts.Bold(),
                Wrap = Eto.Forms.WrapMode.Word,
            };
            _detail = new Eto.Forms.Label { Wrap = Eto.Forms.WrapMode.Word };
            _key = new Eto.Forms.TextArea { Height = 74, Wrap = true };
            _keyPrompt = new Eto.Forms.Label { Text = "Licence key" };
            _primary = new Eto.Forms.Button();
            _secondary = new Eto.Forms.Button();
            _busy = new Eto.Forms.Label { TextColor = Eto.Drawing.Colors.Gray, Wrap = Eto.Forms.WrapMode.Word };

            _primary.Click += OnPrimary;
            _secondary.Click += OnSecondary;

            var close = new Eto.Forms.Button { Text = "Close" };
            close.Click += (s, e) => Close();
            // Escape and the window's close act like this button.
            AbortButton = close;

            _text = new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Vertical,
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
                Spacing = 8,
                Items =
                {
                    _status,
                    _detail,
                    _keyPrompt,
                    _key,
                    _busy,
                },
            };

            // A line whose size changes after the window has been sized gets the window fitted again,
            // queued so that the fitting does not trigger itself.
            foreach (Eto.Forms.Control grows in new Eto.Forms.Control[] { _status, _detail, _keyPrompt, _key, _busy })
            {
                // Every line that can wrap or hide triggers a refit; a new control in the text
                // stack needs to be added here too.
                grows.SizeChanged += (s, e) => FitAfterLayout();
            }

            _buttons = new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Horizontal,
                Spacing = 6,
                Items = { null, _secondary, _primary, close },
            };

            var layout = new Eto.Forms.TableLayout { Spacing = new Eto.Drawing.Size(0, ButtonRowSpacing) };
            // ScaleHeight lets the text row take extra height, keeping the buttons at the bottom.
            layout.Rows.Add(new Eto.Forms.TableRow(_text) { ScaleHeight = true });
            layout.Rows.Add(new Eto.Forms.TableRow(_buttons));
            Content = layout;
            // Refresh runs before the window is shown, so the first fit uses ClientWidth.
            Refresh();
        }

        /// <summary>Opens the window, modal over Rhino.</summary>
        public static void ShowDialog()
        {
            try
            {
                var dialog = new LicenseDialog(LicenseManager.Current);
                dialog.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Morphé licence dialog failed: " + ex.Message);
            }
        }

        private void Refresh()
        {
            LicenseManager manager = _manager;

            // The result is discarded; only reading it before CanDeactivate and State matters
            // here.
            _ = manager.IsUsable;
            bool deactivate = manager.CanDeactivate;
            LicenseState state = manager.State;

            string stored = OfferedKey(manager, state);
            bool offerKey = stored != null;
            // The key is only pre-filled into an empty box, so a refresh never overwrites what the
            // user typed.
            if (offerKey && string.IsNullOrEmpty(_key.Text))
            {
                // Pre-filled selected, so Activate needs no typing and typing replaces it in one go.
                _key.Text = stored;

                // Best-effort: a missed focus or selection must not stop the dialog from opening.
                try
                {
                    _key.Focus();
                    _key.SelectAll();
                }
                catch
                {
                }
            }

            // The outcome of the last action goes above the detail.
            _status.Text = DescribeState(manager, state);

            string detail = DescribeDetail(manager, state);
            if (!string.IsNullOrEmpty(_outcomeMessage))
            {
                // The outcome is placed first, separated from the detail by a blank line.
                detail = string.IsNullOrEmpty(detail) ? _outcomeMessage : _outcomeMessage + "\n\n" + detail;
            }

            _detail.Text = detail;

            // The buttons depend on what is on screen:
            //   * an activation that can be released -> Deactivate, and Recheck
            //   * no seat available -> Try again only
            //   * a remembered key on offer -> Activate, and Forget key
            //   * otherwise -> Activate, and Recheck unless not activated
            // The key box is shown only where a key can be entered.
            bool keyShown = !deactivate && state != LicenseState.NoSeatAvailable;
            _keyPrompt.Visible = keyShown;
            _key.Visible = keyShown;

            if (deactivate)
            {
                _primary.Text = "Deactivate this computer";
                _secondary.Text = "Recheck now";
                _secondary.Visible = true;
            }
            else if (state == LicenseState.NoSeatAvailable)
            {
                _primary.Text = "Try again";
                _secondary.Visible = false;
            }
            else if (offerKey)
            {
                _primary.Text = "Activate";
                _secondary.Text = "Forget key";
                _secondary.Visible = true;
            }
            else
            {
                _primary.Text = "Activate";
                _secondary.Text = "Recheck now";
                // Recheck is hidden when not activated, since there is no activation to recheck.
                _secondary.Visible = state != LicenseState.NotActivated;
            }

            bool busy = !string.IsNullOrEmpty(_busyText);
            _busy.Text = busy ? _busyText : string.Empty;
            _busy.Visible = busy;
            // Both action buttons are disabled while work runs so a second request cannot start
            // before the first reports back.
            _primary.Enabled = !busy;
            _secondary.Enabled = !busy;

            FitToContent();
        }

        /// <summary>Re-measures on the next pass over the UI thread, once.</summary>
        /// <remarks>
        /// Measuring directly inside <see cref="Eto.Forms.Control.SizeChanged"/> would make each
        /// measurement's result the cause of the next one.
        /// </remarks>
        private void FitAfterLayout()
        {
            if (_fitQueued)
            {
                return;
            }

            // The flag is cleared inside the callback, so any number of size changes before it
            // runs produce one measurement.
            _fitQueued = true;
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                _fitQueued = false;
                FitToContent();
            });
        }

        /// <summary>Makes the client area as tall as the content needs at its current width.</summary>
        private void FitToContent()
        {
            try
            {
                if (Content == null)
                {
                    return;
                }

                // Before the dialog is shown there is no width to wrap against, so a fixed one is used.
                // The height is capped at a share of the screen's working area.
                int width = Visible ? Math.Max(ClientSize.Width, MinimumSize.Width) : ClientWidth;
                int inner = width - Padding.Horizontal;
                var area = new Eto.Drawing.SizeF(inner, float.PositiveInfinity);

                Eto.Drawing.SizeF text = _text.GetPreferredSize(area);
                Eto.Drawing.SizeF buttons = _buttons.GetPreferredSize(area);

                // Ceiling avoids cutting off a fractional last line of text; e.g. 101.3 becomes
                // 102.
                int height = (int)Math.Ceiling(text.Height) + ButtonRowSpacing
                    + (int)Math.Ceiling(buttons.Height) + Padding.Vertical;
                Eto.Forms.Screen screen = Screen ?? Eto.Forms.Screen.PrimaryScreen;
                if (screen != null)
                {
                    height = Math.Min(height, (int)(screen.WorkingArea.Height * MaximumScreenShare));
                }

                // Assigning only on a real change keeps the window's own SizeChanged from queueing
                // refits with nothing to do.
                if (ClientSize.Width != width || ClientSize.Height != height)
                {
                    ClientSize = new Eto.Drawing.Size(width, height);
                }
            }
            catch
            {
            }
        }

        private static string DescribeState(LicenseManager manager, LicenseState state)
        {
            switch (state)
            {
                case LicenseState.Active: return "Morphé is active on this computer.";
                case LicenseState.Trial: return "Morphé is running on a trial licence.";
                case LicenseState.NotActivated: return "Morphé is not activated on this computer.";
                // Every state not listed here is a blocked one, so its text comes from the
                // manager.
                default: return manager.BlockedMessage;
            }
        }

        /// <summary>
        /// The remembered key, offered only while this computer is not activated.
        /// </summary>
        private static string OfferedKey(LicenseManager manager, LicenseState state)
        {
            string key = manager.RememberedKey;
            // A remembered key is only offered while not activated; once activated, the secondary
            // button becomes Recheck.
            return state == LicenseState.NotActivated
                && !string.IsNullOrEmpty(key)
                ? key
                : null;
        }

        /// <summary>
        /// What the certificate says about this machine's activation: seats in use, the masked key,
        /// when the licence ends, how long this machine may work offline, and any status word this
        /// version does not recognise. Without a certificate, what the user can do next.
        /// </summary>
        private static string DescribeDetail(LicenseManager manager, LicenseState state)
        {
            LicenseCertificate certificate = manager.Certificate;
            if (certificate == null)
            {
                // Without a certificate but in some other state, only the manager's reason is
                // shown.
                if (state != LicenseState.NotActivated)
                {
                    return manager.StateReason ?? string.Empty;
                }

                if (!string.IsNullOrEmpty(manager.UnreadableCacheReason))
                {
                    return "Your stored licence could not be read on this Windows profile, so it has "
                        + "been cleared. Paste the key from your confirmation email to activate again "
                        + "— nothing has been lost.";
                }

                if (OfferedKey(manager, state) != null)
                {
                    return "Your key from last time is filled in — click Activate. Choose Forget key "
                        + "if this computer is leaving your hands.";
                }

                return "Paste the licence key from your licence email. Line breaks are fine.";
            }

            var text = new StringBuilder();

            string reason = manager.StateReason;
            if (!string.IsNullOrEmpty(reason))
            {
                text.Append(reason).Append("\n");
            }

            int? inUse = manager.SeatsInUse;
            // The manager's seat total wins; the certificate's MaxMachines is the fallback, where
            // 0 means unknown.
            int total = manager.SeatsTotal.HasValue ? manager.SeatsTotal.Value : certificate.MaxMachines;
            // More computers than seats, e.g. 3 on 2, is worded as an overrun rather than "3 of
            // 2".
            if (inUse.HasValue && total >= 1 && inUse.Value > total)
            {
                text.Append(inUse.Value).Append(" computers on ")
                    .Append(total).Append(total == 1 ? " seat" : " seats");
            }
            else if (inUse.HasValue && total >= 1)
            {
                text.Append(inUse.Value).Append(" of ").Append(total)
                    .Append(total == 1 ? " seat in use" : " seats in use");
            }
            else if (total > 1)
            {
                text.Append(total).Append(" seats");
            }
            else if (total == 1)
            {
                text.Append("One computer");
            }
            else
            {
                text.Append("Activated");
            }

            text.Append("   ·   Key ").Append(Mask(manager.LicenseKey));

            if (certificate.LicenseExpiryUtc.HasValue)
            {
                text.Append("\nLicence ends ")
                    .Append(LicenseEvaluator.FormatDate(certificate.LicenseExpiryUtc.Value));
            }

            // Whole days, rounded down.
            if (manager.TimeUntilCheckInRequired.HasValue)
            {
                if (manager.SeatCapExceeded)
                {
                    // Floor means 1.9 days reads as 1 day and anything under a day as stopped.
                    int overDays = (int)Math.Floor(
                        manager.TimeUntilCheckInRequired.Value.TotalDays);
                    text.Append("\n")
                        .Append(overDays <= 0
                            ? "Stopped until a computer is released."
                            : "Stops in " + overDays + (overDays == 1 ? " day" : " days")
                                + " unless a computer is released.");
                }
                else if (manager.IsUsable)
                {
                    int days = (int)Math.Floor(manager.TimeUntilCheckInRequired.Value.TotalDays);
                    text.Append("\n").Append(days <= 0
                        ? "Needs to check in online now."
                        : "Works offline for another " + days + (days == 1 ? " day." : " days."));
                }
            }

            // A licence status word takes precedence over a validation code when both are
            // unrecognised.
            string unrecognisedStatus = manager.UnrecognisedLicenseStatus
                ?? manager.UnrecognisedValidationCode;
            if (!string.IsNullOrEmpty(unrecognisedStatus))
            {
                text.Append("\nThe licence server reported ").Append(unrecognisedStatus)
                    .Append(", which this version does not recognise. Please send that word to ")
                    .Append("support@licensing.example").Append(".");
            }

            return text.ToString();
        }

        private static string Mask(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "(none)";
            }

            // Keys over 24 characters show the first 12 and last 6, e.g. a 40-character key hides
            // 22 characters.
            return key.Length <= 24
                ? key
                : key.Substring(0, 12) + "…" + key.Substring(key.Length - 6);
        }

        private void OnPrimary(object sender, EventArgs e)
        {
            LicenseManager manager = _manager;
            // The same order of checks as in Refresh, so the action matches the button text on
            // screen.
            if (manager.CanDeactivate)
            {
                RunBusy("Releasing this computer…", manager.Deactivate);
                return;
            }

            if (manager.State == LicenseState.NoSeatAvailable)
            {
                RunBusy("Checking for a free seat…", manager.Recheck);
                return;
            }

            // The text is read here on the UI thread; the worker only ever sees this copy.
            string typed = _key.Text;
            RunBusy("Activating…", () => manager.Activate(typed));
        }

        private void OnSecondary(object sender, EventArgs e)
        {
            LicenseManager manager = _manager;
            if (OfferedKey(manager, manager.State) != null)
            {
                // Forgetting is a local file operation, so it runs at once without the busy line.
                bool removed = manager.ForgetKey();
                _key.Text = string.Empty;
                _outcomeMessage = removed
                    ? "The key has been removed from this computer."
                    : "The stored key at " + LicenseCache.DefaultPath + " could not be removed. Delete that file by hand.";
                Refresh();
                return;
            }

            RunBusy("Checking with the licence server…", manager.Recheck);
        }

        /// <summary>
        /// Runs <paramref name="work"/> off the UI thread and reports back here.
        ///
        /// <para>Every action is a round trip to the licence server; done on the UI thread it would
        /// freeze Rhino's main window with no indication why.</para>
        /// </summary>
        private void RunBusy(string busyText, Func<LicenseOperationOutcome> work)
        {
            _busyText = busyText;

            // Cleared before the work runs, so a message from the last run is not shown again.
            _outcomeMessage = null;
            Refresh();

            new Thread(() =>
            {
                LicenseOperationOutcome outcome;
                try
                {
                    outcome = work();
                }
                catch (Exception ex)
                {
                    // An exception from the work is turned into a failed outcome so the busy state
                    // is always cleared.
                    outcome = new LicenseOperationOutcome
                    {
                        Succeeded = false,
                        State = _manager.State,
                        Message = "Something went wrong: " + ex.Message,
                    };
                }

                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    // The outcome message is kept only when it adds to what the status line and
                    // usability already say.
                    bool news = outcome.AddsTo(
                        DescribeState(_manager, _manager.State),
                        _manager.IsUsable);

                    // Busy text is cleared back on the UI thread, together with the refresh that
                    // re-enables the buttons.
                    _busyText = null;
                    _outcomeMessage = news ? outcome.Message : null;
                    Refresh();
                });
            })
            {
                // A background thread does not keep Rhino alive if it exits while a server call is
                // pending.
                IsBackground = true,
                Name = "Obsaria licence dialog",
            }.Start();
        }
    }
}
