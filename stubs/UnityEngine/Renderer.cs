// Stand-in for UnityEngine's renderer components (Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer, LODGroup, particles) and the rendering enums: state kept, nothing drawn (not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        // Copies made by .material/.materials for this renderer, so a second read hands out the same one.
        List<Material> instances = new();
        bool on = true;

        public bool enabled { get => on; set => on = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; }
        }

        // Unity gives this renderer its own copy of each material on first use, named "... (Instance)".
        public Material material
        {
            get { if (mats.Length == 0) return null; return mats[0] = Own(mats[0]); }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) mats[i] = Own(mats[i]); return (Material[])mats.Clone(); }
            set => sharedMaterials = value;
        }
        Material Own(Material m)
        {
            if (!m || instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            instances.Add(copy);
            return copy;
        }

        internal virtual Mesh SourceMesh() => null;

        // A copy made by Instantiate shares the materials but owns none of them yet.
        internal override void AfterClone(GameObject owner) { base.AfterClone(owner); instances = new(); }

        // World box of the mesh's bounds through the transform; a renderer without a mesh gives a point at its position.
        public Bounds bounds
        {
            get
            {
                var mesh = SourceMesh();
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                return Transformed(transform.localToWorldMatrix, mesh.bounds);
            }
        }
        public Bounds localBounds
        {
            get { var mesh = SourceMesh(); return mesh ? mesh.bounds : default; }
        }

        internal static Bounds Transformed(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh SourceMesh() => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        Mesh own;

        public Mesh sharedMesh { get => shared; set => shared = value; }
        internal override void AfterClone(GameObject owner) { base.AfterClone(owner); own = null; }
        // Reading .mesh gives this filter its own copy of the shared mesh (once), as Unity does.
        public Mesh mesh
        {
            get
            {
                if (!shared) return shared;
                if (ReferenceEquals(shared, own)) return own;
                var copy = new Mesh { name = shared.name + " Instance" };
                copy.CopyFrom(shared);
                copy.isReadable = true;
                return shared = own = copy;
            }
            set => shared = own = value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public SkinQuality quality { get; set; }
        internal override Mesh SourceMesh() => sharedMesh;

        // Skinning is not rebuilt: the baked mesh is the shared mesh as it is, in the renderer's space.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// useScale is ignored in this stub, whereas in Unity it decides whether the renderer's
        /// transform scale is applied to the baked vertices.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (!sharedMesh) { mesh.Clear(); return; }
            mesh.CopyFrom(sharedMesh);
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => lods.Length;

        public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers == null ? new Renderer[0] : (Renderer[])l.renderers.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        public void SetLODs(LOD[] lods) =>
            this.lods = (lods ?? new LOD[0]).Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers == null ? new Renderer[0] : (Renderer[])l.renderers.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();

        // The group's box around its renderers, kept as a local centre and largest side.
        public void RecalculateBounds()
        {
            var rs = lods.SelectMany(l => l.renderers ?? new Renderer[0]).Where(r => r).ToList();
            if (rs.Count == 0) return;
            var b = rs[0].bounds;
            foreach (var r in rs.Skip(1)) b.Encapsulate(r.bounds);
            localReferencePoint = transform.InverseTransformPoint(b.center);
            size = Math.Max(b.size.x, Math.Max(b.size.y, b.size.z));
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        bool playing;
        public bool isPlaying => playing;
        public void Play() => playing = true;
        /// <summary>
        /// withChildren is ignored here, and only this system's flag is set, whereas Unity also
        /// plays child particle systems when it is true.
        /// </summary>
        public void Play(bool withChildren) => playing = true;
        public void Stop() => playing = false;
        /// <summary>
        /// As with Play, withChildren is ignored here, whereas Unity also stops child systems when
        /// it is true.
        /// </summary>
        public void Stop(bool withChildren) => playing = false;
        /// <summary>
        /// Both Clear overloads have empty bodies in this stub because no particles exist, whereas
        /// Unity's Clear removes all live particles from the system (and from its children when
        /// asked).
        /// </summary>
        public void Clear() { }
        public void Clear(bool withChildren) { }
    }

    public sealed class Cloth : Component
    {
        public bool enabled { get; set; } = true;
    }
}
