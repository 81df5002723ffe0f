using System;
using System.Security.Cryptography;
using System.Threading;

namespace Obsaria.Licensing
{
    /// <summary>
    /// Decides whether this computer is allowed to use Morphé.
    ///
    /// Nothing in this class touches the user interface or Grasshopper. The
    /// Grasshopper side only reads <see cref="State"/> and subscribes to
    /// <see cref="StateChanged"/>.
    /// </summary>
    public sealed class LicenseManager
    {
        /// <summary>How often a running Rhino checks in with the server.</summary>
        static readonly TimeSpan DefaultRecheckInterval = TimeSpan.FromHours(6);

        /// <summary>
        /// A certificate issued within this window is not downloaded again after a
        /// valid check-in; anything older is refreshed.
        /// </summary>
        static readonly TimeSpan FreshFileAge = TimeSpan.FromHours(1);

        public const string ProductName = "Morphé";
        public const string AccountUrl = "https://www.plugin-vendor.example/subscription";
        public const string SupportAddress = "support@plugin-vendor.example";

        /// <summary>The name of the menu item that manages the licence.</summary>
        public const string ManageLicenseMenuItem = "Activate / Manage Licence";

        /// <summary>
        /// The last sentence of the messages that tell a customer to email support.
        /// </summary>
        const string LostComputerSentence = "If a computer is lost or wiped, email " + SupportAddress
            + " and we will release its seat.";

        /// <summary>
        /// Names the environment variable that pins a state for testing. Only a
        /// blocked state takes effect, so it can never unlock anything.
        /// </summary>
        public const string StateOverrideVariable = "OBSARIA_LICENSE_STATE";

        readonly LicenseState? _override;

        readonly KeygenClient _client;
        readonly Func<string> _fingerprint;
        readonly Func<DateTime> _clock;
        readonly string _cachePath;
        readonly Func<RSA> _publicKey;
        readonly bool _runsBackgroundCheck;

        readonly object _sync = new object();
        // Written from the background check thread and read from the UI thread.
        volatile LicenseState _state = LicenseState.Unknown;
        LicenseCertificate _certificate;
        string _licenseKey;
        // The key kept on this computer when the customer chose to be remembered.
        // It is offered back but not adopted.
        string _rememberedKey;
        bool _initialized;
        int _backgroundStarted;

        // Why Grasshopper is blocked, for the message a customer sees.
        bool _seatCapExceeded;
        string _unrecognisedValidationCode;
        string _unrecognisedLicenseStatus;

        // Why the cache could not be read, when it was present but unreadable.
        string _unreadableCacheReason;

        // Set once a renewal blocker has been reported in this session.
        int _blockersReported;

        // The server's seat tally from the last check-in that reported one.
        // Read and written under _sync.
        int? _seatsInUse;
        int? _seatsTotal;

        /// <summary>
        /// This is the evaluation behind StateReason. It is read and written under _sync.
        /// </summary>
        LicenseEvaluation _evaluation;

        /// <summary>How long the background check waits between passes.</summary>
        internal TimeSpan RecheckInterval { get; set; } = DefaultRecheckInterval;

        internal LicenseManager(Func<string, string> readEnvironment)
            : this(readEnvironment,
                new KeygenClient(),
                () => MachineFingerprint.Current,
                () => DateTime.UtcNow,
                LicenseCache.DefaultPath,
                KeygenConfig.CreatePublicKey,
                runsBackgroundCheck: true)
        {
        }

        internal LicenseManager(
            Func<string, string> readEnvironment,
            KeygenClient client,
            Func<string> fingerprint,
            Func<DateTime> clock,
            string cachePath,
            Func<RSA> publicKey,
            bool runsBackgroundCheck)
        {
            // The pin is read once, at construction. Changing the variable later has no effect on
            // this instance.
            _override = ReadOverride(readEnvironment);
            _client = client;
            _fingerprint = fingerprint;
            _clock = clock;
            _cachePath = cachePath;
            _publicKey = publicKey;
            _runsBackgroundCheck = runsBackgroundCheck;
        }

        /// <summary>The process-wide instance used by the plug-in.</summary>
        public static LicenseManager Current => _current;

        /// <summary>
        /// The shared instance reads the process environment when the type is first used.
        /// </summary>
        static readonly LicenseManager _current = new LicenseManager(
            name => Environment.GetEnvironmentVariable(name));

        /// <summary>Raised whenever <see cref="State"/>, or the message it shows, changes.</summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// Raised once per session, after a background check, when the seat cap is
        /// exceeded or an unrecognised validation code or licence status was seen.
        /// </summary>
        public event EventHandler RenewalBlockerFound;

        /// <summary>
        /// Raised once, when the background check completes its first pass.
        /// </summary>
        public event EventHandler FirstCheckFinished;

        // Set once the first check has been reported.
        int _firstCheckReported;

        public LicenseState State
        {
            get
            {
                // The test pin applies only when it blocks.
                if (_override != null && !IsUsableState(_override.Value)) return _override.Value;
                return _state;
            }
        }

        /// <summary>True when Grasshopper should run and support should be served normally.</summary>
        public bool IsUsable
        {
            get
            {
                // This getter has a side effect. When the state is usable but the certificate's
                // offline window has closed, it moves the state to OfflineGraceExpired and may
                // raise StateChanged on the calling thread.
                if (!LicenseManager.IsUsableState(State)) return false;
                if (!OfflineWindowHasClosed()) return true;
                // This is reached only when the state is usable and the window has closed.
                // AdoptWindowClosed does nothing when the stored state is already blocked.
                AdoptWindowClosed();
                return false;
            }
        }

