using System.Collections.Generic;
using UnityEngine;
using Elnevel.Extensions;
using Elnevel.World.Lighting;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Holds the cells of the light visibility tree.
    /// </summary>
    [System.Serializable]
    public class LightVisibilityTree
    {
        //+====================================================================+
        // Variables
        //+====================================================================+

        public Bounds bounds;
        /// <summary>
        /// Cell counts per axis, rounded up from bounds size over cell size; for example 120 units
        /// over 50-unit cells gives 3 cells.
        /// </summary>
        public Vector3Int size;

        /// <summary>
        /// The world size of the cells in the tree.
        /// </summary>
        private Vector3 cellWorldSize;

        /// <summary>
        /// True if all cells in the tree have been generated.
        /// </summary>
        private bool generatedCells = false;

        /// <summary>
        /// The cells of this tree.
        /// </summary>
        private LightVisibilityTreeCell[,,] cells;

        /// <summary>
        /// The list of cells in the tree which have been marked as dirty.
        /// This is used to update the light data for cells that have been marked as dirty.
        /// </summary>
        private List<LightVisibilityTreeCell> dirtyCells;

        //+====================================================================+
        // Constructors
        //+====================================================================+

        /// <summary>
        /// Initializes a new LightVisibilityTree.
        /// </summary>
        /// <param name="treeParams">The parameters to use to create teh tree.</param>
        public LightVisibilityTree(LightVisibilityTreeParams treeParams)
        {
            dirtyCells = new List<LightVisibilityTreeCell>();
            // Dirty list must exist before generation, because GenerateCells adds lights and
            // probes, which marks cells dirty.
            GenerateCells(treeParams);
        }

        //+====================================================================+
        // Properties
        //+====================================================================+

        /// <summary>
        /// The total number of cells in this tree
        /// </summary>
        public int CellCount => size.x * size.y * size.z;

        //+====================================================================+
        // Functions
        //+====================================================================+

        /// <summary>
        /// Clears all cells in the tree.
        /// </summary>
        public void Clear()
        {
            Vector3Int coord = Vector3Int.zero;
            for (int x = 0; x < size.x; x++)
            {
                coord.x = x;
                for (int y = 0; y < size.y; y++)
                {
                    coord.y = y;
                    for (int z = 0; z < size.z; z++)
                    {
                        coord.z = z;
                        if (!TryGetCell(coord, out LightVisibilityTreeCell cell))
                        {
                            continue;
                        }
                        cell.Clear();
                        // Cells are nulled after clearing, and size is zeroed afterwards, so later
                        // lookups fail the bounds test instead of returning a cleared cell.
                        cells[x, y, z] = null;
                    }
                }
            }
            // With size at zero every coordinate is out of bounds, so TryGetCell fails until
            // GenerateCells runs again.
            size = Vector3Int.zero;
        }

        /// <summary>
        /// Generates all the cells in the tree using the given parameters.<br/>
        /// If a LightVisibilityAreaVolume is found when generating, the bounds of
        /// the area are used as the bounds of the tree.
        /// </summary>
        /// <param name="treeParams">The tree parameters to generate cells with.</param>
        public void GenerateCells(LightVisibilityTreeParams treeParams)
        {
            // All lights and probes in the loaded scenes are gathered here; objects created later
            // must be added through AddLight or AddProbe.
            LightSource[] lights = GameObject.FindObjectsOfType<LightSource>();
            DynamicLightProbe[] probes = GameObject.FindObjectsOfType<DynamicLightProbe>();
            List<LightSource> localLights = new List<LightSource>();
            List<DynamicLightProbe> localProbes = new List<DynamicLightProbe>();
            LightVisibilityTreeCell cell;
            Vector3Int coord;
            LightVisibilityAreaVolume areaVol = GameObject.FindObjectOfType<LightVisibilityAreaVolume>();
            if (areaVol)
            {
                // If an area volume was found, use
                // its bounds to generate the tree.
                bounds = areaVol.GetAreaBounds();
            }
            else
            {
                // Otherwise determine the bounds from all
                // the renderers in the scene.
                MeshRenderer[] renderers = GameObject.FindObjectsOfType<MeshRenderer>();
                bounds = renderers.FindBounds(treeParams.AllowedRenderers);
            }
            // A zero cell size component divides by zero, so CellSize must be positive on every
            // axis.
            size = new Vector3Int(
                Mathf.CeilToInt(bounds.size.x / treeParams.CellSize.x),
                Mathf.CeilToInt(bounds.size.y / treeParams.CellSize.y),
                Mathf.CeilToInt(bounds.size.z / treeParams.CellSize.z)
            );
            cellWorldSize = treeParams.CellSize;
            // Coordinates are stored before the cell array exists; GetCoordinate only needs bounds
            // and cell size, which must be set above first.
            if (lights.Length > 0)
            {
                // Determine the cell coordinate of each light.
                foreach (LightSource light in lights)
                {
                    // Directional lights have no position-bound cell, so they keep whatever
                    // coordinate they had.
                    if (light.IsDirectional) continue;
                    light.CellCoordinate = GetCoordinate(light.Position);
                }
            }
            if (probes.Length > 0)
            {
                // Determine the cell coordinate of each probe.
                foreach (DynamicLightProbe probe in probes)
                {
                    probe.CellCoordinate = GetCoordinate(probe.Position);
                }
            }
            cells = new LightVisibilityTreeCell[size.x, size.y, size.z];
            coord = Vector3Int.zero;
            for (int x = 0; x < size.x; x++)
            {
                coord.x = x;
                for (int y = 0; y < size.y; y++)
                {
                    coord.y = y;
                    for (int z = 0; z < size.z; z++)
                    {
                        coord.z = z;
                        // Every index inside the loop is below size, so this test always passes
                        // here.
                        if (!IsWithinBounds(coord))
                        {
                            continue;
                        }
                        cell = new LightVisibilityTreeCell(coord);
                        cells[x, y, z] = cell;
                        if (localLights.Count > 0)
                        {
                            localLights.Clear();
                        }
                        if (localProbes.Count > 0)
                        {
                            localProbes.Clear();
                        }
                    }
                }
            }
            foreach (LightSource light in lights)
            {
                // Dynamic lights still got a CellCoordinate above, but are not placed in any cell
                // here.
                if (light.IsDirectional || light.IsDynamic)
                {
                    // Directional lights are not added to the tree,
                    // and dynamic lights are updated every frame
                    // if they are visible.
                    continue;
                }
                AddLight(light);
            }
            foreach (DynamicLightProbe probe in probes)
            {
                AddProbe(probe);
            }
            // Probes are added for every probe found, with no static or dynamic filter unlike
            // lights.
            generatedCells = true;
        }

        /// <summary>
        /// Update the tree each frame.
        /// </summary>
        public void Update()
        {
            if (dirtyCells.Count > 0)
            {
                // Iterating backwards lets RemoveAt drop entries without skipping the next one.
                for (int i = dirtyCells.Count - 1; i >= 0; i--)
                {
                    // A cell marked dirty stays dirty for one extra Update, since SetDirty(true)
                    // sets updateFrames to 1.
                    if (dirtyCells[i].updateFrames > 0)
                    {
                        dirtyCells[i].updateFrames--;
                        continue;
                    }
                    // A cell marked dirty twice sits in the list twice; the first copy to finish
                    // clears the flag for both.
                    dirtyCells[i].SetDirty(false);
                    dirtyCells.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Adds the given light to all tree cells overlapping the light range.
        /// </summary>
        /// <param name="light">The light to add.</param>
        public void AddLight(LightSource light)
        {
            Vector3 lightPos = light.transform.position;
            float lightRange = light.LightRange;
            // Squared range is compared with the squared distance below to avoid a square root per
            // cell.
            float lightRangeSqEx = lightRange * lightRange;
            Vector3Int coordinateMin = GetCoordinate(
                new Vector3(
                    lightPos.x - lightRange,
                    lightPos.y - lightRange,
                    lightPos.z - lightRange
                )
            );
            Vector3Int coordinateMax = GetCoordinate(
                new Vector3(
                    lightPos.x + lightRange,
                    lightPos.y + lightRange,
                    lightPos.z + lightRange
                )
            );
            // The min and max coordinates are stored so RemoveLight can visit the same cells
            // later, even after the light has moved.
            light.CellCoordinateMin = coordinateMin;
            light.CellCoordinateMax = coordinateMax;
            Vector3Int coord = Vector3Int.zero;
            Vector3 cellPosMin = Vector3.zero;
            Vector3 cellPosCenter = Vector3.zero;
            Vector3 cellPosMax = Vector3.zero;
            Vector3 extendCellCenter = cellWorldSize * 0.5f;
            Vector3 closestPoint = Vector3.zero;
            Vector3 closestDelta = Vector3.zero;
            bool isSpot = light.LightType == LightType.Spot;
            // Min and max can fall outside the grid; TryGetCell skips those coordinates.
            for (int x = coordinateMin.x; x <= coordinateMax.x; x++)
            {
                coord.x = x;
                cellPosMin.x = bounds.min.x + (coord.x * cellWorldSize.x);
                cellPosCenter.x = cellPosMin.x + extendCellCenter.x;
                cellPosMax.x = cellPosCenter.x + extendCellCenter.x;
                // Clamping the light position into the cell box gives the nearest point of the
                // cell; its distance to the light is zero when the light is inside.
                closestPoint.x = Mathf.Clamp(lightPos.x, cellPosMin.x, cellPosMax.x);
                closestDelta.x = closestPoint.x - lightPos.x;
                for (int y = coordinateMin.y; y <= coordinateMax.y; y++)
                {
                    coord.y = y;
                    cellPosMin.y = bounds.min.y + (coord.y * cellWorldSize.y);
                    cellPosCenter.y = cellPosMin.y + extendCellCenter.y;
                    cellPosMax.y = cellPosCenter.y + extendCellCenter.y;
                    closestPoint.y = Mathf.Clamp(lightPos.y, cellPosMin.y, cellPosMax.y);
                    closestDelta.y = closestPoint.y - lightPos.y;
                    for (int z = coordinateMin.z; z <= coordinateMax.z; z++)
                    {
                        coord.z = z;
                        // The duplicate check keeps a light from being listed twice in one cell
                        // when AddLight is called again.
                        if (!TryGetCell(coord, out LightVisibilityTreeCell cell) ||
                            cell.lights.Contains(light))
                        {
                            continue;
                        }
                        cellPosMin.z = bounds.min.z + (coord.z * cellWorldSize.z);
                        cellPosCenter.z = cellPosMin.z + extendCellCenter.z;
                        cellPosMax.z = cellPosCenter.z + extendCellCenter.z;
                        closestPoint.z = Mathf.Clamp(lightPos.z, cellPosMin.z, cellPosMax.z);
                        closestDelta.z = closestPoint.z - lightPos.z;
                        // A cell counts as lit only when its nearest point is strictly within
                        // range. Spot lights must also pass the cone test, unless no primary Unity
                        // light is found, in which case the range test alone decides.
                        if (closestDelta.sqrMagnitude < lightRangeSqEx &&
                            (!isSpot ||
                            !light.TryGetPrimaryLight(out Light unitySpot) ||
                            SpotlightIntersectsAABB(unitySpot, cellPosCenter, extendCellCenter)))
                        {
                            cell.AddLight(light);
                            SetCellDirty(cell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the given light from all cells that contain it.
        /// </summary>
        /// <param name="light">The light to remove.</param>
        public void RemoveLight(LightSource light)
        {
            Vector3Int coordinateMin = light.CellCoordinateMin;
            Vector3Int coordinateMax = light.CellCoordinateMax;
            Vector3Int coord = Vector3Int.zero;
            for (int x = coordinateMin.x; x <= coordinateMax.x; x++)
            {
                coord.x = x;
                for (int y = coordinateMin.y; y <= coordinateMax.y; y++)
                {
                    coord.y = y;
                    for (int z = coordinateMin.z; z <= coordinateMax.z; z++)
                    {
                        coord.z = z;
                        if (!TryGetCell(coord, out LightVisibilityTreeCell cell))
                        {
                            continue;
                        }
                        // Only cells that really held the light are marked dirty.
                        if (!cell.lights.Remove(light))
                        {
                            continue;
                        }
                        SetCellDirty(cell);
                        cell.hasLights = cell.lights.Count > 0;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the given light in the voxel tree which is necessary if
        /// the position of the light has changed.
        /// </summary>
        /// <param name="light">The light to update.</param>
        public void UpdateLight(LightSource light)
        {
            // Only the cell holding the light position is compared, so moving within one cell
            // keeps the old cell set even if the range now reaches other cells.
            Vector3Int oldCoordinate = light.CellCoordinate;
            Vector3Int newCoordinate = GetCoordinate(light.Position);
            if (newCoordinate == oldCoordinate)
            {
                return;
            }
            // Removal must run first, because it reads the min and max coordinates that AddLight
            // overwrites.
            RemoveLight(light);
            AddLight(light);
            light.CellCoordinate = newCoordinate;
        }

        /// <summary>
        /// Adds the given probe to all cells in the tree which are in
        /// range of the given probe.
        /// </summary>
        /// <param name="probe">The probe to add to the tree.</param>
        public void AddProbe(DynamicLightProbe probe)
        {
            Vector3 probePos = probe.Position;
            float probeRange = probe.LightRange;
            Vector3Int coordinateMin = GetCoordinate(
                new Vector3(
                    probePos.x - probeRange,
                    probePos.y - probeRange,
                    probePos.z - probeRange
                )
            );
            Vector3Int coordinateMax = GetCoordinate(
                new Vector3(
                    probePos.x + probeRange,
                    probePos.y + probeRange,
                    probePos.z + probeRange
                )
            );
            probe.CellCoordinateMin = coordinateMin;
            probe.CellCoordinateMax = coordinateMax;
            Vector3Int coord = Vector3Int.zero;
            Vector3 cellPosMin = Vector3.zero;
            Vector3 cellPosCenter = Vector3.zero;
            Vector3 cellPosMax = Vector3.zero;
            Vector3 extendCellCenter = cellWorldSize * 0.5f;
            for (int x = coordinateMin.x; x <= coordinateMax.x; x++)
            {
                coord.x = x;
                cellPosMin.x = bounds.min.x + (coord.x * cellWorldSize.x);
                cellPosCenter.x = cellPosMin.x + extendCellCenter.x;
                cellPosMax.x = cellPosCenter.x + extendCellCenter.x;
                for (int y = coordinateMin.y; y <= coordinateMax.y; y++)
                {
                    coord.y = y;
                    cellPosMin.y = bounds.min.y + (coord.y * cellWorldSize.y);
                    cellPosCenter.y = cellPosMin.y + extendCellCenter.y;
                    cellPosMax.y = cellPosCenter.y + extendCellCenter.y;
                    for (int z = coordinateMin.z; z <= coordinateMax.z; z++)
                    {
                        coord.z = z;
                        if (!TryGetCell(coord, out LightVisibilityTreeCell cell))
                        {
                            continue;
                        }
                        cellPosMin.z = bounds.min.z + (coord.z * cellWorldSize.z);
                        cellPosCenter.z = cellPosMin.z + extendCellCenter.z;
                        cellPosMax.z = cellPosCenter.z + extendCellCenter.z;
                        // Nearest point of the cell to the probe, as in AddLight. Cells at exactly
                        // the probe range are excluded.
                        if ((Vector3.Min(Vector3.Max(probePos, cellPosMin), cellPosMax) - probePos).magnitude >= probeRange)
                        {
                            continue;
                        }
                        if (!cell.probes.Contains(probe))
                        {
                            cell.AddProbe(probe);
                            SetCellDirty(cell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the given probe from all cells that contain it.
        /// </summary>
        /// <param name="probe">The probe to remove.</param>
        public void RemoveProbe(DynamicLightProbe probe)
        {
            Vector3Int coordinateMin = probe.CellCoordinateMin;
            Vector3Int coordinateMax = probe.CellCoordinateMax;
            Vector3Int coord = Vector3Int.zero;
            for (int x = coordinateMin.x; x <= coordinateMax.x; x++)
            {
                coord.x = x;
                for (int y = coordinateMin.y; y <= coordinateMax.y; y++)
                {
                    coord.y = y;
                    for (int z = coordinateMin.z; z <= coordinateMax.z; z++)
                    {
                        coord.z = z;
                        if (!TryGetCell(coord, out LightVisibilityTreeCell cell))
                        {
                            continue;
                        }
                        if (!cell.probes.Remove(probe))
                        {
                            continue;
                        }
                        SetCellDirty(cell);
                        cell.hasProbes = cell.probes.Count > 0;
                    }
                }
            }
        }

        /// <summary>
        /// Sets a cell to be marked as dirty.
        /// </summary>
        /// <param name="cell">The cell to set.</param>
        private void SetCellDirty(LightVisibilityTreeCell cell)
        {
            // Marking an already dirty cell adds it to the list again and resets its one-frame
            // countdown.
            cell.SetDirty(true);
            dirtyCells.Add(cell);
        }

        /// <summary>
        /// Finds all neighboring cells around the cell at the given position
        /// by looping through the neighbouring coordinates.
        /// </summary>
        /// <param name="position">The position to search around.</param>
        /// <param name="neighboringCellCount">The number of neighboring cells to find.</param>
        /// <param name="cellList">The cell list to populate.</param>
        /// <returns>True if neighboring cells were found.</returns>
        public bool FindCells(Vector3 position, int neighboringCellCount, ref List<LightVisibilityTreeCell> cellList) =>
            FindCells(GetCoordinate(position), neighboringCellCount, ref cellList);

        /// <summary>
        /// Finds all neighboring cells around the cell at the given coordinate
        /// by looping through the neighbouring coordinates.
        /// </summary>
        /// <param name="coordinate">The coordinate to search around.</param>
        /// <param name="neighboringCellCount">The number of neighboring cells to find.</param>
        /// <param name="cellList">The cell list to populate.</param>
        /// <returns>True if neighboring cells were found.</returns>
        public bool FindCells(Vector3Int coordinate, int neighboringCellCount, ref List<LightVisibilityTreeCell> cellList)
        {
            Vector3Int coord = Vector3Int.zero;
            // A neighbour count of n covers a cube of (2n+1) cells per axis; n = 1 gives up to 27
            // cells, fewer at the grid edges.
            Vector3Int coordMin = coordinate - Vector3Int.one * neighboringCellCount;
            Vector3Int coordMax = coordinate + Vector3Int.one * neighboringCellCount;
            LightVisibilityTreeCell cell;
            bool foundCells = false;
            for (int x = coordMin.x; x <= coordMax.x; x++)
            {
                for (int y = coordMin.y; y <= coordMax.y; y++)
                {
                    for (int z = coordMin.z; z <= coordMax.z; z++)
                    {
                        coord = new Vector3Int(x, y, z);
                        if (TryGetCell(coord, out cell))
                        {
                            // Results are appended without clearing, so the caller owns emptying
                            // the list. A cell may be null when the tree was cleared and not
                            // regenerated.
                            cellList.Add(cell);
                            foundCells = true;
                        }
                    }
                }
            }
            return foundCells;
        }

        /// <summary>
        /// Gets the cell containing the given position.
        /// </summary>
        /// <param name="position">The position to get a cell from.</param>
        /// <param name="cell">The cell found at the given position.</param>
        /// <returns>True if a cell was found at the given position.</returns>
        public bool TryGetCell(Vector3 position, out LightVisibilityTreeCell cell) =>
            TryGetCell(GetCoordinate(position), out cell);

        /// <summary>
        /// Gets the cell at the given coordinate in this tree.
        /// </summary>
        /// <param name="coordinate">The coordinate of the cell to get.</param>
        /// <param name="cell">The cell which was found.</param>
        /// <returns>True if a cell was found at the given coordinate.</returns>
        public bool TryGetCell(Vector3Int coordinate, out LightVisibilityTreeCell cell)
        {
            if (IsWithinBounds(coordinate))
            {
                cell = cells[
                    coordinate.x,
                    coordinate.y,
                    coordinate.z];
                return true;
            }
            cell = null;
            return false;
        }

        /// <summary>
        /// Gets the cell coordinate at the given position.
        /// </summary>
        /// <param name="position">The position to get the coordinate of.</param>
        /// <param name="coordinate">The coordinate found at the given position.</param>
        /// <returns>True if a coordinate was found at the given position.</returns>
        public bool TryGetCoordinate(Vector3 position, out Vector3Int coordinate)
        {
            coordinate = GetCoordinate(position);
            return IsWithinBounds(coordinate);
        }

        /// <summary>
        /// Gets the position in world coordinates of the given coordinate.
        /// This doesn't take into account bounds.
        /// </summary>
        /// <param name="coordinate">The coordinate to get the world position of.</param>
        /// <returns>The position the coordinate represents.</returns>
        public Vector3 GetWorldPos(Vector3Int coordinate) =>
            new Vector3(bounds.min.x + (coordinate.x * cellWorldSize.x),
                bounds.min.y + (coordinate.y * cellWorldSize.y),
                bounds.min.z + (coordinate.z * cellWorldSize.z));

        /// <summary>
        /// Gets the coordinate of the given position.
        /// </summary>
        /// <param name="position">The position to get the coordinate at.</param>
        /// <returns>The coordinate the position lies in.</returns>
        public Vector3Int GetCoordinate(Vector3 position)
        {
            // Positions outside the bounds give negative or too-large coordinates rather than
            // being clamped. With a minimum x of 0 and 50-unit cells, x = 120 gives cell 2 and x =
            // -1 gives cell -1.
            float relX = (position.x - bounds.min.x) / cellWorldSize.x;
            float relY = (position.y - bounds.min.y) / cellWorldSize.y;
            float relZ = (position.z - bounds.min.z) / cellWorldSize.z;
            return new Vector3Int(Mathf.FloorToInt(relX), Mathf.FloorToInt(relY), Mathf.FloorToInt(relZ));
        }

        /// <summary>
        /// Sets a cell in the tree.
        /// </summary>
        /// <param name="coordinate">The coordinate to set the given cell to.</param>
        /// <param name="cell">The cell to set.</param>
        public void SetCell(Vector3Int coordinate, LightVisibilityTreeCell cell)
        {
            if (!IsWithinBounds(coordinate))
            {
                return;
            }
            // Replaces the cell without touching the dirty list or any light's stored coordinate
            // range.
            cells[
                coordinate.x,
                coordinate.y,
                coordinate.z] = cell;
        }

        /// <summary>
        /// Returns true if the given position lies in the bounds of the tree.
        /// </summary>
        /// <param name="position">The position to check bounds for.</param>
        /// <returns>True if the position lies in the bounds of the tree.</returns>
        public bool IsWithinBounds(Vector3 position) =>
            position.x >= bounds.min.x && position.x <= bounds.max.x &&
            position.y >= bounds.min.y && position.y <= bounds.max.y &&
            position.z >= bounds.min.z && position.z <= bounds.max.z;

        /// <summary>
        /// Returns true if the given coordinate lies in the bounds of the tree.
        /// </summary>
        /// <param name="coordinate">The coordinate to check bounds for.</param>
        /// <returns>True if the coordinate lies in the bounds of the tree.</returns>
        public bool IsWithinBounds(Vector3Int coordinate) =>
            coordinate.x >= 0 && coordinate.x < size.x &&
            coordinate.y >= 0 && coordinate.y < size.y &&
            coordinate.z >= 0 && coordinate.z < size.z;

        //+====================================================================+
        // Static Functions
        //+====================================================================+

        /// <summary>
        /// Returns true if the spotlight intersects the given AABB.
        /// </summary>
        /// <param name="spotlight">The spotlight to check collision with.</param>
        /// <param name="aabbCenter">The AABB to check collision for.</param>
        /// <param name="aabbExtents">The AABB extents to check collision for.</param>
        public static bool SpotlightIntersectsAABB(
            Light spotlight,
            Vector3 aabbCenter,
            Vector3 aabbExtents
        )
        {
            // Sphere radius around the box, taken as the largest extent times the square root of
            // 2. This is not the full cube diagonal, which would use the square root of 3.
            float coR = Mathf.Max(aabbExtents.x, Mathf.Max(aabbExtents.y, aabbExtents.z)) * 1.414213562f;
            Vector3 v = aabbCenter - spotlight.transform.position;
            float lhsVsq = Vector3.Dot(v, v);
            float v_dot_coD = Vector3.Dot(v, spotlight.transform.forward);
            // Unity's spotAngle is the full cone angle, and it is used unhalved here, so the test
            // uses a cone twice as wide as the light.
            float a = spotlight.spotAngle * Mathf.Deg2Rad;
            // Cone test: the perpendicular distance weighted by cos, minus the axial distance
            // weighted by sin, gives the signed distance from the cone surface. The cell fails
            // when that exceeds the sphere radius.
            bool coneFail = (Mathf.Cos(a) * Mathf.Sqrt(lhsVsq - v_dot_coD * v_dot_coD)
                - v_dot_coD * Mathf.Sin(a)) > coR;
            // Cells whose centre lies further along the axis than the range plus the sphere radius
            // are rejected. Cells behind the light beyond the radius are rejected too.
            bool rangeFail = v_dot_coD > coR + spotlight.range;
            bool endFail = v_dot_coD < -coR;
            return !(coneFail || rangeFail || endFail);
        }
    }
}
