// Stand-in for UnityEngine.Rendering.CommandBuffer, RenderTargetIdentifier, BuiltinRenderTextureType and CameraEvent (Unity engine).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Supplies the rendering enums, plus a target identifier and a command buffer that only hold
    /// data. A RenderTargetIdentifier holds one of three things: a built-in type, a property id or
    /// a texture. The other two are left at None, -1 or null. Two identifiers are equal when all
    /// three match, with the texture compared by reference. Each CommandBuffer method appends its
    /// name and arguments to a list, which Commands exposes in call order. Clear, Release and
    /// Dispose all empty that list.
    /// </summary>
    public enum CameraEvent
    {
        BeforeDepthTexture = 0, AfterDepthTexture = 1, BeforeDepthNormalsTexture = 2, AfterDepthNormalsTexture = 3,
        BeforeGBuffer = 4, AfterGBuffer = 5, BeforeLighting = 6, AfterLighting = 7, BeforeFinalPass = 8, AfterFinalPass = 9,
        BeforeForwardOpaque = 10, AfterForwardOpaque = 11, BeforeImageEffectsOpaque = 12, AfterImageEffectsOpaque = 13,
        BeforeSkybox = 14, AfterSkybox = 15, BeforeForwardAlpha = 16, AfterForwardAlpha = 17, BeforeImageEffects = 18,
        AfterImageEffects = 19, AfterEverything = 20, BeforeReflections = 21, AfterReflections = 22, BeforeHaloAndLensFlares = 23,
        AfterHaloAndLensFlares = 24
    }

    public enum BuiltinRenderTextureType
    {
        None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4, ResolvedDepth = 5, PrepassNormalsSpec = 7,
        PrepassLight = 8, PrepassLightSpec = 9, GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14,
        MotionVectors = 15
    }

    /// <summary>Names a render target: a built-in one, a temporary one by property id, or a texture.</summary>
    public partial struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        internal readonly BuiltinRenderTextureType m_Type;
        internal readonly int m_NameID;
        internal readonly Texture m_Texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { m_Type = type; m_NameID = -1; m_Texture = null; }
        public RenderTargetIdentifier(int nameID) { m_Type = BuiltinRenderTextureType.None; m_NameID = nameID; m_Texture = null; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { m_Type = BuiltinRenderTextureType.None; m_NameID = -1; m_Texture = tex; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderBuffer buf) => new RenderTargetIdentifier(buf.owner);

        public bool Equals(RenderTargetIdentifier o) => m_Type == o.m_Type && m_NameID == o.m_NameID && ReferenceEquals(m_Texture, o.m_Texture);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_Type, m_NameID, m_Texture);
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
        public override string ToString() => m_Texture != null ? "Texture " + m_Texture.name : m_NameID >= 0 ? "NameID " + m_NameID : "Type " + m_Type;
    }

    /// <summary>Records the commands given to it (name and arguments) so they can be counted and read back; nothing executes.</summary>
    public partial class CommandBuffer : IDisposable
    {
        public readonly struct Command
        {
            public readonly string name;
            public readonly object[] args;
            public Command(string name, object[] args) { this.name = name; this.args = args; }
            public override string ToString() => name;
        }

        private readonly List<Command> m_Commands = new List<Command>();

        public string name { get; set; } = "Unnamed command buffer";
        internal IReadOnlyList<Command> Commands => m_Commands;

        private void Add(string cmd, params object[] args) => m_Commands.Add(new Command(cmd, args));

        public void Clear() => m_Commands.Clear();
        /// <summary>
        /// Unity's Release frees the buffer's resources; here it only empties the recorded list,
        /// just as Clear does.
        /// </summary>
        public void Release() => m_Commands.Clear();
        public void Dispose() => Release();

        public void SetRenderTarget(RenderTargetIdentifier rt) => Add(nameof(SetRenderTarget), rt);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Add(nameof(SetRenderTarget), color, depth);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Add(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) => Add(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor, depth);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
            => Add(nameof(GetTemporaryRT), nameID, width, height, depthBuffer, filter, format);
        public void GetTemporaryRT(int nameID, int width, int height) => Add(nameof(GetTemporaryRT), nameID, width, height);
        public void ReleaseTemporaryRT(int nameID) => Add(nameof(ReleaseTemporaryRT), nameID);
        public void SetViewport(Rect pixelRect) => Add(nameof(SetViewport), pixelRect);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Add(nameof(SetViewProjectionMatrices), view, proj);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Add(nameof(SetGlobalTexture), nameID, value);
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => Add(nameof(SetGlobalTexture), Shader.PropertyToID(name), value);
        public void SetGlobalFloat(int nameID, float value) => Add(nameof(SetGlobalFloat), nameID, value);
        public void SetGlobalVector(int nameID, Vector4 value) => Add(nameof(SetGlobalVector), nameID, value);
        public void SetGlobalColor(int nameID, Color value) => Add(nameof(SetGlobalColor), nameID, value);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Add(nameof(Blit), source, dest);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Add(nameof(Blit), source, dest, mat);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => Add(nameof(Blit), source, dest, mat, pass);
        public void Blit(Texture source, RenderTargetIdentifier dest) => Add(nameof(Blit), new RenderTargetIdentifier(source), dest);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => Add(nameof(DrawMesh), mesh, matrix, material, 0, -1);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => Add(nameof(DrawMesh), mesh, matrix, material, submeshIndex, -1);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => Add(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => Add(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass, properties);
        public void DrawRenderer(Renderer renderer, Material material) => Add(nameof(DrawRenderer), renderer, material, 0, -1);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => Add(nameof(DrawRenderer), renderer, material, submeshIndex, -1);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => Add(nameof(DrawRenderer), renderer, material, submeshIndex, shaderPass);
    }
}