        /// <summary>
        /// The message shown in Grasshopper when <see cref="IsUsable"/> is false.
        /// An exceeded seat cap names the count and the remedy when the block is an
        /// expired offline window or a missing seat.
        /// </summary>
        public string BlockedMessage
        {
            get
            {
                LicenseState resolved = State;
                // A usable state whose window has closed is reported as a closed window, even
                // before IsUsable has been read and has moved the state.
                bool windowClosed = LicenseManager.IsUsableState(resolved) && OfflineWindowHasClosed();
                // The seat-cap message replaces only the closed-window and no-seat messages. Those
                // are the blocks that releasing a seat can clear. Expired, suspended and invalid
                // keep their own wording.
                if (SeatCapExceeded && (windowClosed || resolved == LicenseState.OfflineGraceExpired || resolved == LicenseState.NoSeatAvailable))
                    return SeatCapMessage;
                if (windowClosed) return BlockedMessageFor(LicenseState.OfflineGraceExpired);
                return BlockedMessageFor(resolved);
            }
        }

        /// <summary>
        /// The count the server gave for the at-cap ruling, phrased for a sentence
        /// that begins with it.
        /// </summary>
        string SeatOverage
        {
            get
            {
                int? used = SeatsInUse;
                int? paid = SeatsTotal;
                // The generic wording is used when either count is missing or the seat total is
                // below one. This avoids a sentence such as "pays for 0 seats".
                if (used == null || paid == null || paid.Value < 1) return "this licence has more computers registered than it has seats";
                // Example: used 4 and paid 3 give "this licence has 4 computers registered but
                // pays for 3 seats". Paid 1 gives "seat".
                return "this licence has " + used.Value + " computers registered but pays for " + paid.Value + (paid.Value == 1 ? " seat" : " seats");
            }
        }

        /// <summary>
        /// What Grasshopper shows when this licence is over its seat allowance:
        /// how many computers are registered and the way out.
        /// </summary>
        public string SeatCapMessage
        {
            get
            {
                string overage = SeatOverage;
                // SeatOverage never returns an empty string, so indexing the first character is
                // always in range.
                char first = char.ToUpperInvariant(overage[0]);
                return first + overage.Substring(1) + ", so no computer on it can renew. "
                    + "Deactivate " + ProductName + " on a computer you no longer use, from "
                    + ManageLicenseMenuItem + " in the " + ProductName + " menu in Grasshopper. "
                    + LostComputerSentence;
            }
        }

        internal static string BlockedMessageFor(LicenseState state)
        {
            switch (state)
            {
                case LicenseState.NotActivated:
                    return ProductName + " is not activated on this computer. Activate it from the "
                        + ProductName + " menu in Grasshopper.";
                case LicenseState.Expired:
                    return "Your " + ProductName + " licence has reached its end date. Email "
                        + SupportAddress + " to renew it.";
                case LicenseState.Suspended:
                    return "Your " + ProductName + " licence is suspended. Check your billing at "
                        + AccountUrl + ".";
                case LicenseState.Invalid:
                    return "This " + ProductName + " licence is not valid on this computer. Re-activate "
                        + "it from the " + ProductName + " menu in Grasshopper.";
                case LicenseState.OfflineGraceExpired:
                    return ProductName + " needs to check in online. Reconnect to the internet, then "
                        + "click Recheck now in " + ManageLicenseMenuItem + " (" + ProductName
                        + " menu in Grasshopper).";
                case LicenseState.NoSeatAvailable:
                    return "No seat is free on this " + ProductName + " licence for this computer. "
                        + "If this is your own licence, deactivate it on the computer you are no longer "
                        + "using; if you recently reduced the number of seats, release the ones you no "
                        + "longer pay for. " + LostComputerSentence;
                case LicenseState.Unknown:
                    return ProductName + " is still checking your licence.";
                default:
                    return ProductName + " is unavailable.";
            }
        }

        void SetState(LicenseState state)
        {
            // Setting the same state again raises no event, so handlers see only real transitions.
            if (_state == state) return;
            _state = state;
            RaiseStateChanged();
        }

