/*
 * Selects one cell of a texture laid out as a grid and passes its UV offset to a renderer group.
 * Because of ExecuteInEditMode, this also runs in the editor. Start applies the start cell. After
 * that, Update applies it again each time startColumn or startRow change, but only while the atlas
 * is dynamic; otherwise the component turns itself off in play mode. SetTextureIndex works out the
 * offset in one of two ways: from the column and row counts, or from the atlas and cell sizes
 * entered by hand.
 */
using UnityEngine;
using Elnevel.Rendering;

namespace Elnevel.World
{
    [ExecuteInEditMode]
    [DefaultExecutionOrder(1)]
    public class TextureAtlas : MonoBehaviour
    {
        [SerializeField]
        private RendererGroup rendererGroup;

        /// <summary>
        /// When true, editing startColumn or startRow at run time moves to that cell on the next
        /// Update.
        /// </summary>
        [SerializeField]
        private bool dynamic = false;

        [Header("Column / Row")]
        [SerializeField]
        private int startColumn = 0; // First Column
        [SerializeField]
        private int startRow = 0; // First Row

        [SerializeField]
        private int columns = 1;
        [SerializeField]
        private int rows = 1;

        [Header("Size")]
        [SerializeField]
        private bool automateSize = true;

        [SerializeField]
        private float atlasSizeX;
        [SerializeField]
        private float atlasSizeY;
        [SerializeField]
        private float columnSize;
        [SerializeField]
        private float rowSize;

        /// <summary>
        /// Holds the cell applied last, so Update can tell whether the start cell has changed
        /// since.
        /// </summary>
        private int currentColumn = 0;
        private int currentRow = 0;

        void Start()
        {
            SetTextureIndex(startColumn, startRow);
        }

        void Update()
        {
            if (dynamic)
            {
                if (startColumn != currentColumn || startRow != currentRow)
                {
                    SetTextureIndex(startColumn, startRow);
                }
            }
            else
            {
                // A static atlas needs no per-frame work, so in play mode the component disables
                // itself after its first Update.
                if (Application.isPlaying)
                {
                    this.enabled = false;
                }
            }
        }

        public void SetTextureIndex(int column, int row)
        {
            currentColumn = column;
            currentRow = row;

            Vector2 textureSize;
            Vector2 offset;

            if (automateSize)
            {
                // Here each cell is an equal share of the texture. For example, with 4 columns, 2
                // rows, column 1 and row 1, the size is (0.25, 0.5) and the offset is (0.25, 0.5).
                // Row 0 gives a y offset of 1, and y goes down as the row number goes up.
                textureSize = new Vector2(1f / columns, 1f / rows);
                offset = new Vector2(column * textureSize.x, 1f - ((row) * textureSize.y));
            }
            else
            {
                textureSize = new Vector2(columnSize, rowSize);
                // With a 256 by 128 atlas, 64 by 64 cells, column 2 and row 1, the offset is
                // (128/256, (128-64)/128), which is (0.5, 0.5).
                offset = new Vector2((column * textureSize.x) / atlasSizeX, (atlasSizeY - (row * textureSize.y)) / atlasSizeY);
            }

            if (rendererGroup)
            {
                // The first two components are 1 and 1, so only the offset pair changes; nothing
                // happens if no group is assigned.
                rendererGroup.SetMaterialMainTextureOffset(new Vector4(1, 1, offset.x, offset.y));
            }
        }
    }
}
