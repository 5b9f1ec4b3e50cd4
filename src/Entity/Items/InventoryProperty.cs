/*
 * Serializable value types for placing items on inventory grids. InventoryGridVector holds a grid
 * index, a cell coordinate and a rotation. InventoryShape and InventoryProperty hold a width and
 * height or a grid size. InventoryGridLinkData pairs a grid id string with a grid vector and can
 * be captured from an InventoryItem.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Both constructors set index to -1, so a vector built from a coordinate keeps -1 until Index
    /// is assigned.
    /// </summary>
    [Serializable]
    public struct InventoryGridVector
    {
        public int index;

        public int positionX;

        public int positionY;    

        public int rotation;

        public int Index { get => index; set => index = value; }

        /// <summary>
        /// Reads and writes the two separate int fields; since this is a struct, setting it on a
        /// copy leaves the original unchanged.
        /// </summary>
        public Vector2Int Coordinate { get => new Vector2Int(positionX, positionY); set { positionX = value.x; positionY = value.y; } }

        public InventoryGridVector(Vector2Int coordinate)
        {
            this.index = -1;
            this.positionX = coordinate.x;
            this.positionY = coordinate.y;
            this.rotation = 0;
        }

        public InventoryGridVector(Vector2Int coordinate, int rotation)
        {
            this.index = -1;
            this.positionX = coordinate.x;
            this.positionY = coordinate.y;
            this.rotation = rotation;
        }

        /// <summary>
        /// Gives coordinate (0, 0) and rotation 0, but index is -1, not 0.
        /// </summary>
        public static InventoryGridVector zero { get => new InventoryGridVector(Vector2Int.zero, 0); }

        public override string ToString()
        {
            // The index is not part of the text.
            return string.Format("Coordinate: ({0}, {1}), Rotation: {2}.", positionX, positionY, rotation);
        }
    }

    [Serializable]
    public struct InventoryShape
    {
        public int width;

        public int height;

        public InventoryShape(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public static InventoryShape zero { get => new InventoryShape(0, 0); }

        /// <summary>
        /// A 1 by 1 shape, the size of a single cell.
        /// </summary>
        public static InventoryShape one { get => new InventoryShape(1, 1); }
    }

    [Serializable]
    public class InventoryProperty
    {
        [SerializeField]
        private Vector2Int gridSize;

        public Vector2Int GridSize => gridSize;

        public InventoryProperty(Vector2Int gridSize)
        {
            this.gridSize = gridSize;
        }
    }

    [Serializable]
    public struct InventoryGridLinkData
    {
        public string gridId;

        public InventoryGridVector gridVector;

        public string GridId { get => gridId; set => gridId = value; }

        public InventoryGridVector GridVector { get => gridVector; set => gridVector = value; }

        /// <summary>
        /// Copies the item's current GridId and GridVector; the vector is a struct, so later moves
        /// of the item do not change this link.
        /// </summary>
        public InventoryGridLinkData(InventoryItem item)
        {
            gridId = item.GridId;
            gridVector = item.GridVector;
        }

        public InventoryGridLinkData(string gridId, InventoryGridVector gridVector)
        {
            this.gridId = gridId;
            this.gridVector = gridVector;
        }
    }
}
