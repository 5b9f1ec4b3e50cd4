/*
 * Supports a node-based lighting approximation. LightNode marks a point light in the scene, and
 * LightNodeInfo copies the position, colour, range and sun flags of a node, or of a Unity Light
 * with both sun flags off. LightNodeRenderer tints a renderer with the colour of the nearest node
 * found by a LightNodeManager. It samples on Start, then re-samples at most every 0.025 s and only
 * after its anchor has moved more than 0.008 units, writing the colour through a
 * MaterialPropertyBlock.
 */
using UnityEngine;

namespace Elnevel.World.Lighting
{
    [System.Serializable]
    public struct LitData
    {
        public float brightness;
        public Color color;
        
        /// <summary>
        /// Zero brightness and black colour, built fresh on each access.
        /// </summary>
        public static LitData Black => new LitData(0,Color.black);
        public LitData(float brightness, Color color)
        {
            this.brightness = brightness;
            this.color = color;
        }
    }

    public class LightNode : MonoBehaviour
    {
        public Color lightColor = Color.white;
        public float lightRange = 5;
        public bool isSun;
        public bool overrideSun;
        
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.white;
            Gizmos.DrawWireSphere(transform.position, lightRange);
        }
    }

    public struct LightNodeInfo
    {
        public Vector3 position;
        public Color color;
        public float range;
        public bool sun;
        public bool overrideSun;

        public LightNodeInfo(LightNode node)
        {
            position = node.transform.position;
            color = node.lightColor;
            range = node.lightRange;
            sun = node.isSun;
            overrideSun = node.overrideSun;
        }
        
        /// <summary>
        /// Unity lights are never treated as a sun or a sun override.
        /// </summary>
        public LightNodeInfo(Light light)
        {
            position = light.transform.position;
            color = light.color;
            range = light.range;
            sun = false;
            overrideSun = false;
        }
    }
    
    public class LightNodeRenderer : MonoBehaviour
    {
        public Color colorOffset = Color.clear;
        public Transform lightAnchor;
        
        private const float updateTime = 0.025f; 
        private const float distanceDeltaMin = 0.008f; 
        private const string emissionColorTag = "_EmissionColor";
        private const string lightShadeTag = "_LightShade";
        
        private float updateTimer;
        private Vector3 lastPosition;
        private Transform tr;
        private Renderer r;
        private LightNodeManager nodeManager;
        private MaterialPropertyBlock block;

        private void Awake()
        {
            block = new MaterialPropertyBlock();
            // Samples lighting at lightAnchor when one is set, otherwise at this object's own
            // transform.
            tr = lightAnchor ? lightAnchor : GetComponent<Transform>();
            r = GetComponent<Renderer>();
            // The manager is found once by a scene search, and Start then calls it directly, so
            // one must exist.
            nodeManager = FindObjectOfType<LightNodeManager>();
        }

        private void Start()
        {
            var node = nodeManager.FindNearestNode(tr.position);
            SetLighting(node.color);
        }

        private void Update()
        {
            // A hidden renderer does no lookups.
            if (!r.enabled)
                return;
            
            if (updateTimer < updateTime)
            {
                var t = Time.deltaTime;
                updateTimer += t;
                // The timer restarts at zero after each check instead of carrying over.
                // lastPosition changes only when a lookup happens, so slow drift accumulates until
                // it passes distanceDeltaMin.
                if (updateTimer > updateTime)
                {
                    if (Vector3.Distance(tr.position, lastPosition) > distanceDeltaMin)
                    {
                        var node = nodeManager.FindNearestNode(tr.position);
                        SetLighting(node.color);
                        lastPosition = tr.position;
                    }
                    
                    updateTimer -= updateTimer;
                }
            }
        }

        /// <summary>
        /// Reads the existing block first so other per-renderer properties on it survive, then sets
        /// only _LightShade.
        /// </summary>
        private void SetLighting(Color lightColor)
        {
            r.GetPropertyBlock(block);
            block.SetColor(lightShadeTag, lightColor);
            r.SetPropertyBlock(block);
        }
    }
}
