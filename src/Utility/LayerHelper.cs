using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Layer masks built from LayerTypes, and tests of an object's layer against a mask.
    /// </summary>
    public static class LayerHelper
    {
        /********************************************************************************/
        // Masks of single layers

        public static readonly LayerMask World = CreateMask(LayerTypes.World);
        public static readonly LayerMask Water = CreateMask(LayerTypes.Water);
        public static readonly LayerMask Fire = CreateMask(LayerTypes.Fire);
        public static readonly LayerMask Player = CreateMask(LayerTypes.Player);
        public static readonly LayerMask AI = CreateMask(LayerTypes.AI);
        public static readonly LayerMask Room = CreateMask(LayerTypes.Room);
        public static readonly LayerMask Door = CreateMask(LayerTypes.Door);

        /// <summary>
        /// What an AI's door checks hit: door colliders and the trigger volumes around doors
        /// (the callers choose per cast whether triggers count).
        /// </summary>
        public static readonly LayerMask DoorCheckAI = CreateMask(LayerTypes.Door, LayerTypes.Trigger);

        /********************************************************************************/

        /// <summary>
        /// A mask holding each of the given layers.
        /// </summary>
        public static LayerMask CreateMask(params LayerTypes[] layers)
        {
            int mask = 0;
            for (int i = 0; i < layers.Length; i++)
            {
                mask |= 1 << (int)layers[i];
            }
            return mask;
        }

        /// <summary>
        /// Combines masks given as ints, for example (int)LayerHelper.Player.
        /// </summary>
        public static LayerMask CreateMask(params int[] masks)
        {
            int mask = 0;
            for (int i = 0; i < masks.Length; i++)
            {
                mask |= masks[i];
            }
            return mask;
        }

        /********************************************************************************/

        public static bool Contains(LayerMask mask, int layer)
        {
            return (mask.value & (1 << layer)) != 0;
        }

        public static bool Contains(LayerMask mask, LayerTypes layer)
        {
            return Contains(mask, (int)layer);
        }

        public static bool Contains(LayerMask mask, GameObject gameObject)
        {
            return Contains(mask, gameObject.layer);
        }

        public static bool IsLayer(GameObject gameObject, LayerTypes layer)
        {
            return gameObject.layer == (int)layer;
        }

        /// <summary>
        /// Sets the layer of the object and of every object below it.
        /// </summary>
        public static void AssignLayerToAllChildren(GameObject gameObject, int layer)
        {
            gameObject.layer = layer;
            Transform tr = gameObject.transform;
            for (int i = 0; i < tr.childCount; i++)
            {
                AssignLayerToAllChildren(tr.GetChild(i).gameObject, layer);
            }
        }

        /********************************************************************************/
    }
}
