/*
 * Draws a smoke trail with a LineRenderer. Point 0 is pinned to origin, and the other points drift
 * away along their own random directions. When play begins, OnUpdate builds two points. Every
 * updateTime seconds it then grows the line by one point up to pointCountMax, shifts points and
 * directions down one slot and gives slot 0 a fresh direction. LateUpdate moves each point along
 * its direction scaled by frame time. Alpha fades after fadeDelay, and once the trail is not
 * playing, or passes delay plus duration without looping, the GameObject is deactivated.
 */
using UnityEngine;

namespace Elnevel.VFX
{
    [RequireComponent(typeof(LineRenderer))]
    public class SmokeTrail : VFXComponent
    {
        [SerializeField] Transform                  origin;
        [SerializeField] Vector3                    direction;
        [SerializeField] float                      rise = 0.4f; // The amount this trail should add to Y when spreading
        [SerializeField] float                      spread = 0.2f; // The random spread this trail should flare from
        [SerializeField] bool                       fades = true;
        [SerializeField] bool                       looping;
        [SerializeField] float                      fadeDelay;
        [SerializeField] float                      fadeDuration = 1.0f;

        /// <summary>
        /// Size of the points and directions arrays; the line never holds more positions than this.
        /// </summary>
        const int                                   pointCountMax = 10;
        int                                         pointCount = 2;
        const float                                 updateTime = 0.25f; // time to wait before next update
        /// <summary>
        /// Texture offset span scrolled per update period once the line is full; OnInitialize sets
        /// it to 0.1.
        /// </summary>
        float                                       segment; // segment length            
        float                                       updateTimer;
        /// <summary>
        /// Set by OnPlay so the next update rebuilds the starting two points instead of continuing
        /// the old line.
        /// </summary>
        bool                                        build = true;
        Vector2                                     startTextureOffset;
        Vector2                                     textureOffset;
        Vector3                                     nextPoint;
        Vector3                                     spreadDelta;
        Vector3[]                                   points;
        Vector3[]                                   directions;
        Color                                       c1;
        Color                                       c2;
        Material                                    mat;
        MaterialPropertyBlock                       block;
        LineRenderer                                lr;

        // ========================================================================================
        //  INITIALIZATION
        // ========================================================================================
        protected override void OnInitialize()
        {
            if(origin == null)
            {
                origin = tr;
            }

            // Cache components and materials
            lr = GetComponent<LineRenderer>();
            // Reading material gives this renderer its own material instance, so the offset
            // changes below don't touch the shared material.
            mat = lr.material;

            // Create a points array
            points = new Vector3[pointCountMax];
            directions = new Vector3[pointCountMax];

            // Get the starting texture offset
            textureOffset = mat.mainTextureOffset;
            startTextureOffset = textureOffset;

            // Get the default line renderer colors
            c1 = lr.startColor;
            c2 = lr.endColor;
            segment = 0.1f;

            // Hide this renderer
            lr.enabled = false;
        }

        // ========================================================================================
        //  CONTROLS
        // ========================================================================================
        // Start the particle effect
        protected override void OnPlay()
        {
            // Reset texture offset
            textureOffset = startTextureOffset;
            mat.mainTextureOffset = textureOffset;

            // Reset colors
            c1.a = 1.0f;
            c2.a = 1.0f;

            // Enable the line renderer, set colors, timer
            lr.enabled = true;
            lr.startColor = c1;
            lr.endColor = c2;
            updateTimer = 0.0f;

            // Reset points count
            lr.positionCount = 0;

            // Re-build the trail if it was visible
            build = true;
            // Reactivates the object in case OnClear or the expiry branch of OnUpdate deactivated
            // it.
            gameObject.SetActive(true);
        }

        // Stop the effect immediately
        protected override void OnStop(VFXComponentStopFlags flags)
        {
            // Hide renderer
            lr.enabled = false;
            isPlaying = false;

            // Clear points if "StopAndClear"
            if((flags & VFXComponentStopFlags.StopAndClear) != 0)
            {
                // Reached for any flag value that contains the StopAndClear bit, not only the
                // exact value.
                lr.positionCount = 0;
            }
        }

        // Clear the effect rendering
        protected override void OnClear()
        {
            // A deactivated GameObject gets no LateUpdate either; OnPlay reactivates it.
            gameObject.SetActive(false);
            isPlaying = false;
        }

