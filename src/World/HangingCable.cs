/*
 * Simulates a cable that hangs between the first two anchor transforms as a chain of nodes and
 * draws it with a LineRenderer. GenerateCable lays the nodes in a straight line between the
 * anchors. It runs lazily from Start or from the frame update, and runs again after the component
 * is re-enabled. Each fixed step moves the interior nodes by Verlet integration with a downward
 * pull from slack, then runs five passes of distance constraints. If any anchor has moved, the
 * nodes are first reset to the straight line. The frame update copies node positions into the
 * renderer and advances texture scrolling on a per-instance material copy that is destroyed with
 * the object.
 */
using UnityEngine;
using Elnevel.Sound;
using Elnevel.Rendering;

namespace Elnevel.World
{
    public class HangingCable : Entity.EntityBehaviour
    {
        private static readonly int textureScrollXProp = Shader.PropertyToID("_TextureScrollX");
        private static readonly int textureScrollYProp = Shader.PropertyToID("_TextureScrollY");
        private static readonly int mainTextureProp = Shader.PropertyToID("_MainTex_ST");

        /// <summary>
        /// One Verlet node: point is the current position and lastPoint the previous step's, so
        /// their difference acts as the node's velocity, and startPoint records where the node was
        /// placed.
        /// </summary>
        public struct CableNode
        {
            public Vector3 point;
            public Vector3 lastPoint;
            public Vector3 startPoint;

            public CableNode(Vector3 point)
            {
                this.point = point;
                this.lastPoint = point;
                this.startPoint = point;
            }

            /// <summary>
            /// Moves the current position into lastPoint before storing the new one, so the move
            /// just made becomes the velocity carried into the next step.
            /// </summary>
            public void SetPoint(Vector3 point)
            {
                this.lastPoint = this.point;
                this.point = point;
            }
        }

        [SerializeField]
        private LineRenderer lineRenderer;
        [SerializeField]
        private RendererGroup rendererGroup;
        [SerializeField]
        private Transform[] anchors;
        [Range(0, 10)]
        [SerializeField]
        private int subdivisions = 5;
        [SerializeField]
        private float width = 0.1f;
        [SerializeField]
        private float scrollSpeed = 0;
        [Min(0)]
        [SerializeField]
        private float slack = 0;
        [SerializeField]
        private float mass = 1;
        [SerializeField]
        private float tiling = 1;
        [SerializeField]
        private SoundSource scrollSoundSource;

        private bool hasGenerated;
        private bool isScrolling;
        private Material cableMaterial;
        private int cableAnchorCount;
        private int cableSegmentCount;
        private int cableNodeCount;
        private float cableSegmentLength;
        private float cableSegmentLengthSq;
        private float cableLength;
        private float cableWidth;
        private Vector3 textureOffset;
        private float cableSpringDistance;
        private float cableSpringDistanceSq;
        private Vector3 cableLowestAnchorPoint;
        private Vector2 cableTextureScale;
        private Vector3[] cableAnchors;
        private Vector3[] cablePositions;
        private CableNode[] cableNodes;

        private const float springDeltaMin = 0.75f;
        /// <summary>
        /// This is 0.75 squared, so SpringDistanceSq stays equal to SpringDistance squared.
        /// </summary>
        private const float springDeltaMinSq = 0.5625f;
        /// <summary>
        /// Constraint passes per fixed step; each pass only removes part of the error next to the
        /// anchors, so this count sets how closely segments return to rest length.
        /// </summary>
        private const int constraintLoopCount = 5;

#region Cable Properties
        private float SpringDistance => cableSegmentLength * springDeltaMin;
        private float SpringDistanceSq => cableSegmentLengthSq * springDeltaMinSq;
        /// <summary>
        /// Falls back to Rope when no renderer group is assigned.
        /// </summary>
        public SurfaceTypes SurfaceType => rendererGroup ? rendererGroup.GetSurfaceType() : SurfaceTypes.Rope;
#endregion

        protected override void OnEnable()
        {
            // Clearing the flag makes the next Start or frame update rebuild the cable from the
            // anchors' current positions.
            hasGenerated = false;
        }

        protected override bool ShouldSleep()
        {
            return false;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (lineRenderer == null)
            {
                lineRenderer = GetComponent<LineRenderer>();
            }

            // The cable draws with its own copy of the shared material, so tiling and scrolling
            // affect only this cable; the copy's original scale and offset are kept as the base
            // for those changes.
            if (lineRenderer && lineRenderer.sharedMaterial)
            {
                cableMaterial = new Material(lineRenderer.sharedMaterial);
                cableTextureScale = cableMaterial.mainTextureScale;
                textureOffset = cableMaterial.mainTextureOffset;
                lineRenderer.material = cableMaterial;
            }

            hasGenerated = false;
        }

