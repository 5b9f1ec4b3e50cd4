/*
 * A dropdown that lists either the available displays or the screen resolutions, chosen by
 * selectorType, and reports the picked entry through UnityEvents. Initialize fills the dropdown
 * once from RenderManager and selects the entry that matches the current main-window display or
 * screen resolution. The finders and index setters call Initialize themselves, so they work before
 * it has run. Index changes made in code use SetValueWithoutNotify and then raise OnDisplayChanged
 * or OnResolutionChanged directly. HasChangedValue takes an index, raises the matching event and
 * then calls OnPressElement.
 */
using System.Collections.Generic;
using Elnevel.Rendering;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.UI
{
    public class MenuResolutionSelector : MenuElement
    {
        public enum SelectorType
        {
            Display,
            Resolution
        }

        [SerializeField] private TMP_Dropdown dropdown;
        [SerializeField] private SelectorType selectorType;
        
        [Header("Events")]
        [SerializeField] private UnityEvent<int> OnDisplayChanged;
        [SerializeField] private UnityEvent<Resolution> OnResolutionChanged;

        /// <summary>
        /// Shows a 1-based number and the display name; for example, the second display reads "2: "
        /// followed by its name.
        /// </summary>
        private const string displayFormat = "{0}: {1}";
        /// <summary>
        /// For example, a width of 1920 and a height of 1080 become "1920x1080".
        /// </summary>
        private const string resolutionFormat = "{0}x{1}";

        private DisplayInfo[] displays;
        private Resolution[] resolutions;
        public RenderManager RenderManager => GameManager.RenderManager;

        /// <summary>
        /// HasInitialized is set before filling, so the find and set methods called from here see
        /// it and do not re-enter Initialize.
        /// </summary>
        public override void Initialize()
        {
            if (HasInitialized)
            {
                return;
            }
            
            HasInitialized = true;
            
            switch (selectorType)
            {
                case SelectorType.Display:
                    UpdateAvailableDisplays();
                    break;
                case SelectorType.Resolution:
                    UpdateAvailableResolutions();
                    break;
            }
        }
        
        private void UpdateAvailableDisplays()
        {
            displays = RenderManager.GetScreenDisplays();
            DisplayInfo currentDisplay = Screen.mainWindowDisplayInfo;

            SetPossibleDisplays(displays);
            SetDisplayDropdownIndex(FindDisplayIndex(currentDisplay));
        }

        private void UpdateAvailableResolutions()
        {
            resolutions = RenderManager.GetScreenResolutions();
            Resolution currentResolution = Screen.currentResolution;

            SetPossibleResolutions(resolutions);
            SetResolutionDropdownIndex(FindResolutionIndex(currentResolution));
        }

        /// <summary>
        /// Falls back to index 0 when no display matches or the list is empty.
        /// </summary>
        private int FindDisplayIndex(DisplayInfo display)
        {
            if (!HasInitialized) 
            {
                Initialize();
            }
            
            int resultIndex = 0;
            int count = displays.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (displays[i].Equals(display))
                    {
                        resultIndex = i;
                        break;
                    }
                }
            }
            return resultIndex;
        }

        /// <summary>
        /// Matches on width and height only, so the first entry with those dimensions wins whatever
        /// its refresh rate. No match gives 0.
        /// </summary>
        private int FindResolutionIndex(Resolution resolution) 
        {
            if (!HasInitialized) 
            {
                Initialize();
            }
            
            int resultIndex = 0;
            int count = resolutions.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (resolutions[i].width == resolution.width && resolutions[i].height == resolution.height)
                    {
                        resultIndex = i;
                        break;
                    }
                }
            }
            return resultIndex;
        }

        /// <summary>
        /// Labels are numbered from 1 while dropdown indices start at 0. An empty array leaves the
        /// dropdown cleared.
        /// </summary>
        public void SetPossibleDisplays(DisplayInfo[] displayInfos)
        {
            dropdown.ClearOptions();
            List<string> displayNames = new List<string>();
            
            int count = displayInfos.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    string option = string.Format(displayFormat, i+1, displayInfos[i].name);
                    displayNames.Add(option);
                }
                
                dropdown.AddOptions(displayNames);
            }
        }

        /// <summary>
        /// Resolutions with the same width and height, such as 1920x1080 at two refresh rates,
        /// become a single option.
        /// </summary>
        public void SetPossibleResolutions(Resolution[] resolutions)
        {
            dropdown.ClearOptions();
            
            List<string> resolutionOptions = new List<string>();
            for (int i = 0; i < resolutions.Length; i++)
            {
                string option = string.Format(resolutionFormat, resolutions[i].width, resolutions[i].height);
                
                if (!resolutionOptions.Contains(option))
                {
                    resolutionOptions.Add(option);
                }
            }

            dropdown.AddOptions(resolutionOptions);
        }
        
        /// <summary>
        /// Sets the dropdown without its own change callback and then raises OnDisplayChanged, so
        /// listeners hear of the change once, even when the index is the same.
        /// </summary>
        public void SetDisplayDropdownIndex(int index)
        {
            if (!HasInitialized) 
            {
                Initialize();
            }
            
            if (dropdown)
            {
                dropdown.SetValueWithoutNotify(index);
            }
            OnDisplayChanged?.Invoke(index);
        }
        
        public void SetResolutionDropdownValue(Resolution resolution)
        {
            SetResolutionDropdownIndex(FindResolutionIndex(resolution));
        }
        
        /// <summary>
        /// The event sends the resolution at the dropdown's value, read back after setting it.
        /// </summary>
        public void SetResolutionDropdownIndex(int index)
        {
            if (!HasInitialized) 
            {
                Initialize();
            }
            
            if (dropdown)
            {
                dropdown.SetValueWithoutNotify(index);
            }
            
            Resolution resolution = resolutions[dropdown.value];
            OnResolutionChanged?.Invoke(resolution);
        }

        /// <summary>
        /// Wraps from the last entry to the first: with 5 resolutions, index 4 advances to 0.
        /// </summary>
        public void SetNextResolution()
        {
            int newIndex = dropdown.value;
            newIndex++;
            if (newIndex > resolutions.Length - 1)
            {
                newIndex = 0;
            }
            
            if (dropdown)
            {
                dropdown.SetValueWithoutNotify(newIndex);
            }
            
            Resolution resolution = resolutions[newIndex];
            OnResolutionChanged?.Invoke(resolution);
        }

        /// <summary>
        /// Wraps from the first entry to the last: with 5 resolutions, index 0 moves back to 4.
        /// </summary>
        public void SetPreviousResolution()
        {
            int newIndex = dropdown.value;
            newIndex--;
            if (newIndex < 0)
            {
                newIndex = resolutions.Length - 1;
            }
            
            if (dropdown)
            {
                dropdown.SetValueWithoutNotify(newIndex);
            }

            Resolution resolution = resolutions[dropdown.value];
            OnResolutionChanged?.Invoke(resolution);
        }

        /// <summary>
        /// For Resolution selectors, value indexes resolutions directly. OnPressElement runs after
        /// the event for both selector types.
        /// </summary>
        public void HasChangedValue(int value)
        {
            switch (selectorType)
            {
                case SelectorType.Display:
                    OnDisplayChanged?.Invoke(value);
                    break;
                case SelectorType.Resolution:
                    Resolution resolution = resolutions[value];
                    OnResolutionChanged?.Invoke(resolution);
                    break;
            }
            OnPressElement();
        }
    }
}
