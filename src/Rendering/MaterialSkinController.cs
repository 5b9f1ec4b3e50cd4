/*
 * Swaps materials on RendererGroups using a skin group asset and an index into it. The group and
 * index in place at first initialization, in Awake or the first ApplySkin, are remembered as the
 * start values for the reset methods. Setting a group or index stores it and reapplies: the chosen
 * material is pushed to every entry's renderer and material targets.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// A component which can be used to set a material skin on a RendererGroup.
    /// </summary>
    public class MaterialSkinController : MonoBehaviour
    {
        [SerializeField] private MaterialSkinGroup skinGroup;
        [SerializeField] private int skinIndex;
        [SerializeField] private RendererEntry[] renderers;

        private MaterialSkinGroup startSkinGroup;
        private int startSkinIndex;

        //+====================================================================+
        // Properties
        //+====================================================================+

        public int SkinIndex => skinIndex;
        public MaterialSkinGroup SkinGroup => skinGroup;

        /// <summary>
        /// Ensures the start group and index are captured only once.
        /// </summary>
        private bool HasInitialized { get; set; }

        //+====================================================================+
        // Functions
        //+====================================================================+

        private void Awake()
        {
            TryInitialize();
        }

        private void Initialize()
        {
            startSkinGroup = skinGroup;
            startSkinIndex = skinIndex;
            HasInitialized = true;
        }

        private void TryInitialize()
        {
            if (!HasInitialized)
            {
                Initialize();
            }
        }

        /// <summary>
        /// A null group is ignored. If this runs before Awake, the new group is stored before
        /// ApplySkin initializes, so it becomes the start group.
        /// </summary>
        public void SetSkinGroup(MaterialSkinGroup skinGroup)
        {
            if (skinGroup == null)
            {
                return;
            }
            this.skinGroup = skinGroup;
            ApplySkin();
        }

        /// <summary>
        /// Restores both group and index together and reapplies once, only when initialized and
        /// something differs.
        /// </summary>
        public void ResetSkinGroup()
        {
            if (HasInitialized)
            {
                if (skinGroup != startSkinGroup ||
                    skinIndex != startSkinIndex)
                {
                    skinGroup = startSkinGroup;
                    skinIndex = startSkinIndex;
                    ApplySkin();
                }
            }
        }

        /// <summary>
        /// No range check here; an index outside the group's materials is stored, but ApplySkin
        /// then changes nothing, e.g. index 3 with three materials.
        /// </summary>
        public void SetSkinIndex(int index)
        {
            this.skinIndex = index;
            ApplySkin();
        }

        /// <summary>
        /// Restores only the index; the current group is kept.
        /// </summary>
        public void ResetSkinIndex()
        {
            if (HasInitialized &&
                this.skinIndex != startSkinIndex)
            {
                SetSkinIndex(startSkinIndex);
            }
        }

        private void ApplySkin()
        {
            if (skinGroup == null)
            {
                return;
            }
            // Initializes here too so start values exist even when a setter runs before Awake.
            TryInitialize();
            if (skinGroup.TryGetSkin(skinIndex, out Material material))
            {
                for (int i = 0, length = renderers.Length; i < length; i++)
                {
                    RendererEntry entry = renderers[i];
                    RendererGroup rendererGroup = entry.RendererGroup;
                    // Entries without a renderer group are skipped so the remaining entries still
                    // get the skin.
                    if (!rendererGroup)
                    {
                        continue;
                    }
                    rendererGroup.SetMaterial(entry.RendererTargets, entry.MaterialTargets, material);
                }
            }
        }

        /// <summary>
        /// One target: a RendererGroup plus the renderer and material index arrays passed to its
        /// SetMaterial call.
        /// </summary>
        [System.Serializable]
        public class RendererEntry
        {
            [SerializeField] private string entryId;
            [SerializeField] private RendererGroup rendererGroup;
            [SerializeField] private int[] rendererTargets;
            [SerializeField] private int[] materialTargets;

            public string EntryId => entryId;
            public RendererGroup RendererGroup => rendererGroup;
            public int[] RendererTargets => rendererTargets;
            public int[] MaterialTargets => materialTargets;
        }
    }
}