        // ========================================================================================
        //  UPDATE
        // ========================================================================================
        protected override void OnUpdate(float deltaTime)
        {
            // Does not call the base update. activeTimer advances by raw deltaTime without
            // playbackSpeed or speedModifier, and expiry is decided here rather than by the base.
            activeTimer += deltaTime;

            // Update rendering
            if(isPlaying && (looping || activeTimer < delay + duration))
            {
                if(activeTimer >= delay)
                {
                    // Build the trail if previously hidden
                    if(build)
                    {
                        pointCount = 2;
                        lr.positionCount = pointCount;

                        // Both starting points sit on the origin with separate random directions,
                        // so the line opens from zero length.
                        for(int i = 0; i < pointCount; i++)
                        {
                            nextPoint = GetTargetDirection();
                            directions[i] = nextPoint;
                            points[i] = GetOriginPoint();
                            lr.SetPosition(i, points[i]);
                        }

                        build = false;
                    }

                    // Update timer
                    updateTimer += deltaTime;

                    // Time to update!
                    if(updateTimer > updateTime)
                    {
                        // While growing, slot 0 is refreshed to the origin before the shift copies
                        // it into slot 1, so a new point starts at the origin. For example, at
                        // pointCount 2 to 3, slot 2 takes old slot 1 and slot 1 takes the origin.
                        if(pointCount < pointCountMax)
                        {
                            pointCount++;
                            lr.positionCount = pointCount;

                            // Insert position
                            nextPoint = GetTargetDirection();
                            directions[0] = nextPoint;
                            points[0] = GetOriginPoint();
                            lr.SetPosition(0, points[0]);
                        }

                        // Shift array
                        for(int i = pointCount - 1; i > 0; i--)
                        {
                            // Shifting from the end down moves every point one slot further along
                            // the line. When the line is full, the oldest point in slot pointCount
                            // - 1 is overwritten.
                            nextPoint = points[i - 1];
                            points[i] = nextPoint;
                            nextPoint = directions[i - 1];
                            directions[i] = nextPoint;
                        }

                        // Insert new direction
                        nextPoint = GetTargetDirection();
                        // Slot 0 gets a new direction after the shift; the timer is then set to
                        // zero, dropping any time past updateTime.
                        directions[0] = nextPoint;

                        // Reset timer
                        updateTimer -= updateTimer;
                    }

                    // Update offset
                    if(pointCount >= pointCountMax)
                    {
                        // Once the line is full, the texture scrolls one segment per update
                        // period, so halfway through updateTime the x offset is 0.05.
                        textureOffset.x = segment * (updateTimer / updateTime);
                        mat.mainTextureOffset = textureOffset;
                    }
                }

                // Handle fade
                if(fades)
                {
                    if(activeTimer >= fadeDelay)
                    {
                        // Fade colors
                        if(fadeDuration > 0)
                        {
                            // Alpha falls linearly over fadeDuration, starting at fadeDelay
                            // measured from play rather than from the end of delay. With fadeDelay
                            // 1 and fadeDuration 2, at activeTimer 2 both ends are at alpha 0.5.
                            float p = (activeTimer - fadeDelay) / fadeDuration;
                            c1.a = 1.0f - p;
                            c2.a = 1.0f - p;
                        }
                        else
                        {
                            // A zero or negative fadeDuration hides the trail as soon as fadeDelay
                            // is reached.
                            c1.a = 0.0f;
                            c2.a = 0.0f;
                        }

                        lr.startColor = c1;
                        lr.endColor = c2;
                    }
                }

            }
            // Hide effect
            else
            {
                if(gameObject.activeSelf)
                {
                    gameObject.SetActive(false);
                    isPlaying = false;
                }
            }
        }

        /// <summary>
        /// Moves the points with Time.deltaTime rather than the deltaTime passed to OnUpdate, under
        /// the same play, expiry and delay checks.
        /// </summary>
        private void LateUpdate()
        {
            if(isPlaying)
            {
                if(looping || activeTimer < delay + duration)
                {
                    if(activeTimer >= delay)
                    {
                        float d = Time.deltaTime;

                        // Move points along their directions
                        for(int i = 1; i < pointCount; i++)
                        {
                            // Slot 0 is skipped because it is pinned to the origin below.
                            // Directions are units per second, so a direction of (0,0.4,1) moves a
                            // point 0.4 up and 1 forward each second.
                            nextPoint = points[i];
                            nextPoint += directions[i] * d;
                            points[i] = nextPoint;

                            // Update line renderer
                            if(lr.positionCount > i)
                            {
                                // After OnPlay the renderer has no positions until the next build
                                // while pointCount still holds the old length, so this check skips
                                // slots the renderer doesn't have.
                                lr.SetPosition(i, points[i]);
                            }
                        }

                        // Always update origin
                        if(points.Length > 0 && lr.positionCount > 0)
                        {
                            points[0] = GetOriginPoint();
                            lr.SetPosition(0, points[0]);
                        }
                    }
                }
            }
        }

        private Vector3 GetOriginPoint()
        {
            return origin.position;
        }

        /// <summary>
        /// Returns a world-space velocity: direction rotated by origin, plus a random offset of
        /// length spread, plus rise on y. With an unrotated origin, direction (0,0,1), spread 0.2
        /// and rise 0.4, the result is (0,0.4,1) moved by 0.2 in a random direction.
        /// </summary>
        private Vector3 GetTargetDirection()
        {
            // Set spread delta
            spreadDelta.x = MathHelper.RandomFloat(-1, 1);
            spreadDelta.y = MathHelper.RandomFloat(-1, 1);
            spreadDelta.z = MathHelper.RandomFloat(-1, 1);
            spreadDelta.Normalize();
            spreadDelta *= spread;

            Vector3 d = origin.TransformDirection(direction);
            d += spreadDelta;
            d.y += rise;
            return d;
        }
    }
}
