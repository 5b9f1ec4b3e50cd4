/*
 * Implements a lock opened by setting a row of CombinationDial objects to a stored code, with an
 * optional trap code that also opens it, an attempt counter that can reset or scramble the dials,
 * and a lockout timer that blocks unlocking and dial turns. OnInitialize claims each dial, turns
 * startCode, code and trapCode into per-dial digits by reading their decimal text one character at
 * a time, and registers the lock for saving. Every dial change calls OnChangeDial, which passes
 * IsLocked to the LockEntity base; TryUnlock fails while locked outside the trap configuration,
 * and each failure goes to OnUnlockFail. Saves hold each dial's index, the trapped flag, the
 * attempt count and the remaining lockout.
 */
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.World
{
    public class CombinationLock : LockEntity, ISaveComponent
    {
        /// <summary>
        /// Dial order matches digit order: dial 0 takes the leading digit of each code.
        /// </summary>
        [SerializeField] private CombinationDial[] dials = null;

        /// <summary>
        /// Read digit by digit, e.g. 305 with three dials sets them to 3, 0 and 5; as an int it
        /// cannot hold leading zeros.
        /// </summary>
        [SerializeField] private int startCode = 0;
        [SerializeField] private int code = 0;
        [SerializeField] private bool startTrapped = false;
        /// <summary>
        /// Only read when startTrapped is set.
        /// </summary>
        [SerializeField] private int trapCode = 0;

        /// <summary>
        /// Failed attempts before the dials reset; zero turns resets off.
        /// </summary>
        [SerializeField] private int resetAttempts = 0;
        /// <summary>
        /// Stagger between dials during a reset: dial i waits i times this many seconds.
        /// </summary>
        [SerializeField] private float dialResetDelay = 0.0f;

        /// <summary>
        /// Seconds during which TryUnlock and dial turns are refused after a reset.
        /// </summary>
        [SerializeField] private float resetLockoutTime = 0.0f;

        [SerializeField] private bool scrambleOnReset = false;

        /// <summary>
        /// Checked by each dial in CanTurn.
        /// </summary>
        public bool InLockoutTime => lockoutTimer > 0.0f;

        private int DialCount { get; set; }

        private bool isTrapped = false;
        private int[] codeArray;
        private int[] trapCodeArray;
        private int attemptCount = 0;
        private float lockoutTimer = 0.0f;

        private struct StateData
        {
            /// <summary>
            /// Holds each dial's current index, not the configured code.
            /// </summary>
            public int[] code;
            public bool trapped;
            public int attempts;
            public float lockoutTimer;
        }

        private const string loadId = "combination";
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 1);

        /// <summary>
        /// True when any dial, the trapped flag, the attempt count or the lockout differs from its
        /// initial value.
        /// </summary>
        public bool ShouldSave
        {
            get
            {
                // Check each dial for value changes
                if (dials.Length > 0)
                {
                    for (int i = 0; i < dials.Length; i++)
                    {
                        if (dials[i].HasChanged) { return true; }
                    }
                }

                // Check trapped state
                if (startTrapped != isTrapped) { return true; }

                // Check attempts
                if (attemptCount > 0) { return true; }

                // Check lockout timer
                if (lockoutTimer > 0.0f) { return true; }

                return false;
            }
        }

        public string LoadID => loadId;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public object SaveData()
        {
            // Sized to the dial count; LoadData indexes it by dials.Length, so the saved count and
            // the scene's dial count must match.
            var data = new StateData
            {
                code = new int[dials.Length],
                trapped = isTrapped,
                attempts = attemptCount,
                lockoutTimer = lockoutTimer
            };

            int count = dials.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    data.code[i] = GetDial(i).TurnIndex;
                }
            }

            return data;
        }

        public void LoadData(object dataIn)
        {
            // Initializing first applies startCode and sets ownership, so the saved indices below
            // overwrite the start values.
            TryInitialize();

            var data = (StateData)dataIn;

            // Apply code by instantly setting dial turn index
            if (dials.Length > 0)
            {
                for (int i = 0; i < dials.Length; i++)
                {
                    // Instant and silent; each changed dial still calls OnChangeDial, so the lock
                    // state is refreshed.
                    dials[i].SetTurnIndex(data.code[i], 0.0f, gameObject, true, false);
                }
            }

            SetTrapped(data.trapped);
            attemptCount = data.attempts;
            lockoutTimer = data.lockoutTimer;
            // The entity must be awake for OnUpdate to keep counting down a restored lockout.
            if (lockoutTimer > 0.0f)
            {
                Wake();
            }
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            DialCount = dials.Length;

            codeArray = new int[DialCount];

            for (int i = 0; i < DialCount; i++)
            {
                // Ownership is set before the start values so each dial reports its changes to
                // this lock.
                dials[i].SetOwner(this);
            }

            string textValue = startCode.ToString();
            int textLength = textValue.Length;
            // Only the first min(digits, dials) positions are used; extra digits are ignored and
            // extra dials keep their current value.
            int count = Mathf.Min(textLength, DialCount);

            if (textLength > 0 && count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var dial = dials[i];
                    // Each character is parsed as a single digit.
                    var codeNumber = int.Parse(textValue.Substring(i, 1));
                    dial.SetTurnIndex(codeNumber, 0.0f, gameObject, true, false);
                }
            }

            textValue = code.ToString();
            textLength = textValue.Length;
            // Dials beyond the digit count keep 0 in codeArray, so code 12 on three dials needs
            // the third dial at 0.
            count = Mathf.Min(textLength, DialCount);

            if (textLength > 0 && count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var codeNumber = int.Parse(textValue.Substring(i, 1));
                    codeArray[i] = codeNumber;
                }
            }

            // trapCodeArray is created and isTrapped set only here, when startTrapped is set.
            if (startTrapped)
            {
                trapCodeArray = new int[DialCount];
                textValue = trapCode.ToString();
                textLength = textValue.Length;
                count = Mathf.Min(textLength, DialCount);

                if (textLength > 0 && count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        var codeNumber = int.Parse(textValue.Substring(i, 1));
                        trapCodeArray[i] = codeNumber;
                    }

                    isTrapped = startTrapped;
                }
            }

            // Handle setup comes from the LockEntity base and runs after the start values are
            // applied.
            InitializeHandles();

            SaveLoadManager.AddSaveComponent(this, this);
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (lockoutTimer > 0.0f)
            {
                lockoutTimer -= deltaTime;
            }
        }

        protected override bool ShouldSleep()
        {
            if (lockoutTimer > 0.0f)
            {
                return false;
            }

            return true;
        }

        public void SetTrapped(bool enabled)
        {
            isTrapped = enabled;
        }

        private CombinationDial GetDial(int index)
        {
            TryInitialize();

            index = Mathf.Clamp(index, 0, dials.Length);
            return dials[index];
        }

        private int GetCodeNumber(int index)
        {
            TryInitialize();

            index = Mathf.Clamp(index, 0, codeArray.Length);
            return codeArray[index];
        }

        private int GetTrapCodeNumber(int index)
        {
            index = Mathf.Clamp(index, 0, trapCodeArray.Length);
            return trapCodeArray[index];
        }

        /// <summary>
        /// Returns false during lockout without counting an attempt; it succeeds when the dials
        /// match the code or the trap code.
        /// </summary>
        public bool TryUnlock(GameObject instigator)
        {
            bool isSuccess = false;

            if (lockoutTimer > 0.0f)
            {
                return isSuccess;
            }

            if (IsLocked() && !InTrapConfiguration())
            {
                // A failure jiggles the handle and counts toward resetAttempts.
                OnUnlockFail(instigator, true);
                isSuccess = false;
            }
            else
            {
                isSuccess = true;
            }

            return isSuccess;
        }

        /// <summary>
        /// With resetAttempts 3, the third failure resets the dials, clears the counter and starts
        /// the lockout.
        /// </summary>
        protected override void OnUnlockFail(GameObject instigator, bool playSound)
        {
            PlayHandleAnimation(handleJiggleAnimId, instigator);

            // Add to attempt count
            attemptCount++;

            // Reset values when counter gets high enough
            if (resetAttempts > 0 && attemptCount >= resetAttempts)
            {
                var dialDelay = dialResetDelay;
                // Stays 0 unless scrambling, so dials reset to index 0, which SetTurnIndex clamps
                // up to each dial's minimum.
                int value = 0;

                if (DialCount > 0)
                {
                    CombinationDial dial;

                    for (int i = 0; i < DialCount; i++)
                    {
                        dial = GetDial(i);

                        if (scrambleOnReset)
                        {
                            // A random value within this dial's own limits.
                            value = MathHelper.RandomInt(dial.MinValue, dial.MaxValue, true);
                        }

                        // Animated with sound, staggered by index: with a delay of 0.2 the three
                        // dials start after 0, 0.2 and 0.4 seconds. SetTurnIndex skips CanTurn, so
                        // the reset runs even during a move.
                        GetDial(i).SetTurnIndex(value, dialDelay * i, instigator, false, true);
                    }
                }

                attemptCount = 0;
                // The lockout begins at once, and Wake keeps OnUpdate counting it down.
                lockoutTimer = resetLockoutTime;
                Wake();
            }
        }

        /// <summary>
        /// Locked when any dial differs from its code digit; with no dials or no code digits the
        /// lock reads as unlocked.
        /// </summary>
        public bool IsLocked()
        {
            TryInitialize();

            if (codeArray.Length > 0 && DialCount > 0)
            {
                for (int i = 0; i < DialCount; i++)
                {
                    var dials = GetDial(i);
                    if (dials.TurnIndex != GetCodeNumber(i))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only when trapped and every dial matches its trap digit.
        /// </summary>
        public bool InTrapConfiguration()
        {
            TryInitialize();

            if (isTrapped)
            {
                if (trapCodeArray.Length > 0 && DialCount > 0)
                {
                    for (int i = 0; i < DialCount; i++)
                    {
                        var dials = GetDial(i);
                        if (dials.TurnIndex != GetTrapCodeNumber(i))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Called by a dial after each value change; it passes the current locked state to the
        /// base.
        /// </summary>
        public void OnChangeDial(CombinationDial dial)
        {
            OnChangeLockState(IsLocked());
        }

        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
