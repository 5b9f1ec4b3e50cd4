/*
 * Animates a luggage case's shelf through opening, closing and flipping. Each motion starts from a
 * public method that stores a completion callback and wakes the component, and OnUpdate advances
 * whichever motions are active. Opening slides from the current pose to openOffset in the case's
 * space while turning toward a face target, then records openRotation as the base pose for flips.
 * Rotate spins about rotationAxis for 1/rotationSpeed seconds and then snaps to openRotation plus
 * the flip angle. Closing slides back to the local pose captured in OnInitialize. An even face
 * state means a 180 degree turn about X, and an odd one means none.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    public class LuggageCaseShelf : GameLoopComponent
    {
        [SerializeField]
        private LuggageCase luggageCase;

        [SerializeField]
        private SoundSource soundSource;

        [Header("Open")]

        [SerializeField]
        private float openDelay;

        [SerializeField]
        private float openSpeed = 1.0f;

        /// <summary>
        /// Multiplies the open speed at each point of progress; the default flat curve at 1 keeps
        /// the speed constant.
        /// </summary>
        [SerializeField]
        private AnimationCurve openSpeedCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);

        [SerializeField]
        private Vector3 openOffset;

        [Header("Close")]

        [SerializeField]
        private float closeDelay;

        [SerializeField]
        private float closeSpeed = 1.0f;

        [SerializeField]
        private AnimationCurve closeSpeedCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);

        [Header("Rotation")]

        [SerializeField]
        private float rotationSpeed = 1.0f;

        /// <summary>
        /// Degrees turned over one full flip.
        /// </summary>
        [SerializeField]
        private float rotationAmount = 180.0f;

        [SerializeField]
        private Vector3 rotationAxis = new Vector3(1.0f, 0.0f, 0.0f);

        [SerializeField]
        private SoundAsset rotationSound;

        private bool isOpening;

        private bool isClosing;

        private float animationTimer;

        private float rotationTimer;

        private float rotationAngle;
        
        /// <summary>
        /// Only its parity is read: even selects a 180 degree flip angle, odd selects 0.
        /// </summary>
        private int faceState = 1;

        private int rotationDirection;

        /// <summary>
        /// Captured in OnInitialize and used as the pose to return to when closing.
        /// </summary>
        private Vector3 startPosition;

        private Vector3 targetPosition;

        private Vector3 lastPosition;

        private Vector3 localScale;

        private Quaternion startRotation;

        private Quaternion targetRotation;

        /// <summary>
        /// The open pose with the flip removed: for an even face state the 180 degree turn already
        /// applied while opening is turned another 180 degrees, back to 0, so adding rotationAngle
        /// later gives the right face.
        /// </summary>
        private Quaternion openRotation;

        private Quaternion lastRotation;

        private Transform faceTarget;

        private System.Action OnOpenComplete;

        private System.Action OnCloseComplete;

        private System.Action OnRotationComplete;

        public bool IsAnimating => isOpening || isClosing;

        public bool IsRotating { get; private set; }

        /// <summary>
        /// Keeps only the height of openOffset, so an offset of (0.2, 1.5, 0.3) gives (0, 1.5, 0).
        /// </summary>
        public Vector3 ViewTarget
        {
            get
            {
                var center = openOffset;
                center.x = 0.0f;
                center.z = 0.0f;
                return center;
            }
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            startPosition = tr.localPosition;
            startRotation = tr.localRotation;
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (isOpening)
            {
                UpdateOpen(deltaTime);
            }
            if (isClosing)
            {
                UpdateClose(deltaTime);
            }
            // Each frame turns rotationAmount * rotationSpeed * deltaTime degrees, and the timer
            // reaches 1 after 1/rotationSpeed seconds. With speed 2 and amount 180, that is 0.5
            // seconds at 360 degrees per second.
            if (IsRotating)
            {
                rotationTimer += deltaTime * rotationSpeed;
                if (rotationTimer < 1.0f)
                {
                    float direction = rotationDirection > 0 ? 1.0f : -1.0f;
                    tr.Rotate(rotationAxis * direction * deltaTime * (rotationAmount / (1.0f / rotationSpeed)));
                }
                else
                {
                    // Snaps to the exact pose, because frame steps do not sum to exactly
                    // rotationAmount.
                    tr.localRotation = openRotation * Quaternion.Euler(rotationAngle, 0.0f, 0.0f);
                    IsRotating = false;
                    rotationTimer = 0.0f;
                    // The flag and timer are reset before the callback, so a callback that starts
                    // another Rotate is not undone.
                    OnRotationComplete?.Invoke();
                }
            }
        }

        protected override bool ShouldSleep()
        {
            if (isOpening || isClosing)
            {
                return false;
            }

            if (IsRotating)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The flip angle is fixed here for the whole open. lastPosition is stored in local space,
        /// while lastRotation is a world rotation to match the world-space blend in UpdateOpen.
        /// </summary>
        public void Open(Transform faceTarget, int faceState, System.Action OnComplete)
        {
            this.faceState = faceState;
            this.faceTarget = faceTarget;
            rotationAngle = faceState % 2 == 0 ? 180.0f : 0.0f;
            lastPosition = tr.localPosition;
            lastRotation = tr.rotation;
            OnOpenComplete = OnComplete;
            isOpening = true;
            animationTimer = 0.0f;
            Wake();
        }

        /// <summary>
        /// The delay runs in plain time. After it, the timer grows by deltaTime * openSpeed *
        /// curve(progress), and t runs from 0 to 1. The target is computed again every frame, so it
        /// follows both the case and the face target.
        /// </summary>
        private void UpdateOpen(float deltaTime)
        {
            if (animationTimer < openDelay)
            {
                animationTimer += deltaTime;
            }
            else
            {
                animationTimer += deltaTime * openSpeed * openSpeedCurve.Evaluate(animationTimer - openDelay);
                float t = animationTimer - openDelay;
                // Target open.
                targetPosition = luggageCase.Transform.TransformPoint(openOffset);
                // Slide animation.
                Vector3 localPos;
                Quaternion localRot;

                Quaternion rot = Quaternion.Euler(rotationAngle, 0.0f, 0.0f);

                Vector3 lookDir;
                // Only the vertical gap to the face target is kept; it tilts the case's forward
                // before the 90 degree turn about X and the flip are applied.
                lookDir = faceTarget.position - tr.position;
                lookDir.x = 0.0f;
                lookDir.z = 0.0f;
                targetRotation = Quaternion.LookRotation(luggageCase.Transform.forward + lookDir) * Quaternion.Euler(90.0f, 0.0f, 0.0f);
                targetRotation *= rot;

                if (t < 1.0f)
                {
                    // The stored local start is scaled by the parent's scale and then placed
                    // through the case's transform to get the world point the slide starts from.
                    Vector3 scale = tr.parent.localScale;
                    Vector3 pos = lastPosition;
                    pos.x *= scale.x;
                    pos.y *= scale.y;
                    pos.z *= scale.z;
                    localPos = Vector3.Lerp(luggageCase.Transform.TransformPoint(pos), targetPosition, t);
                    localRot = Quaternion.Lerp(lastRotation, targetRotation, t);
                }
                else
                {
                    localPos = targetPosition;
                    localRot = targetRotation;
                    isOpening = false;
                    tr.SetPositionAndRotation(localPos, localRot);
                    // Called after the final pose is set, so OnOpened reads the finished local
                    // rotation.
                    OnOpened();
                }
                tr.SetPositionAndRotation(localPos, localRot);
            }
        }

        private void OnOpened()
        {
            openRotation = tr.localRotation;

            if (faceState % 2 == 0)
            {
                openRotation *= Quaternion.Euler(180.0f, 0.0f, 0.0f);
            }

            OnOpenComplete?.Invoke();
        }

        /// <summary>
        /// The closing rotation keeps the current face by adding the same flip angle to the start
        /// rotation.
        /// </summary>
        public void Close(System.Action OnComplete)
        {
            lastPosition = tr.localPosition;
            lastRotation = tr.localRotation;
            targetRotation = startRotation * Quaternion.Euler(rotationAngle, 0.0f, 0.0f);
            OnCloseComplete = OnComplete;
            isClosing = true;
            animationTimer = 0.0f;
            Wake();
        }

        private void UpdateClose(float deltaTime)
        {
            if (animationTimer < closeDelay)
            {
                animationTimer += deltaTime;
            }
            else
            {
                // Same timing scheme as UpdateOpen, using the close delay, speed and curve.
                animationTimer += deltaTime * closeSpeed * closeSpeedCurve.Evaluate(animationTimer - closeDelay);
                float t = animationTimer - closeDelay;
                Vector3 localPos;
                Quaternion localRot;
                Vector3 scale = tr.parent.localScale;
                targetPosition = luggageCase.Transform.TransformPoint(new Vector3(startPosition.x * scale.x, startPosition.y * scale.y, startPosition.z * scale.z));
                if (t < 1.0f)
                {
                    localPos = Vector3.Lerp(luggageCase.Transform.TransformPoint(new Vector3(lastPosition.x * scale.x, lastPosition.y * scale.y, lastPosition.z * scale.z)), targetPosition, t);
                    localRot = Quaternion.Lerp(lastRotation, targetRotation, t);
                }
                else
                {
                    localPos = targetPosition;
                    localRot = targetRotation;
                    isClosing = false;
                    OnCloseComplete?.Invoke();
                }
                tr.position = localPos;
                tr.localRotation = localRot;
            }
        }

        /// <summary>
        /// rotationTimer is not reset here; it is cleared only when a rotation finishes. The
        /// rotation sound plays only when both a source and an asset are set.
        /// </summary>
        public void Rotate(int direction, int faceState, System.Action OnComplete)
        {
            this.faceState = faceState;
            rotationAngle = faceState % 2 == 0 ? 180.0f : 0.0f; 
            rotationDirection = direction;
            IsRotating = true;
            OnRotationComplete = OnComplete;
            Wake();
            if (soundSource && rotationSound)
            {
                soundSource.Play(rotationSound);
            }
        }
    }
}
