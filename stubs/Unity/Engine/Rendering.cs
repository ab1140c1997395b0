// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): renderers, materials, meshes, particles
// and rigidbodies as data; nothing is drawn or simulated.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        readonly Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        // Unity hands out a copy of the array each time.
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (m_Blocks.TryGetValue(materialIndex, out var b)) properties.CopyFrom(b);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var copy = new MaterialPropertyBlock();
            if (properties != null) copy.CopyFrom(properties);
            m_Blocks[materialIndex] = copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class TrailRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => m_Positions.Length;
            set => System.Array.Resize(ref m_Positions, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
    }

    /// <summary>
    /// This stub holds no vertices, triangles or bounds, unlike Unity's Mesh, which carries all
    /// three.
    /// </summary>
    public sealed class Mesh : Object
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        // The built-in shaders all have a main texture and a colour.
        internal readonly HashSet<string> m_Properties = new HashSet<string> { "_MainTex", "_Color" };

        Shader() { }

        /// <summary>
        /// In this stub any name gives a shader, created and cached on the first call, while
        /// Unity's Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out var s) || s == null)
            {
                s = new Shader();
                s.name = name;
                s_Shaders[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// This copies only the shader and the main texture offset and scale, whereas Unity's copy
        /// constructor copies every property of the source material.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
        }

        public Shader shader { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public bool HasProperty(string name) => shader != null && shader.m_Properties.Contains(name);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();

        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public Vector4 GetVector(string name) => m_Vectors.TryGetValue(name, out var v) ? v : Vector4.zero;
        public void Clear() => m_Vectors.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var kv in other.m_Vectors) m_Vectors[kv.Key] = kv.Value;
        }
    }

    public sealed class ParticleSystem : Component
    {
        bool m_Loop = true;
        float m_SimulationSpeed = 1f;

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        /// <summary>
        /// Always 0 in this stub, since nothing is emitted, while Unity reports the number of live
        /// particles.
        /// </summary>
        public int particleCount => 0;
        public float time { get; set; }
        public MainModule main => new MainModule(this);

        public void Play() { isPlaying = true; isEmitting = true; }
        public void Stop() { isPlaying = false; isEmitting = false; }

        public struct MainModule
        {
            readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system) { m_System = system; }

            public bool loop { get => m_System.m_Loop; set => m_System.m_Loop = value; }
            public float simulationSpeed { get => m_System.m_SimulationSpeed; set => m_System.m_SimulationSpeed = value; }
        }
    }

    /// <summary>Moves nothing by itself; position and rotation are those of its transform.</summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13,
        RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19,
        RightToes = 20, LeftEye = 21, RightEye = 22, Jaw = 23, UpperChest = 54, LastBone = 55
    }
}