        void Start()
        {
            if (!hasGenerated)
            {
                GenerateCable();
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            // Generation is retried every frame until it succeeds, for example while anchors is
            // empty; scrolling and drawing wait until then.
            if (!hasGenerated)
            {
                GenerateCable();
            }

            if (hasGenerated)
            {
                if (isScrolling)
                {
                    UpdateCableScrollMotion(Time.deltaTime);
                }

                DrawCable();
            }
        }

        /// <summary>
        /// Physics runs in the fixed step and drawing in the frame update, so the renderer shows
        /// the nodes as the latest fixed step left them.
        /// </summary>
        void FixedUpdate()
        {
            if (hasGenerated)
            {
                if (HaveAnchorsChanged())
                {
                    UpdateCable(true);
                }

                SimulateCable(Time.fixedDeltaTime);
            }
        }

        private bool ShouldGenerate()
        {
            return false;
        }

        public void GenerateCable()
        {
            // With no anchors nothing is built and hasGenerated stays false, so the update keeps
            // retrying; anchors 0 and 1 are read below, so a cable needs at least two.
            if (anchors.Length == 0) return;

            cableAnchorCount = anchors.Length;
            // Example: subdivisions 5 gives 6 segments joined by 7 nodes, with the two end nodes
            // on the anchors.
            cableSegmentCount = subdivisions + 1;
            cableNodeCount = cableSegmentCount + 1;
            cableAnchors = new Vector3[cableAnchorCount];
            cablePositions = new Vector3[cableNodeCount];
            cableNodes = new CableNode[cableNodeCount];
            cableSegmentLength = 0;
            cableSegmentLengthSq = 0;
            cableWidth = width;

            Vector3 end = GetAnchorPoint(0);
            Vector3 start = GetAnchorPoint(1);

            if (cableAnchorCount > 0)
            {
                for (int i = 0; i < cableAnchorCount; i++)
                {
                    cableAnchors[i] = GetAnchorPoint(i);
                }

                cableLowestAnchorPoint = GetCableLowestAnchorPoint();
            }

            CalculateCableLength();

            if (cableSegmentCount > 0)
            {
                // Nodes step from anchor 0 toward anchor 1 in equal steps, so after node count
                // minus one steps the last node lands on anchor 1.
                Vector3 cableDir = (start - end).normalized;
                Vector3 point = end;
                float length = Vector3.Distance(end, start);

                // Both branches give the same value because subdivisions + 1 is 1 when
                // subdivisions is 0; anchors 6 apart with 5 subdivisions give 1, the rest length
                // the constraints later enforce.
                cableSegmentLength = subdivisions > 0 ? length / (subdivisions + 1) : length;
                cableSegmentLengthSq = cableSegmentLength * cableSegmentLength;

                for (int i = 0; i < cableNodeCount; i++)
                {
                    // Initialize cable nodes
                    cableNodes[i] = new CableNode(point);
                    cablePositions[i] = GetLinePoint(point);

                    // Increment point to next node
                    point += cableDir * cableSegmentLength;
                }
            }

            lineRenderer.startWidth = cableWidth;
            lineRenderer.endWidth = cableWidth;
            lineRenderer.positionCount = cablePositions.Length;
            lineRenderer.SetPositions(cablePositions);

            if (cableMaterial)
            {
                // Only the x scale, which runs along a LineRenderer's length, is multiplied by
                // tiling, so the texture repeats along the cable and keeps its scale across the
                // width.
                cableMaterial.mainTextureScale = new Vector2(cableTextureScale.x * tiling, cableTextureScale.y);
            }

            // Reapplies the serialized speed, which sets isScrolling and starts or stops the
            // scroll sound to match.
            SetCableScrollMotion(scrollSpeed);

            hasGenerated = true;
        }

        private bool HaveAnchorsChanged()
        {
            for (int i = 0; i < cableAnchorCount; i++)
            {
                Vector3 pos = GetAnchorPoint(i);

                // The threshold is Mathf.Epsilon on the squared distance, so practically any
                // movement of an anchor counts as a change.
                if (Vector3.SqrMagnitude(cableAnchors[i] - pos) > Mathf.Epsilon)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Snaps every node back onto the straight line between anchors 0 and 1 with lastPoint
        /// equal to point, clearing all carried velocity, so the cable sags again from that line;
        /// with updateAnchors set, it first refreshes the cached anchors and segment length.
        /// </summary>
        private void UpdateCable(bool updateAnchors)
        {
            if (!hasGenerated) return;

            if (cableAnchorCount > 0 && updateAnchors)
            {
                for (int i = 0; i < cableAnchorCount; i++)
                {
                    cableAnchors[i] = anchors[i].position;
                }

                cableLowestAnchorPoint = GetCableLowestAnchorPoint();
                CalculateCableLength();
            }

            if (cableSegmentCount > 0)
            {
                Vector3 end = GetAnchorPoint(0);
                Vector3 start = GetAnchorPoint(1);
                Vector3 cableDir = (start - end).normalized;
                Vector3 point = end;

                for (int i = 0; i < cableNodeCount; i++)
                {
                    CableNode node = cableNodes[i];
                    node.point = point;
                    node.lastPoint = point;
                    node.startPoint = point;
                    cableNodes[i] = node;

                    point += cableDir * cableSegmentLength;
                }
            }
        }

        /// <summary>
        /// Starts from anchor 0's live position and keeps the lowest y among the cached anchors;
        /// because the comparison is strict, the earlier anchor wins a tie.
        /// </summary>
        private Vector3 GetCableLowestAnchorPoint()
        {
            Vector3 point = GetAnchorPoint(0);
            Vector3 checkPoint = point;

            // Find lowest point
            for (int i = 0; i < cableAnchorCount; i++)
            {
                checkPoint = cableAnchors[i];

                if (checkPoint.y < point.y)
                {
                    point = checkPoint;
                }
            }

            return point;
        }

        public float CalculateCableLength()
        {
            Vector3 end = GetAnchorPoint(0);
            Vector3 start = GetAnchorPoint(1);
            float length = Vector3.Distance(end, start);

            // Segment length is recomputed only when the anchor distance differs from the cached
            // cableLength; the distance is returned either way.
            if (cableLength != length)
            {
                cableLength = length;
                cableSegmentLength = subdivisions > 0 ? length / (subdivisions + 1) : length;
                cableSegmentLengthSq = cableSegmentLength * cableSegmentLength;
            }

            return length;
        }

        /// <summary>
        /// Converts each node into the renderer's space and hands the whole array to the
        /// LineRenderer in one call.
        /// </summary>
        private void DrawCable()
        {
            if (cableSegmentCount > 0)
            {
                for (int i = 0; i < cableNodeCount; i++)
                {
                    cablePositions[i] = GetLinePoint(cableNodes[i].point);
                }
            }

            lineRenderer.positionCount = cablePositions.Length;
            lineRenderer.SetPositions(cablePositions);
        }

        private void SimulateCableApproximate()
        {
            if (!hasGenerated) return;

            if (cableSegmentCount > 0)
            {
                Vector3 point;

                for (int i = 0; i < cableNodeCount; i++)
                {
                    point = cableNodes[i].point;
                    point.y -= GetCableHangDistance(i);

                    // SetPoint records the drop as motion, so a following Verlet step would carry
                    // it on.
                    cableNodes[i].SetPoint(point);
                }
            }
        }

        /// <summary>
        /// Only interior nodes are integrated, and the first and last nodes stay on the anchors;
        /// since the rest lengths sum to the straight anchor distance, any sag stretches segments,
        /// so the droop is what the slack pull leaves after the constraint passes.
        /// </summary>
        private void SimulateCable(float deltaTime)
        {
            if (cableSegmentCount > 0)
            {
                CableNode node;
                Vector3 pos, vel;

                for (int i = 1; i < cableNodeCount - 1; i++)
                {
                    node = cableNodes[i];
                    pos = node.point;

                    // The last step's displacement divided by mass is the velocity: mass 1 keeps
                    // it, mass 2 halves it and mass below 1 enlarges it; then slack 2 with a 0.02
                    // step lowers the node a further 0.04.
                    vel = (node.point - node.lastPoint) * (1 / mass);
                    vel.y -= GetCableSlack(i) * deltaTime;
                    pos += vel;

                    cableNodes[i].lastPoint = node.point;
                    cableNodes[i].point = pos;
                }

                // Constraints run after integration, so the positions just moved are pulled back
                // toward segment length before the next draw.
                for (int i_const = 0; i_const < constraintLoopCount; ++i_const)
                {
                    ApplyCableConstraints();
                }
            }
        }

        /// <summary>
        /// Relaxes each neighbouring pair toward cableSegmentLength in order from anchor 0, so each
        /// pair sees the changes the previous pair made.
        /// </summary>
        private void ApplyCableConstraints()
        {
            if (cableSegmentCount > 0)
            {
                Vector3 point0, point1, start, end, center, pos;
                CableNode node0, node1;
                float dist = 0;
                float diff;

                for (int i = 0; i < cableNodeCount - 1; i++)
                {
                    node0 = cableNodes[i];
                    node1 = cableNodes[i + 1];
                    start = node0.point;
                    end = node1.point;
                    point0 = start - end;
                    dist = point0.magnitude;
                    point1 = Vector3.zero;
                    center = Vector3.zero;
                    // Example: rest 1 and dist 1.4 give diff 0.4; the direction runs from node1 to
                    // node0, so the half steps below pull each node 0.2 inward to exactly 1, and a
                    // short pair gets the flipped direction and is pushed apart.
                    diff = Mathf.Abs(dist - cableSegmentLength);

                    // Is node separation distance for constraint?
                    if (dist > cableSegmentLength)
                    {
                        point1 = point0 / dist; // Normalize direction
                    }
                    else
                    {
                        point1 = -point0 / dist; // Normalize direction
                    }

                    // Find center point
                    center = point1 * diff;

                    // Move node left
                    if (i > 0)
                    {
                        // Skipped for the first pair so that anchor node 0 stays fixed; beside an
                        // anchor only the free node moves its half, so a 1.4 gap becomes 1.2 and
                        // later passes remove the rest.
                        pos = node0.point;
                        pos -= center * 0.5f;
                        cableNodes[i].point = pos;
                    }

                    // Move node right
                    if (i + 1 < cableNodeCount - 1)
                    {
                        // Skipped when node i + 1 is the last node, which holds anchor 1.
                        pos = node1.point;
                        pos += center * 0.5f;
                        cableNodes[i + 1].point = pos;
                    }
                }
            }
        }

        private Vector3 GetAnchorPoint(int index)
        {
            // A missing anchor transform reads as the world origin.
            return anchors[index] != null ? anchors[index].position : Vector3.zero;
        }

        private Vector3 GetLinePoint(Vector3 point)
        {
            // Nodes are simulated in world space; when the renderer draws in local space, each
            // point goes through InverseTransformPoint so the two agree.
            return !lineRenderer.useWorldSpace ? tr.InverseTransformPoint(point) : point;
        }

        /// <summary>
        /// Triangular profile that is 0 at both ends and rises linearly to slack at the middle;
        /// with 7 nodes, index 1 has t about 0.167 and gives slack times 0.333, while index 3 has t
        /// 0.5 and gives full slack.
        /// </summary>
        private float GetCableHangDistance(int index)
        {
            if (index == 0 || index == cablePositions.Length - 1)
            {
                return 0;
            }

            float t = (float)index / (cablePositions.Length - 1);
            float factor;

            if (t >= 0.5f)
            {
                factor = Mathf.Lerp(1, 0, (t - 0.5f) / 0.5f);
            }
            else
            {
                factor = Mathf.Lerp(0, 1, t / 0.5f);
            }

            return Mathf.Lerp(0, slack, factor);
        }

        /// <summary>
        /// Zero for the end nodes matches the anchors that SimulateCable leaves in place.
        /// </summary>
        private float GetCableSlack(int index)
        {
            if (index == 0 || index == cablePositions.Length - 1)
            {
                return 0;
            }

            return slack;
        }

        public void SetCableScrollMotion(float scrollMotion)
        {
            this.scrollSpeed = scrollMotion;
            // Any nonzero speed, negative included, counts as scrolling, and Play or Stop is
            // called on every call even when the state is unchanged.
            isScrolling = scrollSpeed != 0;

            if (scrollSoundSource)
            {
                if (isScrolling)
                {
                    scrollSoundSource.Play();
                }
                else
                {
                    scrollSoundSource.Stop();
                }
            }
        }

        private void UpdateCableScrollMotion(float deltaTime)
        {
            // Example: speed 2 over a 0.5 second frame lowers the x offset by 1.
            if (cableMaterial)
            {
                // The offset builds up over time and is written through rendererGroup when one is
                // assigned, otherwise straight to the cable's material.
                textureOffset.x -= scrollSpeed * deltaTime;
                if (rendererGroup)
                {
                    rendererGroup.SetMaterialMainTextureOffset(new Vector4(1, 1, textureOffset.x, textureOffset.y));
                }
                else
                {
                    cableMaterial.mainTextureOffset = new Vector2(textureOffset.x, textureOffset.y);
                }
            }
        }

        protected override void OnPreDestroy()
        {
            // Destroys the material copy made in OnInitialize, which this component owns.
            Destroy(cableMaterial);
        }
    }
}