        void RaiseStateChanged()
        {
            // The handler is copied to a local first. An unsubscribe on another thread then cannot
            // null it between the check and the call.
            var handler = StateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        void SetSeatCapExceeded(bool exceeded)
        {
            bool changedWhileBlocked;
            // The comparison and the write happen together under the lock. The event is raised
            // after the lock is released, so handlers never run while _sync is held.
            lock (_sync)
            {
                changedWhileBlocked = _seatCapExceeded != exceeded;
                _seatCapExceeded = exceeded;
            }

            // A change behind a working licence changes nothing observable; behind
            // a blocked one it changes which message Grasshopper shows.
            if (changedWhileBlocked && !IsUsable) RaiseStateChanged();
        }

        /// <summary>Null unless this computer is licensed.</summary>
        public LicenseCertificate Certificate
        {
            get { lock (_sync) return _certificate; }
        }

        /// <summary>The key in use, for showing back to its owner in the dialog.</summary>
        public string LicenseKey
        {
            get { lock (_sync) return _licenseKey; }
        }

        /// <summary>
        /// The key kept on this computer when the customer chose to be remembered.
        /// </summary>
        public string RememberedKey
        {
            get { lock (_sync) return _rememberedKey; }
        }

        /// <summary>
        /// Removes this computer's stored licence file and the remembered key.
        /// Returns false — and changes nothing — if the file remains.
        /// </summary>
        public bool ForgetKey()
        {
            // The file is deleted before anything in memory changes. If the deletion fails, the
            // remembered key stays, which keeps memory and disk in agreement.
            bool forgotten = LicenseCache.Delete(_cachePath);
            lock (_sync) if (forgotten) _rememberedKey = null;
            return forgotten;
        }

        /// <summary>
        /// How long until this computer must connect; null when that does not apply.
        /// </summary>
        public TimeSpan? TimeUntilCheckInRequired
        {
            get { return LicenseEvaluator.TimeUntilCheckInRequired(Certificate, _clock()); }
        }

        /// <summary>
        /// One sentence reminding the customer to connect, when a check-in is due
        /// within a week. Null when nothing is due, when the licence is not usable,
        /// or while the seat cap is exceeded.
        /// </summary>
        public string CheckInWarning
        {
            get
            {
                TimeSpan? remaining = TimeUntilCheckInRequired;
                if (remaining == null || !IsUsable || SeatCapExceeded) return null;

                // Example: 1.9 days remaining floors to 1 and reads "within 1 day". Anything below
                // one day, including a negative value, reads "today". 7.9 days floors to 7 and is
                // still shown.
                int days = (int)Math.Floor(remaining.Value.TotalDays);
                if (days > 7) return null;

                string when = days <= 0 ? "today" : "within " + days + (days == 1 ? " day" : " days");
                return ProductName + ": connect to the internet " + when
                    + " to keep working offline. Nothing is needed if this computer is online.";
            }
        }

        /// <summary>True when the licence has more computers registered than it has seats.</summary>
        public bool SeatCapExceeded
        {
            get { lock (_sync) return _seatCapExceeded; }
        }

        /// <summary>
        /// True when there is something for Deactivate to release: the licence is
        /// usable, or it is blocked by the seat cap while this computer still holds a
        /// certificate and a key.
        /// </summary>
        public bool CanDeactivate
        {
            get
            {
                if (IsUsable) return true;
                return SeatCapExceeded && Certificate != null && !string.IsNullOrEmpty(LicenseKey);
            }
        }

        /// <summary>The server's active-computer count, when the last check-in reported it.</summary>
        public int? SeatsInUse
        {
            get { lock (_sync) return _seatsInUse; }
        }

        /// <summary>The server's seat total, when the last check-in reported it.</summary>
        public int? SeatsTotal
        {
            get { lock (_sync) return _seatsTotal; }
        }

        /// <summary>
        /// A validation code this build does not recognise, recorded at the server's
        /// answer. Null when every code seen so far was known.
        /// </summary>
        public string UnrecognisedValidationCode
        {
            get { lock (_sync) return _unrecognisedValidationCode; }
        }

        /// <summary>
        /// A certificate status this build does not recognise, recorded when a certificate's
        /// signature was checked. Null when every status seen so far was known.
        /// </summary>
        public string UnrecognisedLicenseStatus
        {
            get { lock (_sync) return _unrecognisedLicenseStatus; }
        }

        /// <summary>
        /// The evaluation's reason for an invalid licence or a closed offline window.
        /// Null when there is no reason to give.
        /// </summary>
        public string StateReason
        {
            get
            {
                LicenseState resolved = State;
                if (resolved != LicenseState.Invalid && resolved != LicenseState.OfflineGraceExpired)
                    return null;
                lock (_sync)
                    return _evaluation != null && _evaluation.State == resolved
                        ? _evaluation.Reason : null;
            }
        }

        /// <summary>
        /// Why this computer's licence file could not be read in this session;
        /// null otherwise.
        /// </summary>
        public string UnreadableCacheReason
        {
            get { lock (_sync) return _unreadableCacheReason; }
        }

        /// <summary>
        /// Loads the stored licence once per process and starts the background check
        /// when a key is present. Calling it again does nothing.
        /// </summary>
        public void Initialize()
        {
            // Only the flag is set under the lock. Loading and starting the thread happen outside
            // it, so a second concurrent call returns at once, possibly while the state is still
            // Unknown.
            lock (_sync)
            {
                if (_initialized) return;
                _initialized = true;
            }

            LicenseState state;
            try
            {
                state = LoadFromCache();
            }
            catch (Exception)
            {
                // Any failure while loading the file leaves the computer not activated. It is
                // never left in Unknown.
                state = LicenseState.NotActivated;
            }

            SetState(state);

            // Without a key there is nothing to check, so no thread starts. A later activation
            // starts one through the same guard.
            if (!string.IsNullOrEmpty(LicenseKey)) EnsureBackgroundCheck(checkFirst: true);
        }

        /// <summary>
        /// Starts the background evaluator once, if this computer holds a licence key.
        /// Shared by <see cref="Initialize"/> and an activation that completes after
        /// Initialize has already run, so neither can start a second evaluator.
        /// </summary>
        void EnsureBackgroundCheck(bool checkFirst)
        {
            if (!_runsBackgroundCheck) return;

            // The exchange admits exactly one starter across threads and callers.
            if (Interlocked.Exchange(ref _backgroundStarted, 1) == 1) return;

            try
            {
                var thread = new Thread(() => RevalidateLoop(checkFirst))
                {
                    IsBackground = true,
                    Name = "Obsaria licence check"
                };
                thread.Start();
            }
            catch
            {
                // If the thread could not be created, the flag is cleared so a later call can try
                // again.
                Interlocked.Exchange(ref _backgroundStarted, 0);
            }
        }

        void RevalidateLoop(bool checkFirst)
        {
            // After an activation the server has just been consulted, so the first pass waits a
            // full interval.
            if (!checkFirst) Thread.Sleep(RecheckInterval);

            while (true)
            {
                RevalidateSafely();
                Thread.Sleep(RecheckInterval);
            }
        }

        /// <summary>
        /// Reporting runs outside the try, so the events still fire after a check that threw.
        /// </summary>
        void RevalidateSafely()
        {
            try
            {
                Revalidate();
            }
            catch
            {
                // A failed background check leaves the current state as it is.
            }

            ReportRenewalBlockers();
            ReportFirstCheck();
        }

        void ReportFirstCheck()
        {
            try
            {
                var handler = FirstCheckFinished;
                // The once-flag is consumed only when someone is subscribed. A subscriber that
                // attaches late still receives the first report from a later pass.
                if (handler == null || Interlocked.Exchange(ref _firstCheckReported, 1) == 1) return;
                handler(this, EventArgs.Empty);
            }
            catch
            {
            }
        }

        void ReportRenewalBlockers()
        {
            try
            {
                var handler = RenewalBlockerFound;
                if (handler == null) return;
                // Nothing is reported unless at least one blocker is present.
                if (!SeatCapExceeded && string.IsNullOrEmpty(UnrecognisedValidationCode)
                    && string.IsNullOrEmpty(UnrecognisedLicenseStatus))
                    return;
                // A blocker is reported at most once per session, even when it persists over many
                // passes.
                if (Interlocked.Exchange(ref _blockersReported, 1) == 1) return;
                handler(this, EventArgs.Empty);
            }
            catch
            {
            }
        }

        /// <summary>Activates this computer with a key and makes the licence local.</summary>
        public LicenseOperationOutcome Activate(string licenseKey)
        {
            // All whitespace is removed, including any inside the key. For example, "AB CD\n"
            // becomes "ABCD", which allows for keys pasted across line breaks.
            var key = StripWhitespace(licenseKey);
            if (string.IsNullOrEmpty(key))
                return Failure(LicenseState.NotActivated, "Enter your licence key.");

            var fingerprint = _fingerprint();

            // The key is validated without a fingerprint here. Only the licence itself is judged,
            // before any computer is added.
            var validation = _client.ValidateKey(key, null);
            if (!validation.Succeeded)
                return Failure(State, DescribeFailedCall(validation));

            if (string.IsNullOrEmpty(validation.LicenseId))
                return Failure(LicenseState.Invalid,
                    "That licence key was not recognised. Check it was copied in full.");

            // Activating an over-cap licence would add a computer above a seat count
            // that is already exceeded, so activation is refused and the count is
            // recorded for the message.
            if (IsOverSeatCap(validation))
            {
                // Recording the counts before setting the flag lets SeatCapMessage show the
                // numbers when StateChanged fires.
                lock (_sync) { _seatsInUse = validation.MachinesInUse; _seatsTotal = validation.MaxMachines; }
                SetSeatCapExceeded(true);
                return Failure(State, SeatCapMessage);
            }

            // A licence under its cap clears any earlier tally and flag, so a stale seat message
            // cannot linger.
            lock (_sync) { _seatsInUse = null; _seatsTotal = null; }
            SetSeatCapExceeded(false);

            // A subscription that is not in good standing, or a perpetual licence
            // that has been withdrawn, will never become usable: distinguish that
            // from a computer that simply has no seat here.
            LicenseEvaluation status = LicenseEvaluator.BlockingStatus(validation.LicenseStatus);
            if (status != null)
                return Failure(status.State, DescribeUnusableStatus(validation.LicenseStatus));

            // The seat is claimed only after the cap and standing checks have passed.
            var machine = _client.ActivateMachine(key, validation.LicenseId, fingerprint,
                Environment.MachineName);
            if (!machine.Succeeded)
            {
                if (machine.NoSeatAvailable)
                    return Failure(LicenseState.NoSeatAvailable,
                        BlockedMessageFor(LicenseState.NoSeatAvailable));

                // A connection problem must not be reported as a licence refusal;
                // it keeps the current state.
                if (IsServiceFailure(machine))
                    return Failure(State, DescribeFailedCall(machine));

                return Failure(LicenseState.Invalid, "This computer could not be activated: " + machine.Detail);
            }

            string lookError;
            string saveError;
            LicenseState state = CheckOutAndAdopt(key, machine.MachineId, fingerprint, out lookError, out saveError);
            // The seat is held on the server but no verified certificate was adopted, so the
            // activation is reported as failed with the state CheckOutAndAdopt chose.
            if (lookError != null) return Failure(state, lookError);

            // The state is set before the thread starts, so its first pass sees the new key.
            SetState(state);

            // A background check started before this activation saw no key, so one
            // is started now if none is running.
            EnsureBackgroundCheck(checkFirst: false);

            bool usable = IsUsableState(state);

            // The seat is held and the licence works now even though the file could
            // not be saved; the activation succeeds with a warning.
            if (usable && saveError != null)
            {
                return new LicenseOperationOutcome
                {
                    Succeeded = true,
                    CarriesWarning = true,
                    State = state,
                    Message = UnsavedActivationMessage(_cachePath, saveError)
                };
            }

            return new LicenseOperationOutcome
            {
                Succeeded = usable,
                State = state,
                Message = usable ? "Morphé is activated on this computer."
                                 : BlockedMessageFor(state)
            };
        }

        /// <summary>
        /// The message for an activation that succeeded but could not be saved:
        /// what worked first, then the caveat.
        /// </summary>
        internal static string UnsavedActivationMessage(string cachePath, string saveError)
        {
            // Trailing dots and spaces are trimmed so the detail fits inside the brackets. For
            // example, "disk full." becomes "(disk full)".
            string tried = (saveError ?? string.Empty).TrimEnd(' ', '.');
            return "Activated, but the licence could not be saved to " + cachePath + " (" + tried
                + "). You may be asked to activate again next time Rhino starts.";
        }

        internal static string SignatureFailureMessage(string reason)
        {
            return "The licence downloaded from the server did not pass its signature check. Email "
                + SupportAddress + ", quoting this detail: " + reason;
        }

        /// <summary>Releases this computer's seat and clears the activation stored here.</summary>
        /// <remarks>
        /// Nothing changes on this computer unless the server released the seat.
        /// </remarks>
        public LicenseOperationOutcome Deactivate()
        {
            string key = LicenseKey;
            LicenseCertificate current = Certificate;
            string machineId = current == null ? null : current.MachineId;
            KeygenResult failed = null;
            bool notRegistered = false;

            // A key without a recorded computer asks the server which machine this
            // fingerprint holds.
            if (!string.IsNullOrEmpty(key) && string.IsNullOrEmpty(machineId))
            {
                // The fingerprint lookup is needed only when no certificate records the machine.
                KeygenMachine found = _client.FindMachine(key, _fingerprint());
                if (found.Succeeded) machineId = found.MachineId;
                else
                {
                    failed = found;
                    // The server answered and refused: this computer holds no seat
                    // on this key.
                    notRegistered = found.Reached && !IsServiceFailure(found);
                }
            }

            bool serverReleased = false;
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(machineId))
            {
                KeygenResult deactivation = _client.DeactivateMachine(key, machineId);
                serverReleased = deactivation.Succeeded;
                if (!serverReleased) failed = deactivation;
            }

            // Local state is left exactly as it was unless the server confirms the release.
            if (!serverReleased) return Failure(State, DeactivationFailure(failed, notRegistered));

            bool activationRemoved;
            bool keyKept;
            // The lock covers the file writes as well, so a background check cannot reload or
            // rewrite the file halfway through.
            lock (_sync)
            {
                _certificate = null;
                _licenseKey = null;
                _evaluation = null;

                // The key is kept as a remembered key when the file can be written;
                // otherwise the file is deleted, or failing that overwritten with an
                // empty licence.
                var cached = new LicenseCache
                {
                    LicenseKey = key,
                    Remembered = true,
                    LastKnownState = LicenseState.NotActivated,
                    LatestClockReadingUtc = _clock()
                };

                string saveError;
                activationRemoved = cached.TrySave(_cachePath, out saveError);
                // The key counts as kept only when the first save, which is the one that stores
                // it, succeeded.
                keyKept = activationRemoved;
                if (!activationRemoved) activationRemoved = LicenseCache.Delete(_cachePath);

                if (!activationRemoved)
                {
                    // As a last resort an empty licence is written. On the next load that file
                    // yields NotActivated, because it holds no key.
                    activationRemoved = new LicenseCache().TrySave(_cachePath, out saveError);
                }

                _rememberedKey = keyKept ? key : null;
            }

            // The state is set after the lock is released, so StateChanged handlers do not run
            // under _sync.
            SetState(LicenseState.NotActivated);

            // Success here reflects only whether the activation was removed from disk. The seat
            // has already been released.
            return new LicenseOperationOutcome
            {
                Succeeded = activationRemoved,
                State = LicenseState.NotActivated,
                Message = DeactivationMessage(activationRemoved, keyKept, _cachePath)
            };
        }

