/*
 * Draws one square of the inventory grid: it sizes its RectTransform, maps coordinates to world
 * points, and colours its background from the config entry for its current state. The setting in
 * Awake hides the cell until SetShown is called. SetState, FadeIn and StopFade read the owning
 * grid's ShowFlags, so Grid must be assigned before any of them runs. The final alpha is the
 * config colour's alpha times a grid or selection opacity from the settings manager times a
 * per-cell modifier.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Elnevel.UI;

namespace Elnevel.Entity.Items
{
    public class InventoryCell : MonoBehaviour
    {
        [SerializeField] private InventoryCellConfig config;

        [Header("Components")]
        [SerializeField] private Image background;
        [SerializeField] private FadeImage fader;

        /// <summary>
        /// Extra multiplier on cell opacity, stored by UpdateOpacity and reused by later SetState
        /// and FadeIn calls.
        /// </summary>
        private float opacityMod = 1.0f;

        private bool isShown;
        private Vector2Int coordinate;
        private InventoryCellState state;
        private Vector2 size;
        private InventoryGrid grid;

        private RectTransform rectTr;
        private SettingsManager settingsManager;

        /// <summary>
        /// Indexed by the integer value of CardinalDirection, so this order must match that enum's
        /// order.
        /// </summary>
        private static Vector2Int[] CardinalCoordinates = new Vector2Int[]
        {
            new Vector2Int(0, 1),   // Up
            new Vector2Int(-1, 0),  // Left
            new Vector2Int(0, -1),  // Down
            new Vector2Int(1, 0),   // Right
        };

        /// <summary>
        /// Indexed by the integer value of OrdinalDirection, so this order must match that enum's
        /// order.
        /// </summary>
        private static Vector2Int[] OrdinalCoordinates = new Vector2Int[]
        {
            new Vector2Int(1, 1),   // Up-Right
            new Vector2Int(1, -1),  // Down-Right
            new Vector2Int(-1, -1), // Down-Left
            new Vector2Int(-1, 1),  // Up-Left
        };

        public Vector2Int Coordinate
        {
            get => coordinate;
            private set => coordinate = value;
        }

        public Vector2 Size => size;

        public InventoryCellState State
        {
            get => state;
            private set => state = value;
        }

        public InventoryGrid Grid
        {
            get => grid;
            set => grid = value;
        }

        public Image Background => background;
        public RectTransform RectTransform => rectTr;
        /// <summary>
        /// Both opacities are read live from the settings manager, so a settings change shows up at
        /// the next colour update.
        /// </summary>
        private float GridOpacity => settingsManager.InventoryGridOpacity;
        private float SelectOpacity => settingsManager.InventorySelectOpacity;

        private void Awake()
        {
            rectTr = GetComponent<RectTransform>();
            settingsManager = GameManager.SettingsManager;
            // Starts hidden so that no cell draws before the grid lays it out.
            SetShown(false);
        }

        public void SetShown(bool shown)
        {
            // The background is optional, so isShown is still recorded when it is missing.
            if (background)
            {
                background.gameObject.SetActive(shown);
            }

            isShown = shown;
        }

        public void Resize(Vector2 size)
        {
            this.size = size;
            // Both the cached size and the RectTransform are set, because GetPoint works from the
            // cached value.
            rectTr.sizeDelta = new Vector2(size.x, size.y);
        }

        /// <summary>
        /// Recolours with the current state's colour and the new modifier, whether or not the grid
        /// flag is set.
        /// </summary>
        public void UpdateOpacity(float opacityMod)
        {
            Color color = config.GetStateFX(state).color;
            this.opacityMod = opacityMod;
            color.a *= GetCellOpacity();
            
            if (background)
            {
                background.color = color;
            }
        }

        public Vector3 GetCenter()
        {
            // The centre is the local origin, so this assumes the pivot is centred.
            return rectTr.TransformPoint(Vector3.zero);
        }

        public Vector3 GetCorner(OrdinalDirection ordinal)
        {
            return GetPoint(OrdinalCoordinates[(int)ordinal]);
        }

        public Vector3 GetCorner(OrdinalDirection ordinal, Vector3 offset)
        {
            return GetPoint(OrdinalCoordinates[(int)ordinal], offset);
        }

        public Vector3 GetPoint(CardinalDirection cardinal)
        {
            return GetPoint(CardinalCoordinates[(int)cardinal]);
        }

        public Vector3 GetPoint(CardinalDirection cardinal, Vector3 offset)
        {
            return GetPoint(CardinalCoordinates[(int)cardinal], offset);
        }

        public Vector3 GetPoint(Vector2 coordinate)
        {
            return GetPoint(coordinate, Vector3.zero);
        }

        /// <summary>
        /// Coordinates run from -1 to 1 across each half-extent, so with size (100, 50), (1, 1)
        /// maps to local (50, 25), the upper-right corner. The offset is added in local space
        /// before the point is converted to world space.
        /// </summary>
        public Vector3 GetPoint(Vector2 coordinate, Vector3 offset)
        {
            Vector3 localPos = new Vector3(coordinate.x * size.x * 0.5f, coordinate.y * size.y * 0.5f, 0f);
            return rectTr.TransformPoint(localPos + offset);
        }

        public void SetCoordinate(Vector2Int coordinate)
        {
            this.coordinate = coordinate;
        }

        /// <summary>
        /// The state is always stored, but the sprite and colour change only when the grid is set
        /// to show its cells.
        /// </summary>
        public void SetState(InventoryCellState state)
        {
            this.state = state;
            
            if (grid.ShowFlags.HasFlag(InventoryShowFlags.Grid) && background)
            {
                InventoryCellConfig.StateFX stateOverride = config.GetStateFX(state);
                background.sprite = stateOverride.sprite;
                Color color = stateOverride.color;
                color.a *= GetCellOpacity();

                // During a fade, only the fade target is retargeted, so the fade finishes on the
                // new state's colour instead of being cut off by a direct assignment.
                if (fader && fader.IsFading)
                {
                    fader.SetTargetColor(color);
                }
                else
                {
                    background.color = color;
                }
            }
        }

        private float GetCellOpacity()
        {
            float mod = 1f;

            // Empty and Occupied count as plain grid cells, and every other state uses the
            // selection opacity. For example, grid opacity 0.5 with a modifier of 0.8 gives 0.4.
            if (state == InventoryCellState.Empty || state == InventoryCellState.Occupied)
            {
                mod = GridOpacity;
            }
            else
            {
                mod = SelectOpacity;
            }

            mod *= opacityMod;
            return mod;
        }

        public void FadeIn(float duration)
        {
            if (grid.ShowFlags.HasFlag(InventoryShowFlags.Grid) && fader && background)
            {
                Color selectColor = config.GetStateFX(state).color;
                selectColor.a *= GetCellOpacity();
                // The background is activated first, because a hidden cell would otherwise fade in
                // without being seen.
                background.gameObject.SetActive(true);
                fader.FadeToColor(selectColor, duration);
            }
        }

        public void StopFade()
        {
            if (grid.ShowFlags.HasFlag(InventoryShowFlags.Grid) && fader)
            {
                fader.Stop();
            }
        }

        [Serializable]
        public class StateSettings
        {
            public StateFX empty;
            public StateFX occupied;
            public StateFX hover;
            public StateFX select;
            public StateFX place;
            public StateFX swap;
            public StateFX block;
        }

        [Serializable]
        public class StateFX
        {
            public Sprite sprite;
            public Color color;
        }
    }
}
