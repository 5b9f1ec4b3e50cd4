// Stand-in for UnityEngine.Light (+ enums, LightBakingOutput), LightmapSettings, LightmapData, RenderSettings, FogMode, Projector, LensFlare, FlareLayer, OcclusionPortal and UnityEngine.Rendering.SphericalHarmonicsL2 / AmbientMode (Unity engine).
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds light, lightmap and render settings as plain data; lights, projectors and flares only
    /// store what is set on them. SphericalHarmonicsL2 keeps its 27 coefficients in an array made
    /// on first use. The array is cloned before each write so that struct copies stay separate.
    /// ShaderConstants turns the coefficients into the seven vectors that
    /// CopySHCoefficientArraysFrom writes into a property block's unity_SH arrays, growing any
    /// array that is too short for destStart plus count.
    /// </summary>
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    /// <summary>Second-order spherical harmonics per colour channel (9 coefficients each), in the real SH basis.
    /// The stored coefficients are irradiance (light convolved with the cosine lobe, divided by pi), so an ambient
    /// colour c evaluates to c in every direction.</summary>
    public partial struct SphericalHarmonicsL2
    {
        private float[] m_C; // [channel * 9 + coefficient]

        private float[] C => m_C ??= new float[27];

        internal float this[int rgb, int coefficient]
        {
            get => m_C == null ? 0f : m_C[rgb * 9 + coefficient];
            set { EnsureOwn(); C[rgb * 9 + coefficient] = value; }
        }

        // a struct copy must not share its coefficients with the original
        private void EnsureOwn() { if (m_C != null) m_C = (float[])m_C.Clone(); }

        public void Clear() { m_C = new float[27]; }

        private const float Y0 = 0.282095f, Y1 = 0.488603f, Y2a = 1.092548f, Y2b = 0.315392f, Y2c = 0.546274f;

        public void AddAmbientLight(Color color)
        {
            EnsureOwn();
            float[] c = C;
            c[0] += color.r / Y0; c[9] += color.g / Y0; c[18] += color.b / Y0;
        }

        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            EnsureOwn();
            Vector3 d = direction.normalized;
            // basis values times the cosine-lobe convolution (pi, 2pi/3, pi/4) over pi
            float[] b =
            {
                Y0,
                Y1 * d.y * (2f / 3f), Y1 * d.z * (2f / 3f), Y1 * d.x * (2f / 3f),
                Y2a * d.x * d.y * 0.25f, Y2a * d.y * d.z * 0.25f, Y2b * (3f * d.z * d.z - 1f) * 0.25f,
                Y2a * d.x * d.z * 0.25f, Y2c * (d.x * d.x - d.y * d.y) * 0.25f
            };
            float[] c = C;
            for (int i = 0; i < 9; i++)
            {
                c[i] += color.r * intensity * b[i];
                c[9 + i] += color.g * intensity * b[i];
                c[18 + i] += color.b * intensity * b[i];
            }
        }

        internal Vector4[] ShaderConstants()
        {
            // per channel: (linear x, y, z, constant) and the quadratic terms, as shaders read them
            var k = new Vector4[7];
            SphericalHarmonicsL2 sh = this;
            for (int ch = 0; ch < 3; ch++)
            {
                int channel = ch;
                float L(int i) => sh[channel, i];
                k[ch] = new Vector4(L(3) * Y1, L(1) * Y1, L(2) * Y1, L(0) * Y0 - L(6) * Y2b);
                k[ch + 3] = new Vector4(L(4) * Y2a, L(5) * Y2a, L(6) * Y2b * 3f, L(7) * Y2a);
            }
            k[6] = new Vector4(this[0, 8] * Y2c, this[1, 8] * Y2c, this[2, 8] * Y2c, 1f);
            return k;
        }
    }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    [Flags] public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public partial struct LightBakingOutput
    {
        public LightmapBakeType lightmapBakeType;
        public bool isBaked;
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public sealed partial class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
    }

    public static partial class LightmapSettings
    {
        private static LightmapData[] s_Lightmaps = new LightmapData[0];
        public static LightmapData[] lightmaps { get => (LightmapData[])s_Lightmaps.Clone(); set => s_Lightmaps = value != null ? (LightmapData[])value.Clone() : new LightmapData[0]; }
    }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Material skybox { get; set; }
    }

    public sealed partial class Projector : Behaviour
    {
        public Material material { get; set; }
        public float farClipPlane { get; set; } = 100f;
        public float aspectRatio { get; set; } = 1f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 10f;
        public int ignoreLayers { get; set; }
    }

    public sealed partial class LensFlare : Behaviour
    {
        public float brightness { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed partial class FlareLayer : Behaviour { }

    public sealed partial class OcclusionPortal : Component
    {
        public bool open { get; set; } = true;
    }

    public sealed partial class MaterialPropertyBlock
    {
        private static readonly int[] s_SHIds =
        {
            Shader.PropertyToID("unity_SHAr"), Shader.PropertyToID("unity_SHAg"), Shader.PropertyToID("unity_SHAb"),
            Shader.PropertyToID("unity_SHBr"), Shader.PropertyToID("unity_SHBg"), Shader.PropertyToID("unity_SHBb"),
            Shader.PropertyToID("unity_SHC")
        };

        /// <summary>Writes the probes' shader constants into the unity_SH* vector arrays at destStart.</summary>
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes, int sourceStart, int destStart, int count)
        {
            if (lightProbes == null) throw new ArgumentNullException(nameof(lightProbes));
            for (int k = 0; k < 7; k++)
            {
                int id = s_SHIds[k];
                props.vectorArrays.TryGetValue(id, out Vector4[] arr);
                if (arr == null || arr.Length < destStart + count) Array.Resize(ref arr, destStart + count);
                for (int i = 0; i < count; i++) arr[destStart + i] = lightProbes[sourceStart + i].ShaderConstants()[k];
                props.vectorArrays[id] = arr;
            }
        }
    }
}