        /// <summary>
        /// Why the seat could not be released: says that nothing changed on the
        /// computer and always names the way out for a computer that will not be
        /// online again.
        /// </summary>
        static string DeactivationFailure(KeygenResult failed, bool notRegistered)
        {
            if (notRegistered)
            {
                return "The licensing server has no registration for this computer on that licence, so there "
                    + "was no seat to release here. Nothing has been changed on this computer. "
                    + "If the licence still counts this computer, email " + SupportAddress
                    + " and we will release the seat for you.";
            }

            string offlineForGood = " If this computer will not be online again (you are handing it back, "
                + "or it is being wiped), email " + SupportAddress + " and we will release the seat for you.";

            if (failed != null && failed.Reached && IsServiceFailure(failed))
                return DescribeFailedCall(failed) + " The seat is still in use and nothing has been changed "
                    + "on this computer." + offlineForGood;

            if (failed != null && failed.Reached)
                return "The licensing server turned the request away: " + failed.Detail
                    + " The seat is still in use and nothing has been changed on this computer." + offlineForGood;

            return "Morphé could not reach the licensing server, so the seat is still in use and nothing has "
                + "been changed on this computer. Connect to the internet and try again." + offlineForGood;
        }

        /// <summary>
        /// The outcome message for a completed deactivation, from whether the stored
        /// activation was removed and whether the key was kept for the next start.
        /// </summary>
        static string DeactivationMessage(bool activationRemovedFromDisk, bool keyKeptForNextStart,
            string cachePath)
        {
            if (!activationRemovedFromDisk)
            {
                return "The seat has been released, but the stored licence at " + cachePath + " could not be "
                    + "removed, so " + ProductName + " may claim the seat back when Rhino next starts. "
                    + "Delete that file, then email " + SupportAddress + ".";
            }

            if (!keyKeptForNextStart)
            {
                return "This computer has been deactivated. The seat is free to use elsewhere. "
                    + "The key could not be kept on this computer, so paste it from your licence email next time.";
            }

            return "This computer has been deactivated. The seat is free to use elsewhere.";
        }

