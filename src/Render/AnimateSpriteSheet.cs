/*
 * Plays a flipbook from a grid texture by changing the main texture's scale and offset on a
 * per-object material copy. Awake makes that copy and sets the scale to one cell. Play, Stop,
 * Pause and UnPause only set flags and the frame counter. Update advances one cell every
 * 1/framesPerSecond seconds and calls SetSpriteIndex to move the offset. Frames are numbered row
 * by row, starting from the top-left cell.
 */
using UnityEngine;
using UnityEngine.UI;


namespace Elnevel.Render
{
    public class AnimateSpriteSheet : MonoBehaviour
    {
        public int columns = 1;
        public int rows = 1;
        public float framesPerSecond = 1;
        public bool playOnStart;
        public bool looping;
        public bool reversed;
        /// <summary>
        /// -1 means no explicit start frame; Play handles it differently when playing reversed.
        /// </summary>
        public int startIndex = -1;

        private const string mainTexKeyword = "_MainTex";
        private bool isPlaying;
        private bool isPaused;
        private int currentIndex = 0;
        private float frameTimer = 0f;
        private Renderer rend;
        private Image img;
        private Material mat;

        private void Awake()
        {
            rend = GetComponent<Renderer>();

            if(rend)
            {
                // Copies the material so offset changes don't reach other objects sharing the
                // original. If the object also has an Image, the Image's copy made below becomes
                // the animated material.
                mat = new Material(rend.sharedMaterial);
                rend.sharedMaterial = mat;
            }
            
            img = GetComponent<Image>();

            if(img)
            {
                mat = new Material(img.material);
                img.material = mat;
            }

            // The scale shows exactly one cell; with 4 columns and 2 rows it is (0.25, 0.5).
            var atlasSize = new Vector2(1.0f / columns, 1.0f / rows);
            mat.SetTextureScale(mainTexKeyword, atlasSize);
        }

        private void Start()
        {
            currentIndex = startIndex;
            if (playOnStart)
            {
                Play();
            }
        }

        // Update is called once per frame
        void Update()
        {
            if(isPlaying && !isPaused)
            {
                frameTimer += Time.deltaTime;

                // Only one frame advances per update, however much time has passed, and the timer
                // resets to zero instead of carrying the remainder over.
                if(frameTimer >= (1.0f / framesPerSecond))
                {
                    frameTimer = frameTimer - frameTimer;

                    if (reversed)
                    {
                        currentIndex--;
                    }
                    else
                    {
                        currentIndex++;
                    }
                    
                    SetSpriteIndex(currentIndex);
                    
                    // The end check runs after the frame is shown, so the final frame is displayed
                    // before the animation loops or stops.
                    if((reversed && currentIndex <= 0) || (!reversed && currentIndex >= rows * columns - 1))
                    {
                        if(looping)
                        {
                            // Sets the counter one step outside the range so the next step lands
                            // on the first frame again: index 0 going forward, the last index
                            // going backward.
                            currentIndex = reversed ? rows * columns : -1;
                        }
                        else
                        {
                            isPlaying = false;
                        }
                    }
                }
            }
        }

        public void Play()
        {
            isPlaying = true;
            
            if (startIndex == -1 && reversed)
            {
                // One past the last frame, so the first reversed step in Update decrements onto
                // the last frame.
                currentIndex = rows * columns;
            }
            else
            {
                currentIndex = startIndex;
            }
            
            SetSpriteIndex(currentIndex);
            frameTimer = 0f;
        }

        public void Stop()
        {
            if(isPlaying)
            {
                isPlaying = false;
                isPaused = false;
                // Only the counter resets; the material keeps the current frame's offset until
                // SetSpriteIndex is called again.
                currentIndex = startIndex;
                frameTimer = 0f;
            }
        }

        public void Pause()
        {
            if(isPlaying && !isPaused)
            {
                isPaused = true;
            }
        }

        public void UnPause()
        {
            if(isPlaying && isPaused)
            {
                isPaused = false;
            }
        }

        public void SetSpriteIndex(int index)
        {
            currentIndex = index;

            // Example with 4 columns and 2 rows at index 5: column 1, row 1, offset (0.25, 1 - 0.5
            // - 0.5 = 0). The 1 - cell height term puts row 0 at the top, because texture offsets
            // count upward from the bottom; index 0 gives (0, 0.5).
            float widthCoord = (float)(index % columns);
            float heightCoord = (float)(index / columns);

            Vector2 atlasSize = new Vector2(1.0f / columns, 1.0f / rows);
            Vector2 offset = new Vector2(widthCoord * atlasSize.x, 1 - atlasSize.y - heightCoord * atlasSize.y);

            mat.SetTextureOffset(mainTexKeyword, offset);
        }
    }
}
