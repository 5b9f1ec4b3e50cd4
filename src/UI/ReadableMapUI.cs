/*
 * Shows a map readable and, when the map belongs to a set, a side panel with one button for each
 * collected map in that set. SetReadableTarget rebuilds the buttons and maps each one to its
 * MapConfig, then shows the target map. Button clicks and the movement keys both go through
 * ShowMap, which either swaps the sprite at once or starts a transition. During a transition,
 * Update blends the outgoing map (the ghost image) with the incoming one along a curve over
 * transitionTime. ShowMap turns down new maps until the transition ends. shownMap holds the
 * displayed map and decides which button is selected.
 */
using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.Input;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class ReadableMapUI : ReadableUI
    {
        /// <summary>
        /// Up means the target button sits at a lower index than the current one, and down means it
        /// sits at a higher index.
        /// </summary>
        private enum AnimationType
        {
            None = 0,
            NavigatedUp = 1,
            NavigatedDown = 2,
        }
    
        [SerializeField] private RectTransform mapRectTransform;
        [SerializeField] private AspectRatioFitter mapFitter;
        [SerializeField] private Image mapImage;
        [SerializeField] private CanvasGroup mapGroup;

        [Header("Area Side Panel")]
        [SerializeField] private GameObject areaPanel;
        [SerializeField] private RectTransform areaContents;
        [SerializeField] private GameObject areaButtonTemplate;
    
        [Header("Transition Animation (Optional)")] 
        [SerializeField] private bool useTransitionAnimation = default;
        [SerializeField] private RectTransform ghostRectTransform;
        [SerializeField] private AspectRatioFitter ghostFitter;
        [SerializeField] private Image ghostImage;
        [SerializeField] private CanvasGroup ghostGroup;
        [SerializeField] private AnimationCurve transitionCurve;
        [Range(0.0f, 1.0f)][SerializeField] private float transitionMinScale = 0.9f;
        [SerializeField] private float transitionTime = default;
    
        /// <summary>
        /// Creation order sets the navigation order, and ShowMap only accepts maps that are values
        /// of the dictionary below.
        /// </summary>
        private readonly List<Button> areaButtons = new List<Button>();
        private readonly Dictionary<Button, MapConfig> areaButtonDictionary = new Dictionary<Button, MapConfig>();
        
        /// <summary>
        /// Stays null until ShowMap succeeds, and Update does nothing while it is null.
        /// </summary>
        private MapConfig shownMap;

        private float transitionTimer = 0.0f;
        /// <summary>
        /// These offsets are set in ShowMap when a transition starts, and Update reads them on
        /// every frame of that transition.
        /// </summary>
        private float transitionMapStartY = 0.0f;
        private float transitionGhostEndY = 0.0f;
        private bool transitioning = false;

        public override void SetReadableTarget(string contentId, ReadableConfig readable)
        {
            base.SetReadableTarget(contentId, readable);

            // Resetting here stops a leftover transition from making ShowMap reject the new map.
            transitioning = false;
            transitionTimer = 0.0f;
        
            // A readable that is not a map leaves the existing buttons and shownMap untouched.
            if (readable is not MapConfig mapConfig)
                return;

            // The template stays hidden so it never shows as a button itself; CreateAreaButton
            // activates each clone instead.
            if (areaButtonTemplate.gameObject.activeSelf)
                areaButtonTemplate.gameObject.SetActive(false);

            foreach (Button button in areaButtons)
                Destroy(button.gameObject);
        
            areaButtons.Clear();
            areaButtonDictionary.Clear();
        
            var mapSet = mapConfig.MapSet;

            if (mapSet != null)
            {
                for (int index = 0; index < mapSet.Maps.Count; index++)
                {
                    MapConfig map = mapSet.Maps[index];
                    
                    // The map being opened always gets a button, even when it does not pass the
                    // equipment check.
                    if (map != mapConfig)
                    {
                        // Skip maps that have not been collected
                        var player = GameManager.Player;
                        if (!player.Equipment.HasReadable(map.EntityId))
                            continue;
                    }
                    
                    // Needed for correct button map tracking
                    CreateAreaButton(map, mapSet);
                }
            }
            else
            {
                // Without a set, a single button still registers the map, so ShowMap's dictionary
                // check passes.
                CreateAreaButton(mapConfig);
            }
        
            // The panel appears only when there is more than one map to choose between.
            areaPanel.SetActive(areaButtons.Count > 1);

            // Clearing shownMap stops ShowMap from rejecting the map as already shown, and it also
            // means no transition is started.
            shownMap = null;
            ShowMap(mapConfig);
            TryAutoSelectButtonOfCurrentMap();
        }

        /// <summary>
        /// Jumps to the last button's map without animation, scanning from the end of the list;
        /// ShowMap returns false if that map is already shown.
        /// </summary>
        public void ResetShownPage(bool playSound = false)
        {
            if (shownMap == null)
                return;
        
            if (shownMap.MapSet == null || areaButtons.Count <= 1)
                return;

            transitioning = false;
            transitionTimer = 0.0f;
            if (ghostGroup)
            {
                ghostGroup.alpha = 0.0f;
            }
            mapGroup.alpha = 1.0f;
            for (int index = areaButtons.Count - 1; index >= 0; index--)
            {
                Button button = areaButtons[index];
                if (areaButtonDictionary.TryGetValue(button, out MapConfig map))
                {
                    ShowMap(map, AnimationType.None, playSound);
                    return;
                }
            }
        }
    
        private void TryAutoSelectButtonOfCurrentMap()
        {
            if (shownMap == null || areaButtons.Count == 0)
                return;
        
            for (int index = 0; index < areaButtons.Count; index++)
            {
                Button button = areaButtons[index];
                if (areaButtonDictionary.TryGetValue(button, out MapConfig map) && map == shownMap)
                {
                    button.Select();
                    // The zero-length cross-fade applies the selected color immediately instead of
                    // fading to it.
                    button.targetGraphic.CrossFadeColor(button.colors.selectedColor, 0.0f, true, true);
                    return;
                }
            }
        }
    
        private void Update()
        {
            if (shownMap == null)
                return;
        
            MapConfig mapConfig = shownMap;
        
            // Forward, lean right and right move to the previous (lower-index) map, and the
            // opposite keys move to the next one; a sound plays only when ShowMap accepted the
            // change.
            if (InputManager.WasPressed(InputActions.MoveForward) || InputManager.WasPressed(InputActions.LeanRight) || InputManager.WasPressed(InputActions.MoveRight))
            {
                if (TryGoToPrevMap())
                {
                    Window.PlaySound(mapConfig.PageTurnBackSound);
                }
            }
            else if (InputManager.WasPressed(InputActions.MoveBackward) || InputManager.WasPressed(InputActions.LeanLeft) || InputManager.WasPressed(InputActions.MoveLeft))
            {
                if (TryGoToNextMap())
                {
                    Window.PlaySound(mapConfig.PageTurnForwardSound);
                }
            }
        

            // The keys are checked before this point, so input is read even mid-transition, but
            // ShowMap rejects it then.
            if (transitioning == false)
                return;

            transitionTimer += Time.deltaTime;
        
            // Progress is the curve sampled at the elapsed fraction; for example, with
            // transitionTime 0.5 and a timer of 0.25 the curve is read at 0.5. The map slides
            // toward 0 and grows from transitionMinScale to 1, while the ghost does the opposite.
            float alpha = transitionCurve.Evaluate(Mathf.Clamp01(transitionTimer / transitionTime));
            mapGroup.alpha = alpha;
            Vector2 mapPos = mapRectTransform.anchoredPosition;
            mapPos.y = Mathf.Lerp(transitionMapStartY, 0.0f, alpha);
            mapRectTransform.anchoredPosition = mapPos;

            float mapScale = Mathf.Lerp(transitionMinScale, 1.0f, alpha);
            mapRectTransform.localScale = new Vector3(mapScale, mapScale, mapScale);

            ghostGroup.alpha = 1.0f - alpha;
            Vector2 ghostPos = ghostRectTransform.anchoredPosition;
            ghostPos.y = Mathf.Lerp(0.0f, transitionGhostEndY, alpha);
            ghostRectTransform.anchoredPosition = ghostPos;
        
            float ghostScale = Mathf.Lerp(1.0f, transitionMinScale, alpha);
            ghostRectTransform.localScale = new Vector3(ghostScale, ghostScale, ghostScale);
        
            if (transitionTimer >= transitionTime)
            {
                // Clearing the flag lets ShowMap accept maps again, and the visuals stay at the
                // curve's final value.
                transitioning = false;
            }
        }

        private Button CreateAreaButton(MapConfig map, MapSet mapSet = null)
        {
            GameObject instance = Instantiate(areaButtonTemplate, areaContents);
            instance.SetActive(true);
        
            if (instance.TryGetComponentInChildren(out TextMeshProUGUI text))
                text.text = map.NameInSet;
        
            var button = instance.GetComponent<Button>();
            // The captured index equals the button's position in areaButtons; for example, if
            // index 2 is showing and button 0 is clicked, 2 > 0 gives NavigatedUp.
            int buttonIndex = areaButtons.Count;
            button.onClick.AddListener(() =>
            {
                AnimationType animType = AnimationType.None;
                if (shownMap != null && shownMap.MapSet == mapSet)
                {
                    int currentIndex = FindButtonIndex(shownMap);
                    if (currentIndex > buttonIndex)
                    {
                        animType = AnimationType.NavigatedUp;
                    }
                    else if (currentIndex < buttonIndex)
                    {
                        animType = AnimationType.NavigatedDown;
                    }
                }
                ShowMap(map, animType, true);
            });
        
            areaButtons.Add(button);
            areaButtonDictionary.Add(button, map);
        
            return button;
        }

        private bool TryGoToPrevMap()
        {
            if (shownMap == null)
                return false;

            if (shownMap.MapSet == null)
                return false;
        
            // If the shown map has no button, the index becomes -2 and the move is rejected; at
            // index 0 it becomes -1, so there is no wrap-around.
            int buttonIndex = FindButtonIndex(shownMap) - 1;

            for (int index = buttonIndex; index >= 0; index--)
            {
                Button button = areaButtons[index];
                if (areaButtonDictionary.TryGetValue(button, out MapConfig map))
                {
                    buttonIndex = index;
                    break;
                }
            }

            return TryGoToMapAtIndex(buttonIndex, AnimationType.NavigatedUp);
        }

        private bool TryGoToNextMap()
        {
            if (shownMap == null)
                return false;
        
            if (shownMap.MapSet == null)
                return false;

            // At the last button the index equals the count, so TryGoToMapAtIndex returns false.
            int buttonIndex = FindButtonIndex(shownMap) + 1;

            for (int index = buttonIndex; index < areaButtons.Count; index++)
            {
                Button button = areaButtons[index];
                if (areaButtonDictionary.TryGetValue(button, out MapConfig map))
                {
                    buttonIndex = index;
                    break;
                }
            }

            return TryGoToMapAtIndex(buttonIndex, AnimationType.NavigatedDown);
        }
    
        private bool TryGoToMapAtIndex(int index, AnimationType animationType = AnimationType.None)
        {
            if (shownMap == null)
                return false;

            if (index < 0 || index >= areaButtons.Count)
                return false;

            if (areaButtonDictionary.TryGetValue(areaButtons[index], out MapConfig map) == false)
                return false;
        
            return ShowMap(map, animationType);
        }

        /// <summary>
        /// Performs a linear search by reference and returns -1 when no button holds the map.
        /// </summary>
        private int FindButtonIndex(MapConfig map)
        {
            for (int index = 0; index < areaButtons.Count; index++)
            {
                Button button = areaButtons[index];
                if (areaButtonDictionary.TryGetValue(button, out MapConfig otherMap))
                {
                    if (map == otherMap)
                        return index;
                }
            }

            return -1;
        }

        private bool ShowMap(MapConfig mapConfig, AnimationType animationType = AnimationType.None, bool playSound = false)
        {
            // Returning false here lets callers skip their sounds when nothing changed.
            if (shownMap == mapConfig || transitioning)
                return false;
        
            if (areaButtonDictionary.ContainsValue(mapConfig) == false)
                return false;
        
            // The transition needs the option enabled, a direction and a map already showing: the
            // ghost takes the old sprite and the map takes the new one, starting hidden behind the
            // fully visible ghost.
            if (useTransitionAnimation && animationType != AnimationType.None && shownMap != null)
            {
                SetImageSpriteAndUpdateAspect(ghostFitter, ghostImage, shownMap.MapSprite);
                SetImageSpriteAndUpdateAspect(mapFitter, mapImage, mapConfig.MapSprite);
            
                transitioning = true;
                transitionTimer = 0.0f;

                ghostGroup.alpha = 1.0f;
                mapGroup.alpha = 0.0f;
                // The rects are refreshed so that the sizes read below are current.
                mapRectTransform.ForceUpdateRectTransforms();
                ghostRectTransform.ForceUpdateRectTransforms();

                if (playSound)
                {
                    Window.PlaySound(animationType == AnimationType.NavigatedUp ? mapConfig.PageTurnForwardSound : mapConfig.PageTurnBackSound);
                }

                // With a height of 600 and NavigatedUp, the new map starts 600 above and slides
                // down to 0, while the ghost ends 300 below; NavigatedDown flips both signs.
                transitionMapStartY =
                    animationType == AnimationType.NavigatedUp ? mapRectTransform.rect.size.y : -mapRectTransform.rect.size.y;
            
                transitionGhostEndY =
                    (animationType == AnimationType.NavigatedUp ? -ghostRectTransform.rect.size.y : ghostRectTransform.rect.size.y) * 0.5f;
            }
            else
            {
                // An instant swap resets the alpha and scale, but the anchored position is left as
                // it is.
                SetImageSpriteAndUpdateAspect(mapFitter, mapImage, mapConfig.MapSprite);
                if (ghostGroup)
                {
                    ghostGroup.alpha = 0.0f;
                }
                mapGroup.alpha = 1.0f;
                mapRectTransform.localScale = Vector3.one;
                if (playSound)
                {
                    Window.PlaySound(mapConfig.OpenSound);
                }
            }
        
            shownMap = mapConfig;
            TryAutoSelectButtonOfCurrentMap();
            return true;
        }

        private void SetImageSpriteAndUpdateAspect(AspectRatioFitter fitter, Image image, Sprite sprite)
        {
            image.sprite = sprite;
            // A 1024 by 512 sprite gives an aspect ratio of 2.
            fitter.aspectRatio = sprite.rect.width / sprite.rect.height;
        }
    }
}
