using System.Collections.Generic;
using UnityEngine;
using Elnevel.World.Lighting;

namespace Elnevel.Rendering
{
    /// <summary>
    /// A single cell in the <see cref="LightVisibilityTree"/>.
    /// This contains a set of lights that are visible from this cell.
    /// </summary>
    [System.Serializable]
    public class LightVisibilityTreeCell
    {
        //+====================================================================+
        // Variables
        //+====================================================================+

        public Vector3Int coordinate;

        public List<LightSource> lights;

        public List<DynamicLightProbe> probes;

        public int updateFrames;

        public bool isActive;

        public bool hasLights;

        public bool hasProbes;

        /// <summary>
        /// Read through IsDirty; changed only through SetDirty or Clear, which also keep
        /// updateFrames in step.
        /// </summary>
        private bool isDirty;

        //+====================================================================+
        // Constructors
        //+====================================================================+

        /// <summary>
        /// Initializes a new LightVisibilityTreeCell.
        /// </summary>
        /// <param name="coordinate">The coordinate of this cell.</param>
        public LightVisibilityTreeCell(Vector3Int coordinate)
        {
            this.coordinate = coordinate;
            lights = new List<LightSource>();
            probes = new List<DynamicLightProbe>();
            isActive = false;
            isDirty = false;
            updateFrames = 0;
            hasLights = false;
            hasProbes = false;
        }

        //+====================================================================+
        // Properties
        //+====================================================================+

        /// <summary>
        /// Returns true if this cell has been marked as dirty.
        /// </summary>
        public bool IsDirty => isDirty;

        /// <summary>
        /// The number of lights in this cell.
        /// </summary>
        public int LightCount => lights.Count;

        /// <summary>
        /// The number of probes in this cell.
        /// </summary>
        public int ProbeCount => probes.Count;

        //+====================================================================+
        // Functions
        //+====================================================================+

        /// <summary>
        /// Clears the data in this cell.
        /// </summary>
        public void Clear()
        {
            lights.Clear();
            probes.Clear();
            isActive = false;
            isDirty = false;
            updateFrames = 0;
            hasLights = false;
            hasProbes = false;
        }

        /// <summary>
        /// Sets this cell to be dirty or not.
        /// </summary>
        /// <param name="dirty">True if this cell should be dirty.</param>
        public void SetDirty(bool dirty)
        {
            isDirty = dirty;
            // A dirty cell gets a one-frame countdown, which the tree's Update decrements before
            // clearing the flag.
            updateFrames = isDirty ? 1 : 0;
        }

        /// <summary>
        /// Add the given light to this cell.
        /// </summary>
        /// <param name="light">The light to add.</param>
        public void AddLight(LightSource light)
        {
            lights.Add(light);
            // hasLights must follow the list count; code that edits the public lists directly has
            // to refresh it, as the tree's Remove methods do.
            hasLights = lights.Count > 0;
        }

        /// <summary>
        /// Gets a light at the given index.
        /// </summary>
        /// <param name="index">The index of the light to get.</param>
        /// <returns>The light at the given index.</returns>
        public LightSource GetLight(int index) => lights[index];

        /// <summary>
        /// Removes a light from this cell.
        /// </summary>
        /// <param name="light">The light to remove.</param>
        public void RemoveLight(LightSource light)
        {
            // Removes only the first copy if the same light was added twice.
            lights.Remove(light);
            hasLights = lights.Count > 0;
        }

        /// <summary>
        /// Add the given probe to this cell.
        /// </summary>
        /// <param name="probe">The probe to add.</param>
        public void AddProbe(DynamicLightProbe probe)
        {
            probes.Add(probe);
            hasProbes = probes.Count > 0;
        }

        /// <summary>
        /// Gets a probe at the given index.
        /// </summary>
        /// <param name="index">The index of the probe to get.</param>
        /// <returns>The probe at the given index.</returns>
        public DynamicLightProbe GetProbe(int index) => probes[index];

        /// <summary>
        /// Removes a probe from this cell.
        /// </summary>
        /// <param name="probe">The probe to remove.</param>
        public void RemoveProbe(DynamicLightProbe probe)
        {
            probes.Remove(probe);
            hasProbes = probes.Count > 0;
        }
    }
}
