using System;
using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Defines the parameters used to create a LightVisibilityTree.
    /// </summary>
    [Serializable]
    public struct LightVisibilityTreeParams
    {
        //+====================================================================+
        // Variables
        //+====================================================================+

        [SerializeField] private Vector3 cellSize;
        [SerializeField] private LayerMask allowedRenderers;
        [SerializeField] private LayerMask blockLayer;

        /// <summary>
        /// Default cells are 50 units per axis, with World as both the renderer and the block
        /// layer.
        /// </summary>
        private static readonly LightVisibilityTreeParams defaultParams = new()
        {
            cellSize = new Vector3(50f, 50f, 50f),
            allowedRenderers = LayerHelper.CreateMask(LayerTypes.World),
            blockLayer = LayerHelper.CreateMask(LayerTypes.World)
        };

        public static LightVisibilityTreeParams Default => defaultParams;

        //+====================================================================+
        // Properties
        //+====================================================================+

        /// <summary>
        /// The size of each cell.
        /// </summary>
        public Vector3 CellSize => cellSize;

        /// <summary>
        /// The allowed layers for rendererer inside a tree volume.
        /// </summary>
        public LayerMask AllowedRenderers => allowedRenderers;

        /// <summary>
        /// The layer for which lights can be blocked.
        /// </summary>
        public LayerMask BlockLayer => blockLayer;

        //+====================================================================+
        // Constructors
        //+====================================================================+


        public LightVisibilityTreeParams(Vector3 cellSize)
        {
            this.cellSize = cellSize;
            this.allowedRenderers = LayerHelper.World;
            this.blockLayer = LayerHelper.World;
        }
    }
}
