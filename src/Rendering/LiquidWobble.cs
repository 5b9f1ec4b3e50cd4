/*
 * Animates a liquid shader's wobble from the object's own motion and plays a sound when the
 * container flips over. Awake caches the transform, renderer, property block and sound source, and
 * Start seeds the tilt and writes the initial fill size. Each Update decays the current wobble,
 * sets fill size from tilt, writes wobble and fill size into the renderer's property block, and
 * then turns this frame's movement and rotation into new wobble impulses. The last position,
 * rotation and tilt are stored at the end so the next frame can measure change against them.
 */
using UnityEngine;
using Elnevel.Sound;

namespace Elnevel.Rendering
{
    public class LiquidWobble : MonoBehaviour
    {
        [SerializeField] private Vector3 fillSize = Vector3.one;
        [SerializeField] private float wobbleRange = 0.03f;
        [SerializeField] private float wobbleAngleRange = 0.2f;
        [SerializeField] private float wobbleSpeed = 1f;
        [SerializeField] private float wobbleRecovery = 1f;

        [SerializeField] private SoundAsset rotateSound;
        [SerializeField] private float rotateSoundCooldown;

        private Renderer r;
        private MaterialPropertyBlock block;
        private Transform tr;

        private float fillSizeY;
        private float wobbleTimer;
        private float rotateSoundTimer;
        private float lastAngle;

        private Vector2 wobbleAmount;
        private Vector2 wobbleDelta;

        private Vector3 velocity;
        private Vector3 angularVelocity;

        private Vector3 lastPosition;
        private Vector3 lastRotation;

        private SoundSource soundSource;

        //+====================================================================+
        // Statics
        //+====================================================================+

        private static int wobbleXPropId = Shader.PropertyToID("_WobbleX");
        /// <summary>
        /// Receives wobbleAmount.y, the wobble driven by movement along Z and rotation around X.
        /// </summary>
        private static int wobbleZPropId = Shader.PropertyToID("_WobbleY");
        private static int fillSizePropId = Shader.PropertyToID("_FillSize");
        private static int fillAmountPropId = Shader.PropertyToID("_FillAmount");

        //+====================================================================+
        // Functions
        //+====================================================================+

        private void Awake()
        {
            tr = this.GetComponent<Transform>();
            r = this.GetComponent<Renderer>();
            block = new MaterialPropertyBlock();
            soundSource = this.GetComponent<SoundSource>();
        }

        private void Start()
        {
            // Dot of local up with world up: 1 upright, 0 on its side, -1 upside down; seeded so
            // the first flip test compares against the real orientation.
            lastAngle = Vector3.Dot(tr.up, Vector3.up);
            fillSizeY = fillSize.y;
            if (r)
            {
                r.GetPropertyBlock(block);
                block.SetFloat(fillSizePropId, fillSizeY);
                r.SetPropertyBlock(block);
            }
        }

        private void Update()
        {
            // The early return also skips storing last position, rotation and tilt, so those keep
            // their values from before the pause.
            if (GameManager.IsPaused ||
                !r)
            {
                return;
            }
            float delta = Time.deltaTime;
            wobbleTimer += delta;
            // Eases wobble toward zero each frame; if delta * wobbleRecovery reaches 1 the wobble
            // is zeroed in one step.
            wobbleDelta.x = Mathf.Lerp(wobbleDelta.x, 0f, delta * wobbleRecovery);
            wobbleDelta.y = Mathf.Lerp(wobbleDelta.y, 0f, delta * wobbleRecovery);
            float angle = Vector3.Dot(tr.up, Vector3.up);
            float angleAbs = Mathf.Abs(angle);
            // Upright or upside down uses fillSize.y and lying flat uses fillSize.x; with fillSize
            // (0.5, 1) and a tilt of 0.5 the result is 0.75.
            fillSizeY = Mathf.Lerp(fillSize.x, fillSize.y, angleAbs);
            r.GetPropertyBlock(block);
            // Reads whatever fill amount the renderer's property block currently holds; X wobble
            // scales with it, so an empty fill gives no X wobble.
            float fillAmount = block.GetFloat(fillAmountPropId);
            // wobbleSpeed is in cycles per second of the accumulated timer.
            float omega = 2.0f * Mathf.PI * wobbleSpeed * wobbleTimer;
            wobbleAmount.x = wobbleDelta.x * Mathf.Sin(omega) * fillAmount;
            // Y wobble keeps at least 10% strength at low fill and shrinks with the ratio of
            // current to upright fill size.
            wobbleAmount.y = wobbleDelta.y * Mathf.Sin(omega) * Mathf.Max(fillAmount, 0.1f) * (fillSizeY / fillSize.y);
            block.SetFloat(wobbleXPropId, wobbleAmount.x);
            block.SetFloat(wobbleZPropId, wobbleAmount.y);
            block.SetFloat(fillSizePropId, fillSizeY);
            r.SetPropertyBlock(block);
            // Previous minus current position gives velocity opposite to motion; the max guards
            // against a zero frame time.
            velocity = (lastPosition - tr.position) / Mathf.Max(delta, 0.0001f);
            // Raw per-frame Euler difference in degrees, not divided by frame time.
            angularVelocity = lastRotation - tr.rotation.eulerAngles;
            // Each frame's impulse is clamped to plus or minus wobbleRange; with wobbleRange 0.03
            // and velocity.x 2 the impulse 0.06 is clamped to 0.03.
            wobbleDelta.x += Mathf.Clamp((velocity.x + (angularVelocity.z * wobbleAngleRange)) * wobbleRange,
                -wobbleRange, wobbleRange);
            wobbleDelta.y += Mathf.Clamp((velocity.z + (angularVelocity.x * wobbleAngleRange)) * wobbleRange,
                -wobbleRange, wobbleRange);
            if (rotateSoundTimer > 0f)
            {
                rotateSoundTimer -= delta;
            }
            if (rotateSoundTimer <= 0f &&
                rotateSound)
            {
                // Fires only when the tilt changes sign between frames, that is when the container
                // crosses horizontal; a frame with tilt exactly 0 on either side does not count.
                if (lastAngle > 0f && angle < 0f ||
                    lastAngle < 0f && angle > 0f)
                {
                    soundSource.Play(rotateSound);
                    // Cooldown counts down only while positive, so another flip can play the sound
                    // once it reaches zero.
                    rotateSoundTimer = rotateSoundCooldown;
                }
            }
            lastPosition = tr.position;
            lastRotation = tr.rotation.eulerAngles;
            lastAngle = angle;
        }
    }
}