        /// <summary>
        /// Re-checks the stored licence now. Used by the background thread.
        /// </summary>
        internal void Revalidate()
        {
            CheckWithServer();
        }

        /// <summary>
        /// The user-requested check. A call that failed is reported as a failure and
        /// leaves State where it was.
        /// </summary>
        public LicenseOperationOutcome Recheck()
        {
            string problem = CheckWithServer();
            if (problem != null) return Failure(State, problem);

            bool usable = IsUsable;
            return new LicenseOperationOutcome
            {
                Succeeded = usable,
                State = State,
                Message = usable ? "Morphé is active on this computer." : BlockedMessage
            };
        }

        /// <summary>
        /// Confirms the stored licence with the server. Returns a message only when
        /// the call could not be made or was not answered usably; null otherwise,
        /// including when there is no key to check.
        /// </summary>
        string CheckWithServer()
        {
            string key = LicenseKey;
            if (string.IsNullOrEmpty(key)) return null;

            var fingerprint = _fingerprint();
            var check = _client.ValidateKey(key, fingerprint);

            // An unreached or unsuccessful call changes neither the seat tally nor the state.
            if (!check.Reached || !check.Succeeded)
            {
                // Nothing is changed on a failed call; the caller is told why.
                return DescribeFailedCall(check);
            }

            bool overCap;
            lock (_sync)
            {
                // The tally is overwritten on every answered check, including with nulls, so it
                // never outlives the check that reported it.
                _seatsInUse = check.MachinesInUse;
                _seatsTotal = check.MaxMachines;
            }

            overCap = IsOverSeatCap(check);
            SetSeatCapExceeded(overCap);

            if (check.Valid)
            {
                // When the certificate is under an hour old and names this computer, no download
                // is made. Without this, every pass would fetch a new file.
                if (!StoredFileIsFresh(fingerprint)) RefreshCertificate(key, fingerprint);
                return null;
            }

            switch ((check.Code ?? string.Empty).ToUpperInvariant())
            {
                case "NO_MACHINE":
                case "FINGERPRINT_SCOPE_MISMATCH":
                case "NO_MACHINES":
                    // Only a stored file that holds this key's own activation is
                    // acted on. A readable file that does not is reloaded instead,
                    // and an unreadable one is left alone.
                    bool? holdsActivation = FileHoldsActivation(key);
                    // False means the file holds something else, such as a remembered key or
                    // another key. In that case the file, not memory, becomes current. Null means
                    // the file is unreadable and is left untouched.
                    if (holdsActivation == false) AdoptStoredFile();
                    if (holdsActivation != true) return null;

                    // Any seat held by a certificate issued for other fingerprints is released
                    // before a new one is claimed.
                    ReleaseStaleActivation(key);
                    KeygenMachine replacement = _client.ActivateMachine(key, check.LicenseId, fingerprint,
                        Environment.MachineName);
                    if (replacement.Succeeded)
                    {
                        RefreshCertificate(key, fingerprint, replacement.MachineId);
                    }
                    else if (replacement.NoSeatAvailable)
                    {
                        // A refusal drops the certificate and records the refusal in the file, so
                        // it survives a restart.
                        AdoptServerRefusal(LicenseState.NoSeatAvailable);
                    }
                    else if (replacement.Reached)
                    {
                        // An explicit refusal. A connection problem is neither, so
                        // the certificate is then judged on its window alone.
                        AdoptServerRefusal(LicenseState.Invalid);
                    }

                    // A failure that is neither a refusal nor a lack of seats changes nothing. The
                    // certificate keeps working until its window closes.
                    return null;

                case "SUSPENDED":
                case "BANNED":
                    AdoptServerRefusal(LicenseState.Suspended);
                    return null;

                case "NOT_FOUND":
                    // The key does not exist: a wrong licence, not an expired one.
                    AdoptServerRefusal(LicenseState.Invalid);
                    return null;

                case "EXPIRED":
                    AdoptServerRefusal(LicenseState.Expired);
                    return null;

                case "TOO_MANY_MACHINES":
                    // Only a computer without a certificate is refused here; one that
                    // holds a certificate keeps it until its window closes.
                    if (Certificate == null)
                        AdoptServerRefusal(LicenseState.NoSeatAvailable);
                    return null;

                default:
                    // A code this build does not know is recorded, not acted on.
                    lock (_sync) _unrecognisedValidationCode = check.Code;
                    return null;
            }
        }

