/*
 * Draws a ribbon trail between two transforms, `origin` and `target`, as this object moves, and
 * renders it as a mesh on a separate GameObject. After the start delay, `Update` samples both
 * positions into time-stamped points. Each frame it either adds a new point or moves the newest
 * one, depending on how far this transform has moved and how much the target path bends. It then
 * drops points older than `lifeTime` and rebuilds the mesh in `DrawPoints`. When `parent` is set,
 * points are stored in its local space, and `SetTrailParent` converts stored points before moving
 * the trail object. The `colors` and `sizes` arrays map each point's age to its colour and extra
 * width.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.FX
{
    public class MeleeTrailFX : FXObject
    {
        /// <summary>
        /// Seconds a point lives after it is created. `DrawPoints` also divides by it to get the
        /// age fraction `t`, which runs from 0 to 1.
        /// </summary>
        public float lifeTime = 1f;

        /// <summary>
        /// Both limits are compared as squares against how far this transform has moved since the
        /// last point was created. `Start` caches the squares once, so edits made after `Start`
        /// have no effect.
        /// </summary>
        public float minVertexDistance = 0.1f;
        public float maxVertexDistance = 10f;
        /// <summary>
        /// While there are fewer points than this, every move past the minimum distance adds a
        /// point. At or above it, the angle and maximum-distance test decides instead, and that
        /// test reads the last three points.
        /// </summary>
        public int pointCountMax = 3;

        /// <summary>
        /// In degrees, since `Vector3.Angle` returns degrees.
        /// </summary>
        public float maxAngle = 3f;

        public Material material;

        public bool startPlaying;
        /// <summary>
        /// When set and no parent is assigned, `Start` uses the main camera's transform as the
        /// parent.
        /// </summary>
        public bool parentCamera;
        public Transform parent;

        public Transform origin;

        public Transform target;

        public float delayTime;

        /// <summary>
        /// Sampled by point age, from index 0 for a new point to the last index at expiry. If
        /// empty, the colour fades from white to clear.
        /// </summary>
        public Color[] colors;

        /// <summary>
        /// Sampled by age like `colors` and added to both ends of each segment. If empty, the width
        /// is zero.
        /// </summary>
        public float[] sizes;

        /// <summary>
        /// Once the trail is not playing and every point has expired, both the trail object and
        /// this GameObject are destroyed.
        /// </summary>
        public bool autoDestruct;

        private float delayTimer;
        private float minVertexDistanceSqr;
        private float maxVertexDistanceSqr;

        /// <summary>
        /// Position of this transform when the last point was created. `UpdatePoint` leaves it
        /// alone, so the measured distance keeps growing until a new point is made.
        /// </summary>
        private Vector3 lastPosition;

        private List<Point> pointList;
        private List<Point> vertPointList;

        private Transform tr;
        private Transform trailTr;

        private GameObject trailObj;

        private MeshFilter mf;

        private MeshRenderer mr;
        private Mesh mesh;

        #region Point class

        /// <summary>
        /// A sample of both ends of the blade. The positions are in parent-local space when a
        /// parent is set and in world space otherwise. `time` is the creation time and is never
        /// changed afterwards.
        /// </summary>
        public struct Point
        {
            public float time;
            public Vector3 origin;
            public Vector3 target;
        }

        #endregion

        #region Main loops

        /// <summary>
        /// The lists are created here so that `SetTrailParent` can run before `Start`.
        /// </summary>
        private void Awake()
        {
            tr = GetComponent<Transform>();
            pointList = new List<Point>();
            vertPointList = new List<Point>();
        }

        private void Start()
        {
            if (parentCamera && !parent)
            {
                parent = Camera.main.transform;
            }

            lastPosition = tr.position;
            minVertexDistanceSqr = minVertexDistance * minVertexDistance;
            maxVertexDistanceSqr = maxVertexDistance * maxVertexDistance;

            delayTimer = delayTime;

            // The trail object may already exist if `SetTrailParent` was called earlier.
            if (trailObj == null)
            {
                GenerateMeshObject();
            }

            // Keeps `isPlaying` true if it was already set before `Start`.
            isPlaying = isPlaying || startPlaying;
        }

        private void Update()
        {
            // While the delay is counting down, nothing is sampled, expired or drawn.
            if (delayTimer > 0f)
            {
                delayTimer -= Time.deltaTime;
            }
            else
            {
                // `Destroy` takes effect at the end of the frame, so the rest of this `Update`
                // still runs once.
                if (autoDestruct && !isPlaying && pointList.Count == 0)
                {
                    Destroy(trailObj);
                    Destroy(gameObject);
                }

                var distanceSqr = (lastPosition - tr.position).sqrMagnitude;

                if (isPlaying)
                {
                    if (distanceSqr >= minVertexDistanceSqr)
                    {
                        var create = false;

                        if (pointList.Count < pointCountMax)
                        {
                            create = true;
                        }
                        else
                        {
                            // These are the last two segments of the target path. For example,
                            // three collinear target points give an angle of 0, so no point is
                            // added unless the distance exceeds the maximum. Instead the newest
                            // point is dragged along, stretching a straight segment.
                            var pointCount = pointList.Count;
                            var vecAngle = (pointList[pointCount - 2].target - pointList[pointCount - 3].target);
                            var vecNext = (pointList[pointCount - 1].target - pointList[pointCount - 2].target);

                            if (Vector3.Angle(vecAngle, vecNext) > maxAngle || distanceSqr > maxVertexDistanceSqr)
                            {
                                create = true;
                            }
                        }

                        if (create)
                        {
                            GeneratePoint();
                        }
                        else
                        {
                            // Moving the last point rather than adding one keeps straight sweeps
                            // down to a few points.
                            UpdatePoint(pointList.Count - 1);
                        }
                    }
                    else
                    {
                        // Below the minimum distance, the newest point still follows `origin` and
                        // `target`, so the trail's tip stays attached.
                        if (pointList.Count > 0)
                        {
                            UpdatePoint(pointList.Count - 1);
                        }
                    }
                }
                else
                {
                    if (delayTime > 0f)
                    {
                        // Re-arms the delay, so resuming play waits again. While stopped, the
                        // expiry and redraw below therefore run only once each time the delay runs
                        // out.
                        delayTimer = delayTime;
                    }
                }

                if (pointList.Count > 0)
                {
                    ClearExpiredPoints(pointList);

                    if (pointList.Count == 0)
                    {
                        // `DrawPoints` needs at least two points, so the mesh is emptied here once
                        // the last point has expired.
                        mesh.Clear();
                    }

                    vertPointList = pointList;

                    if (vertPointList.Count > 1)
                    {
                        DrawPoints();
                    }
                }
            }
        }

        #endregion

        #region Points generation

        /// <summary>
        /// Creates the trail object separately so it does not move with this transform. It sits at
        /// its parent's origin with no rotation, so parent-local point coordinates can be used
        /// directly as vertices. With no parent, the point coordinates are world positions.
        /// </summary>
        private GameObject GenerateMeshObject()
        {
            trailObj = new GameObject(tr.name + "Trail");
            trailTr = trailObj.transform;
            trailTr.parent = parent ? parent : null;
            trailTr.localPosition = Vector3.zero;
            trailTr.localRotation = Quaternion.identity;
            mf = trailObj.AddComponent(typeof(MeshFilter)) as MeshFilter;
            mr = trailObj.AddComponent(typeof(MeshRenderer)) as MeshRenderer;
            mr.material = material;

            mesh = new Mesh();
            mesh.name = name + "TrailMesh";
            mf.mesh = mesh;

            return trailObj;
        }

        /// <summary>
        /// Converts each stored point out of the old parent's space into world space, then into the
        /// new parent's space, so the existing trail keeps its world placement. It then reattaches
        /// the trail object at that parent's origin.
        /// </summary>
        public void SetTrailParent(Transform trailParent)
        {
            if (trailObj == null)
            {
                GenerateMeshObject();
            }

            var prevScale = trailTr.localScale;
            for (var i = 0; i < pointList.Count; i++)
            {
                var point = pointList[i];
                if (parent)
                {
                    point.origin = parent.TransformPoint(point.origin);
                    point.target = parent.TransformPoint(point.target);
                }
                if (trailParent)
                {
                    point.origin = trailParent.InverseTransformPoint(point.origin);
                    point.target = trailParent.InverseTransformPoint(point.target);
                }
                pointList[i] = point;
            }
            parent = trailParent;
            trailTr.SetParent(trailParent);
            trailTr.localPosition = Vector3.zero;
            trailTr.localRotation = Quaternion.identity;
            // `SetParent` keeps world scale by default, which changes `localScale`; the previous
            // local scale is restored here.
            trailTr.localScale = prevScale;
        }

        /// <summary>
        /// Resetting `lastPosition` here makes the next distance test measure from this point.
        /// </summary>
        private void GeneratePoint()
        {
            var point = new Point();

            var originPosition = origin.position;
            var targetPosition = target.position;

            if(parent)
            {
                originPosition = parent.InverseTransformPoint(originPosition);
                targetPosition = parent.InverseTransformPoint(targetPosition);
            }

            point.origin = originPosition;
            point.target = targetPosition;
            point.time = Time.time;

            pointList.Add(point);
            lastPosition = tr.position;
        }

        /// <summary>
        /// Refreshes the positions but keeps the original time stamp, so a point that is dragged
        /// along still expires relative to when it was created.
        /// </summary>
        private void UpdatePoint(int index)
        {
            var point = pointList[index];

            var originPosition = origin.position;
            var targetPosition = target.position;

            if(parent)
            {
                originPosition = parent.InverseTransformPoint(originPosition);
                targetPosition = parent.InverseTransformPoint(targetPosition);
            }

            point.origin = originPosition;
            point.target = targetPosition;

            pointList[index] = point;
        }

        private void ClearExpiredPoints(List<Point> points)
        {
            // Expired points are gathered first because removing from a list while enumerating it
            // with `foreach` throws.
            var clearList = new List<Point>();

            foreach (var point in points)
            {
                var timeDiff = Time.time - point.time;

                if (timeDiff > lifeTime)
                {
                    clearList.Add(point);
                }
            }

            foreach (var point in clearList)
            {
                points.Remove(point);
            }
        }

        /// <summary>
        /// Builds two vertices per point: the origin side at index `2i` and the target side at
        /// `2i+1`. Each pair of neighbouring points forms a quad made of two triangles. For
        /// example, 3 points give 6 vertices and 12 indices, and i=1 writes the triangles (0,1,2)
        /// and (3,2,1).
        /// </summary>
        private void DrawPoints()
        {
            var pointCount = vertPointList.Count;
            var vertices = new Vector3[pointCount * 2];
            var uvs = new Vector2[pointCount * 2];
            var tris = new int[(pointCount - 1) * 6];
            var colors = new Color[pointCount * 2];

            for (var i = 0; i < pointCount; i++)
            {
                var point = vertPointList[i];
                var t = (Time.time - point.time) / lifeTime;
                var color = Color.Lerp(Color.white, Color.clear, t);

                #region Color calculation

                //Handling the colors from array of colors
                if (this.colors.Length > 0)
                {
                    // For example, with 3 colours and t=0.75, `value` is 1.5, the floor is 1, the
                    // ceiling is 2 and `lerp` is 0.5, giving the halfway blend of `colors[1]` and
                    // `colors[2]`. The ceiling's lower bound of 1 keeps it above the floor near
                    // t=0. The second clamp then pulls both indices back in range for a single
                    // colour or for t above 1.
                    var value = t * (this.colors.Length - 1);
                    var floorValue = Mathf.Floor(value);
                    var ceilValue = Mathf.Clamp(Mathf.Ceil(value), 1f, this.colors.Length - 1);
                    var lerp = Mathf.InverseLerp(floorValue, ceilValue, value);
                    floorValue = Mathf.Clamp(floorValue, 0, this.colors.Length - 1);
                    ceilValue = Mathf.Clamp(ceilValue, 0, this.colors.Length - 1);

                    color = Color.Lerp(this.colors[(int)floorValue], this.colors[(int)ceilValue], lerp);
                }

                #endregion

                #region Size calculation

                var size = 0f;

                //Handling the sizes from array of sizes
                if (sizes.Length > 0)
                {
                    // Uses the same index and blend scheme as the colours. For example, with sizes
                    // {0, 2} and t=0.25, the size is 0.5.
                    var value = t * (sizes.Length - 1);
                    var floorValue = Mathf.Floor(value);
                    var ceilValue = Mathf.Clamp(Mathf.Ceil(value), 1f, sizes.Length - 1);
                    var lerp = Mathf.InverseLerp(floorValue, ceilValue, value);
                    floorValue = Mathf.Clamp(floorValue, 0, sizes.Length - 1);
                    ceilValue = Mathf.Clamp(ceilValue, 0, sizes.Length - 1);

                    size = Mathf.Lerp(sizes[(int)floorValue], sizes[(int)ceilValue], lerp);
                }

                #endregion

                #region Geometry calculation

                //Generating and setting the vertices, tris and uvs
                var direction = (point.target - point.origin).normalized;
                // Pushes each end outward along the origin-to-target direction by half the size,
                // so the ribbon is longer than the blade by `size`.
                vertices[i * 2] = point.origin - direction * (size * 0.5f);
                vertices[i * 2 + 1] = point.target + direction * (size * 0.5f);
                // The local `colors` array here shadows the field, which is why the field is read
                // as `this.colors` above.
                colors[i * 2] = colors[i * 2 + 1] = color;

                // U runs along the trail from 0 up to (n-1)/n, and V is 0 on the origin edge and 1
                // on the target edge.
                var vertIndex = (float)i / (float)pointCount;
                uvs[i * 2] = new Vector2(vertIndex, 0f);
                uvs[i * 2 + 1] = new Vector2(vertIndex, 1f);

                if (i > 0)
                {
                    tris[(i - 1) * 6] = i * 2 - 2;
                    tris[(i - 1) * 6 + 1] = i * 2 - 1;
                    tris[(i - 1) * 6 + 2] = i * 2;
                    tris[(i - 1) * 6 + 3] = i * 2 + 1;
                    tris[(i - 1) * 6 + 4] = i * 2;
                    tris[(i - 1) * 6 + 5] = i * 2 - 1;
                }

                #endregion
            }

            // Clearing first stops the old triangle indices from pointing past a shorter new
            // vertex array while the vertices are being assigned.
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.uv = uvs;
            mesh.triangles = tris;
        }

        #endregion
    }
}
