// Stand-in for UnityEngine's Graphics and RenderParams: nothing is rasterised; each draw call is recorded so the last frame's draws can be listed (not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat; layer = 0; renderingLayerMask = 1; rendererPriority = 0; worldBounds = default;
            camera = null; motionVectorMode = 0; reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; lightProbeUsage = LightProbeUsage.BlendProbes;
            matProps = null;
        }
        public Material material;
        public int layer;
        public uint renderingLayerMask;
        public int rendererPriority;
        public Bounds worldBounds;
        public Camera camera;
        public int motionVectorMode;
        public ReflectionProbeUsage reflectionProbeUsage;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public LightProbeUsage lightProbeUsage;
        public MaterialPropertyBlock matProps;
    }

    public static class Graphics
    {
        // One recorded draw: which mesh with which material, how many copies and where.
        public sealed class Draw
        {
            public Mesh mesh;
            public Material material;
            public int submesh;
            public int count;
            public Matrix4x4[] matrices;
            public ShadowCastingMode shadows;
            public bool receive;
            public int layer;
            public MaterialPropertyBlock properties;
            // The call that made it: "DrawMesh", "DrawMeshInstanced", "RenderMesh", "RenderMeshInstanced" or "renderer".
            public string by;
            public Renderer renderer;
            public override string ToString() =>
                $"{by}: mesh '{(mesh ? mesh.name : "null")}' material '{(material ? material.name : "null")}' x{count}" +
                (matrices is { Length: > 0 } ? $" at {matrices[0].GetPosition():F3}" : "");
        }

        static List<Draw> current = new();

        // The draws of the last completed frame (Engine calls EndFrame at the end of each frame).
        public static List<Draw> Drawn = new();

        // When set, EndFrame also records every enabled mesh renderer in an active hierarchy, as the
        // engine would draw it (one draw per submesh and material).
        public static bool RecordRenderers = true;

        // The draws recorded so far in the frame that is running.
        public static IReadOnlyList<Draw> Pending => current;

        public static void EndFrame()
        {
            if (RecordRenderers) AddRenderers();
            Drawn = current;
            current = new List<Draw>();
        }

        static Graphics() { Engine.Resetting += Reset; }

        // Stubs-only: forgets everything (run by Engine.Reset).
        public static void Reset()
        {
            current = new List<Draw>(); Drawn = new List<Draw>();
            RenderTexture.active = null;
        }

        static void AddRenderers()
        {
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r is MeshRenderer ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (!mesh) continue;
                var mats = r.sharedMaterials;
                var m = r.transform.localToWorldMatrix;
                for (int i = 0; i < mats.Length; i++)
                    current.Add(new Draw
                    {
                        mesh = mesh, material = mats[i], submesh = Math.Min(i, Math.Max(0, mesh.subMeshCount - 1)), count = 1,
                        matrices = new[] { m }, shadows = r.shadowCastingMode, receive = r.receiveShadows, layer = r.gameObject.layer,
                        by = "renderer", renderer = r,
                    });
            }
        }

        static void Record(string by, Mesh mesh, int submesh, Material material, Matrix4x4[] matrices, int count,
                           MaterialPropertyBlock properties, ShadowCastingMode shadows, bool receive, int layer)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (submesh < 0 || submesh >= mesh.subMeshCount) throw new ArgumentOutOfRangeException(nameof(submesh), $"submeshIndex {submesh} out of range for mesh '{mesh.name}' ({mesh.subMeshCount} submeshes).");
            current.Add(new Draw
            {
                mesh = mesh, material = material, submesh = submesh, count = count, matrices = matrices,
                shadows = shadows, receive = receive, layer = layer, properties = properties, by = by,
            });
        }

        static ShadowCastingMode Shadows(bool cast) => cast ? ShadowCastingMode.On : ShadowCastingMode.Off;

        // ---- DrawMesh ----
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null,
            int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true)
            => DrawMesh(mesh, Matrix4x4.TRS(position, rotation, Vector3.one), material, layer, camera, submeshIndex, properties, Shadows(castShadows), receiveShadows);

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera,
            int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true,
            Transform probeAnchor = null, bool useLightProbes = true)
            => DrawMesh(mesh, Matrix4x4.TRS(position, rotation, Vector3.one), material, layer, camera, submeshIndex, properties, castShadows, receiveShadows);

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null,
            int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true)
            => DrawMesh(mesh, matrix, material, layer, camera, submeshIndex, properties, Shadows(castShadows), receiveShadows);

        /// <summary>
        /// The camera, probeAnchor and lightProbeUsage are dropped, so a draw aimed at one camera
        /// is recorded like any other, while Unity renders it only in that camera.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera,
            int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true,
            Transform probeAnchor = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
            => Record("DrawMesh", mesh, submeshIndex, material, new[] { matrix }, 1, properties, castShadows, receiveShadows, layer);

        // ---- DrawMeshInstanced (at most 1023 copies per call, and the material must allow instancing, as in Unity) ----
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices)
            => DrawMeshInstanced(mesh, submeshIndex, material, matrices, matrices?.Length ?? 0);

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
        {
            if (matrices == null) throw new ArgumentNullException(nameof(matrices));
            Instanced("DrawMeshInstanced", mesh, submeshIndex, material, matrices, count, properties, castShadows, receiveShadows, layer);
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
        {
            if (matrices == null) throw new ArgumentNullException(nameof(matrices));
            Instanced("DrawMeshInstanced", mesh, submeshIndex, material, matrices.ToArray(), matrices.Count, properties, castShadows, receiveShadows, layer);
        }

        static void Instanced(string by, Mesh mesh, int submesh, Material material, Matrix4x4[] matrices, int count,
                              MaterialPropertyBlock properties, ShadowCastingMode shadows, bool receive, int layer)
        {
            if (count < 0 || count > Math.Min(1023, matrices.Length))
                throw new ArgumentOutOfRangeException(nameof(count), $"Count must be in the range of 0 to {Math.Min(1023, matrices.Length)}.");
            if (material != null && !material.enableInstancing)
                throw new InvalidOperationException($"Material '{material.name}' needs to enable instancing for use with {by}.");
            if (count == 0) return;
            Record(by, mesh, submesh, material, matrices.Take(count).ToArray(), count, properties, shadows, receive, layer);
        }

        // ---- RenderMesh / RenderMeshInstanced ----
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null)
            => Record("RenderMesh", mesh, submeshIndex, rparams.material, new[] { objectToWorld }, 1, rparams.matProps,
                      rparams.shadowCastingMode, rparams.receiveShadows, rparams.layer);

        /// <summary>
        /// The camera and worldBounds in rparams are not read here, while Unity uses them to limit
        /// the draw to one camera and to cull it.
        /// </summary>
        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData,
            int instanceCount = -1, int startInstance = 0)
        {
            if (instanceData == null) throw new ArgumentNullException(nameof(instanceData));
            int n = instanceCount < 0 ? instanceData.Length - startInstance : instanceCount;
            if (startInstance < 0 || n < 0 || startInstance + n > instanceData.Length) throw new ArgumentOutOfRangeException(nameof(instanceCount));
            if (rparams.material != null && !rparams.material.enableInstancing)
                throw new InvalidOperationException($"Material '{rparams.material.name}' needs to enable instancing for use with RenderMeshInstanced.");
            if (n == 0) return;
            Record("RenderMeshInstanced", mesh, submeshIndex, rparams.material, instanceData.Skip(startInstance).Take(n).ToArray(), n,
                   rparams.matProps, rparams.shadowCastingMode, rparams.receiveShadows, rparams.layer);
        }

        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, List<Matrix4x4> instanceData,
            int instanceCount = -1, int startInstance = 0)
            => RenderMeshInstanced(rparams, mesh, submeshIndex, instanceData?.ToArray(), instanceCount, startInstance);

        // ---- Blit: copies the source's pixels into the target, scaled bilinearly (materials are not run) ----
        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest);
        /// <summary>
        /// The material and pass are ignored and the pixels are copied straight across, while Unity
        /// runs the material's shader pass over the source.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) => Copy(source, dest);
        /// <summary>
        /// The scale and offset are ignored, so the whole source fills the target, while Unity
        /// applies them to the source's texture coordinates.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Copy(source, dest);
        /// <summary>
        /// The material is ignored and the source is copied into RenderTexture.active, while Unity
        /// renders the source through the material's shader.
        /// </summary>
        public static void Blit(Texture source, Material mat, int pass = -1) => Copy(source, RenderTexture.active);

        static void Copy(Texture source, RenderTexture dest)
        {
            if (!dest) return; // the screen: nothing is shown
            if (!source || source.width == 0 || source.height == 0) { Array.Clear(dest.px); return; }
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                {
                    if (source.width == dest.w && source.height == dest.h) dest.px[y * dest.w + x] = source.px[y * dest.w + x];
                    else dest.px[y * dest.w + x] = source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h);
                }
        }
    }
}