        LicenseState LoadFromCache()
        {
            // The evaluation is recomputed on every load.
            lock (_sync) _evaluation = null;

            LicenseCache cache;
            string unreadable;
            bool absent;
            if (!LicenseCache.TryLoad(_cachePath, out cache, out unreadable, out absent) || cache == null)
            {
                // A missing file is normal and is not recorded as unreadable.
                if (absent) return LicenseState.NotActivated;
                if (!string.IsNullOrEmpty(unreadable))
                {
                    // An unreadable file is recorded for support and removed.
                    lock (_sync) _unreadableCacheReason = unreadable;

                    // The deletion result is ignored. The file is simply read again next time.
                    LicenseCache.Delete(_cachePath);
                }
                return LicenseState.NotActivated;
            }

            // A remembered key leaves _licenseKey null, so Initialize starts no background check
            // for it.
            if (cache.Remembered)
            {
                // A remembered key is offered back to the customer but not adopted,
                // so this computer starts not activated.
                lock (_sync)
                {
                    _rememberedKey = cache.LicenseKey;
                    _licenseKey = null;
                }
                return LicenseState.NotActivated;
            }

            lock (_sync) { _licenseKey = cache.LicenseKey; }

            if (string.IsNullOrEmpty(cache.CertificateText))
            {
                // Without a certificate, a recorded server refusal stands; anything
                // else is invalid.
                if (string.IsNullOrEmpty(cache.LicenseKey)) return LicenseState.NotActivated;
                // A recorded blocked state comes from AdoptServerRefusal. Only a blocked value is
                // honoured, so a usable LastKnownState can never unlock a file with no
                // certificate.
                if (cache.LastKnownState != null && !IsUsableState(cache.LastKnownState.Value))
                    return cache.LastKnownState.Value;
                return LicenseState.Invalid;
            }

            LicenseCertificate certificate;
            string reason;
            if (!TryVerify(cache.CertificateText, out certificate, out reason))
            {
                lock (_sync) _evaluation = new LicenseEvaluation(LicenseState.Invalid,
                    "The stored licence file failed its signature check. Detail for support: " + reason);
                return LicenseState.Invalid;
            }

            // The certificate is kept even when the evaluation below blocks. The window and
            // seat-cap checks read it.
            lock (_sync) _certificate = certificate;

            DateTime now = _clock();
            LicenseEvaluation evaluation = LicenseEvaluator.Evaluate(certificate, _fingerprint(),
                now, cache.LatestClockReadingUtc);
            NoteUnrecognisedStatus(certificate);

            lock (_sync) _evaluation = evaluation;

            // The stored clock reading only ever moves forward. Example: a stored 10:00 with the
            // clock now at 09:00 leaves 10:00 on disk. The earlier stored value is what was passed
            // to Evaluate above.
            if (cache.LatestClockReadingUtc == null || now > cache.LatestClockReadingUtc.Value)
            {
                cache.LatestClockReadingUtc = now;
                string ignored;
                // A failed save is ignored. It only means the reading is not advanced on disk.
                cache.TrySave(_cachePath, out ignored);
            }

            return evaluation.State;
        }

        /// <summary>
        /// Downloads a fresh certificate for a licence the server has confirmed,
        /// verifies it locally, and only then replaces the stored file.
        /// </summary>
        LicenseState CheckOutAndAdopt(string key, string machineId, string fingerprint,
            out string error, out string saveError)
        {
            bool registrationGone;
            return CheckOutAndAdopt(key, machineId, fingerprint, out error, out saveError, out registrationGone);
        }

        LicenseState CheckOutAndAdopt(string key, string machineId, string fingerprint,
            out string error, out string saveError, out bool registrationGone)
        {
            error = null;
            saveError = null;
            registrationGone = false;

            KeygenCheckOut file = _client.CheckOutMachineFile(key, machineId, 1209600);
            if (!file.Succeeded)
            {
                // The registration is gone only when the server answered that it was
                // not found, so a connection problem is never read as an empty seat.
                registrationGone = file.Reached
                    && (file.StatusCode == 404
                        || string.Equals(file.Code, "NOT_FOUND", StringComparison.OrdinalIgnoreCase));
                error = IsServiceFailure(file) ? DescribeFailedCall(file)
                    : "The licence could not be downloaded: " + file.Detail;
                // Report the current state, not Invalid, so a stored grace window
                // keeps working through an outage.
                return State;
            }

            LicenseCertificate certificate;
            string reason;
            // The downloaded certificate is verified before anything in memory or on disk is
            // touched, so a bad download never replaces a good file.
            if (!TryVerify(file.Certificate, out certificate, out reason))
            {
                error = SignatureFailureMessage(reason);
                return LicenseState.Invalid;
            }

            DateTime now = _clock();
            LicenseEvaluation evaluation = LicenseEvaluator.Evaluate(certificate, fingerprint, now, null);
            NoteUnrecognisedStatus(certificate);

            // Memory and file are updated under one lock. Readers then see the key, certificate
            // and evaluation change together.
            lock (_sync)
            {
                _certificate = certificate;
                _licenseKey = key;
                _evaluation = evaluation;
                // Adopting an activation ends any remembered key. The file written below carries
                // no Remembered flag.
                _rememberedKey = null;

                var cache = new LicenseCache
                {
                    LicenseKey = key,
                    CertificateText = file.Certificate,
                    LatestClockReadingUtc = now
                };
                // The activation is real even when the file could not be written;
                // the caller reports it.
                string writeFailure;
                if (!cache.TrySave(_cachePath, out writeFailure))
                    saveError = string.IsNullOrEmpty(writeFailure) ? "the file could not be written" : writeFailure;
            }

            return evaluation.State;
        }

        void RefreshCertificate(string key, string fingerprint, string machineId = null)
        {
            bool choiceHeldBack = false;

            if (string.IsNullOrEmpty(machineId))
            {
                LicenseCertificate standing = Certificate;
                // A machine id taken from the current certificate is a guess. It is used only when
                // that certificate was issued for this fingerprint.
                machineId = LicenseEvaluator.IsIssuedFor(standing, fingerprint) ? standing.MachineId : null;
                // The flag records that the machine id came from the certificate and not from the
                // server, so a gone registration may be retried with the server's record.
                choiceHeldBack = !string.IsNullOrEmpty(machineId);
            }

            if (string.IsNullOrEmpty(machineId))
            {
                // Without a certificate issued for this computer, the server is asked
                // which machine record this fingerprint holds.
                KeygenMachine whose = _client.FindMachine(key, fingerprint);
                // When the lookup fails, the certificate and state are left unchanged.
                if (!whose.Succeeded) return;
                machineId = whose.MachineId;
            }

            string error;
            string ignored;
            bool registrationGone;
            LicenseState state = CheckOutAndAdopt(key, machineId, fingerprint, out error, out ignored,
                out registrationGone);

            // When the certificate's own machine record is gone, the record the
            // server finds for this fingerprint is tried once instead.
            if (registrationGone && choiceHeldBack)
            {
                KeygenMachine confirmed = _client.FindMachine(key, fingerprint);
                // At most one retry is made, and only with a different machine id, so the same
                // missing record is never fetched twice.
                if (confirmed.Succeeded && !string.Equals(confirmed.MachineId, machineId, StringComparison.Ordinal))
                    state = CheckOutAndAdopt(key, confirmed.MachineId, fingerprint, out error, out ignored);
            }

            // A failed download or a failed signature check leaves the state alone, even though
            // CheckOutAndAdopt returned one.
            if (error == null) SetState(state);
        }

        void AdoptServerRefusal(LicenseState state)
        {
            // The file is read, changed and rewritten under the lock, so a concurrent save cannot
            // be lost between the read and the write.
            lock (_sync)
            {
                _certificate = null;
                _evaluation = null;

                // The refused certificate is dropped and the refusal recorded in the
                // stored file, when that file can be read.
                LicenseCache cache;
                string unreadable;
                // An unreadable or missing file is not rewritten. The refusal then holds for this
                // session only.
                if (LicenseCache.TryLoad(_cachePath, out cache, out unreadable) && cache != null)
                {
                    cache.CertificateText = null;
                    cache.LatestClockReadingUtc = _clock();
                    cache.LastKnownState = state;
                    string ignored;
                    cache.TrySave(_cachePath, out ignored);
                }
            }

            SetState(state);
        }

        bool TryVerify(string certificateText, out LicenseCertificate certificate, out string reason)
        {
            certificate = null;
            reason = null;
            try
            {
                // The factory builds a new key for each verification, and it is disposed here.
                using (RSA publicKey = _publicKey())
                {
                    string why;
                    if (LicenseCertificate.TryParseAndVerify(certificateText, publicKey, out certificate, out why))
                        return true;

                    reason = AsSentence(why);
                    return false;
                }
            }
            catch (Exception e)
            {
                // A failure to build the key becomes a reason for support. It is never thrown to
                // the caller.
                reason = AsSentence("the public key built into " + ProductName + " could not be loaded: " + e.Message);
                return false;
            }
        }

        static string AsSentence(string text)
        {
            // Example: "bad signature. " becomes "bad signature.", and null becomes "no reason was
            // given."
            return (text ?? "no reason was given").TrimEnd('.', ' ') + ".";
        }

        /// <summary>
        /// Whether the stored file holds this key's own, non-remembered activation;
        /// null when the file cannot be read.
        /// </summary>
        bool? FileHoldsActivation(string key)
        {
            LicenseCache cached;
            string unreadable;
            if (!LicenseCache.TryLoad(_cachePath, out cached, out unreadable))
                return default(bool?);

            // The comparison is exact and case-sensitive. A remembered copy of the same key does
            // not count as an activation.
            return cached != null && !cached.Remembered
                && string.Equals(cached.LicenseKey, key, StringComparison.Ordinal);
        }

        /// <summary>
        /// Makes the state on disk, and only it, current: drops what is in memory
        /// and loads again.
        /// </summary>
        void AdoptStoredFile()
        {
            lock (_sync)
            {
                _certificate = null;
                _licenseKey = null;
                _rememberedKey = null;
            }
            SetState(LoadFromCache());
        }

        /// <summary>
        /// Releases the seat of the certificate in use when that certificate lists
        /// fingerprints but was not issued for this computer. Best effort.
        /// </summary>
        void ReleaseStaleActivation(string key)
        {
            try
            {
                LicenseCertificate certificate = Certificate;
                string machineId = certificate == null ? null : certificate.MachineId;
                // A certificate without a machine id has no seat to release.
                if (string.IsNullOrEmpty(machineId)) return;

                var fingerprints = certificate.MachineFingerprints;
                // A certificate that lists no fingerprints is never released here. Only one that
                // lists fingerprints, none of them this computer's, is treated as stale.
                if (fingerprints == null || fingerprints.Count == 0) return;

                if (LicenseEvaluator.IsIssuedFor(certificate, _fingerprint())) return;

                _client.DeactivateMachine(key, machineId);
            }
            catch
            {
                // Best effort: the outcome does not change the licence state decided
                // afterwards.
            }
        }

        void AdoptWindowClosed()
        {
            // Only a usable state is moved, so an existing refusal is never overwritten by a
            // closed window.
            if (!IsUsableState(_state)) return;
            // The evaluation is cleared, so StateReason returns null for this closed window
            // instead of a reason left over from a load.
            lock (_sync) _evaluation = null;
            SetState(LicenseState.OfflineGraceExpired);
        }

        bool OfflineWindowHasClosed()
        {
            return LicenseEvaluator.OfflineWindowClosed(Certificate, _clock());
        }

        /// <summary>
        /// True when the certificate in use names this computer, the state is usable,
        /// and the certificate was issued less than <see cref="FreshFileAge"/> ago.
        /// </summary>
        bool StoredFileIsFresh(string fingerprint)
        {
            LicenseCertificate certificate = Certificate;
            return certificate != null
                   && certificate.IssuedUtc.HasValue
                   && IsUsableState(_state)
                   && LicenseEvaluator.IsIssuedFor(certificate, fingerprint)
                   && (_clock() - certificate.IssuedUtc.Value) is TimeSpan age
                   && age >= TimeSpan.Zero
                   && age < FreshFileAge;
        }

        void NoteUnrecognisedStatus(LicenseCertificate certificate)
        {
            string status = certificate.LicenseStatus;
            if (!string.IsNullOrEmpty(status) && !LicenseEvaluator.IsKnownStatus(status))
            {
                lock (_sync) _unrecognisedLicenseStatus = status;
            }
        }

        // ------------------------------------------------------------------
        // What a failed call probably was, in terms a customer can act on.
        // ------------------------------------------------------------------

        enum CallFailure
        {
            Unreachable,
            Busy,
            ProxyLogin,
            Intercepted,
            Refused
        }

        static CallFailure Classify(KeygenResult result)
        {
            if (!result.Reached) return CallFailure.Unreachable;
            // 402, 429 and every 5xx status count as the service being unavailable, not as a
            // refusal of the key.
            if (result.StatusCode == 402 || result.StatusCode == 429 || result.StatusCode >= 500)
                return CallFailure.Busy;
            if (result.StatusCode == 407) return CallFailure.ProxyLogin;

            // An answer that could not be read as the licensing server's is treated
            // as something on the network answering in its place, never as "your
            // key was not recognised".
            if (string.Equals(result.Code, "BAD_RESPONSE", StringComparison.Ordinal))
                return CallFailure.Intercepted;

            return CallFailure.Refused;
        }

        static bool IsServiceFailure(KeygenResult result)
        {
            // Everything except an explicit refusal counts as a service failure. Callers then keep
            // the current state instead of blocking.
            return Classify(result) != CallFailure.Refused;
        }

        static string DescribeFailedCall(KeygenResult result)
        {
            switch (Classify(result))
            {
                case CallFailure.Unreachable:
                    return "Could not reach the licensing server. Check your internet connection and try again.";
                case CallFailure.Busy:
                    return "The licensing server is busy or unavailable at the moment. Try again in a few minutes.";
                case CallFailure.ProxyLogin:
                    return "This network's proxy did not let " + ProductName + " through to the licensing server. "
                        + "Ask your IT team to allow https://api.keygen.sh, then try again.";
                case CallFailure.Intercepted:
                    return "Something on this network answered in place of the licensing server, such as a web "
                        + "filter or a sign-in page. Sign in to the network if it asks, or ask your IT team to "
                        + "allow https://api.keygen.sh.";
                default:
                    return "The licensing server turned the request away: " + result.Detail;
            }
        }

        static bool IsOverSeatCap(KeygenValidation validation)
        {
            // Both conditions must hold. A valid answer is never treated as over the cap, whatever
            // its code.
            return !validation.Valid
                && string.Equals(validation.Code, "TOO_MANY_MACHINES", StringComparison.OrdinalIgnoreCase);
        }

        static string DescribeUnusableStatus(string status)
        {
            switch ((status ?? string.Empty).ToUpperInvariant())
            {
                case "SUSPENDED":
                    return "That licence is suspended. Check your billing at " + AccountUrl + ".";
                case "BANNED":
                    return "That licence has been withdrawn. Email " + SupportAddress + ".";
                case "EXPIRED":
                    return "That licence has reached its end date. Email " + SupportAddress + " to renew it.";
                default:
                    return "That licence cannot be used (" + status + "). Email " + SupportAddress + ".";
            }
        }

        static LicenseOperationOutcome Failure(LicenseState state, string message)
        {
            return new LicenseOperationOutcome { Succeeded = false, State = state, Message = message };
        }

        static string StripWhitespace(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            var builder = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (!char.IsWhiteSpace(c)) builder.Append(c);
            }
            return builder.ToString();
        }

        static bool IsUsableState(LicenseState state)
        {
            // Only Active and Trial allow use. Every other state, including Unknown, blocks.
            return state == LicenseState.Active || state == LicenseState.Trial;
        }

        static LicenseState? ReadOverride(Func<string, string> readEnvironment)
        {
            try
            {
                string value = readEnvironment(StateOverrideVariable);
                // An unset or empty variable means there is no pin.
                if (string.IsNullOrEmpty(value)) return null;

                LicenseState parsed;
                // IsDefined rejects numeric text that parses but names no state, such as "42".
                if (Enum.TryParse(value.Trim(), ignoreCase: true, out parsed)
                    && Enum.IsDefined(typeof(LicenseState), parsed))
                    return parsed;
            }
            catch
            {
            }
            return null;
        }
    }
}
