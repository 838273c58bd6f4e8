/*
 * Stand-in for the game engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Rendering):
 * objects, components and meshes held in memory, nothing drawn. Engine is the host's side: every
 * live object, a simulated clock and the frame step that loads a pending scene and resumes
 * coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        public const int framesPerSecond = 10;
        public static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(IEnumerator routine, int resumeFrame)> coroutines = new List<(IEnumerator, int)>();
        static int frame;
        internal static string pendingScene;
        internal static AsyncOperation pendingLoad;

        public static bool Busy => pendingLoad != null || coroutines.Count > 0;
        public static IEnumerable<GameObject> dontDestroyOnLoad => objects.Where(o => o.kept && o.transform.parent == null);

        internal static void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                int wait = routine.Current is WaitForSeconds w ? (int)Math.Ceiling(w.seconds * framesPerSecond) : 1;
                coroutines.Add((routine, frame + wait));
            }
        }

        public static void Step()
        {
            frame++;
            if (pendingLoad != null)
            {
                AsyncOperation load = pendingLoad;
                pendingLoad = null;
                objects.RemoveAll(o => !o.Root.kept);
                Il2CppRUMBLE.Game.Fill(pendingScene);
                load.isDone = true;
                RumbleModdingAPI.RMAPI.Actions.onMapInitialized?.Invoke(pendingScene);
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.resumeFrame > frame) continue;
                coroutines.Remove(coroutine);
                StartCoroutine(coroutine.routine);
            }
        }
    }

    public class Object
    {
        public string name;

        /// <summary>
        /// A component passed in becomes null in Copy and fails, unlike Unity, which clones the
        /// component's whole object and returns the matching component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)(Object)Copy(original as GameObject, null);

        static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(parent == null ? original.name + "(Clone)" : original.name) { layer = original.layer };
            copy.SetActive(original.activeSelf);
            copy.transform.parent = parent;
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.components.Skip(1))
            {
                // A shallow copy shares array fields such as materials with the original, whereas
                // Unity gives the clone its own copies of serialized fields.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in original.transform.children) Copy(child.gameObject, copy.transform);
            return copy;
        }

        /// <summary>
        /// Removes at once, unlike Unity, which destroys at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                return;
            }
            var gameObject = (GameObject)obj;
            gameObject.transform.parent = null;
            Engine.objects.RemoveAll(o => o.Root == gameObject);
        }

        /// <summary>
        /// Takes only a GameObject, while Unity also accepts a component and keeps its object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;
    }

    public enum PrimitiveType { Cube }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        internal GameObject Root => transform.parent?.gameObject.Root ?? this;

        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();

        /// <summary>
        /// Searches inactive children as well; Unity's GetComponentInChildren skips them unless
        /// asked to include them.
        /// </summary>
        public T GetComponentInChildren<T>() where T : Component =>
            GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Inactive objects are found too, unlike Unity's Find, which returns only active ones.
        /// </summary>
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(o => o.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            // The mesh is empty here, where Unity gives the built-in cube mesh.
            primitive.AddComponent<MeshFilter>().mesh = new Mesh();
            primitive.AddComponent<MeshRenderer>().material = new Material();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        /// <summary>
        /// Plain fields that reparenting leaves alone, unlike Unity, where position and rotation
        /// are world values derived through the parents.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 localScale = new Vector3(1, 1, 1);
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class Camera : Behaviour
    {
        public float farClipPlane = 1000;
        public static Camera[] allCameras => Engine.objects.Where(o => o.activeSelf).SelectMany(o => o.GetComponents<Camera>()).Where(c => c.enabled).ToArray();
    }

    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class MeshCollider : Collider { public Mesh sharedMesh; }
    public class MeshFilter : Component { public Mesh mesh; }

    public class Renderer : Component
    {
        public Material[] materials = new Material[0];
        /// <summary>
        /// Returns the stored materials, unlike Unity, whose material and materials getters hand
        /// out instanced copies.
        /// </summary>
        public Material material { get => materials[0]; set => materials = new[] { value }; }
        public void SetMaterials(List<Material> materials) => this.materials = materials.ToArray();
    }

    public class MeshRenderer : Renderer { }

    public class Material : Object
    {
        public Shader shader;
        public Color color;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Never null here, unlike Unity, which gives null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class AssetBundle : Object
    {
        /// <summary>
        /// Only checks that the file exists, and LoadAsset then makes a new object under any name,
        /// where Unity reads the bundle and gives null for a missing asset.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path.Replace('\\', '/')) ? new AssetBundle { name = path } : null;
        public T LoadAsset<T>(string name) where T : Object, new() => new T { name = name };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => FormattableString.Invariant($"({x}, {y}, {z})");
    }

    public struct Quaternion
    {
        /// <summary>
        /// Holds Euler angles as given instead of Unity's four-component quaternion, whose ToString
        /// prints x, y, z and w.
        /// </summary>
        public Vector3 eulerAngles;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
        public override string ToString() => eulerAngles.ToString();
    }

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation { public bool isDone { get; internal set; } }

    public class GraphicsBuffer
    {
        byte[] data;
        public int stride { get; }
        public int count { get; }

        internal GraphicsBuffer(byte[] data, int stride)
        {
            this.data = (byte[])data.Clone();
            this.stride = stride;
            count = data.Length / stride;
        }

        public void GetData(Il2CppSystem.Array data) => Buffer.BlockCopy(this.data, 0, data.values, 0, this.data.Length);
        public void Release() => data = null;
    }

    public class Mesh : Object
    {
        public IndexFormat indexFormat;
        public int vertexCount { get; private set; }
        VertexAttributeDescriptor[] attributes = new VertexAttributeDescriptor[0];
        int stride;
        byte[] vertices = new byte[0], indices = new byte[0];
        SubMeshDescriptor[] subMeshes = new SubMeshDescriptor[0];

        public int subMeshCount { get => subMeshes.Length; set => System.Array.Resize(ref subMeshes, value); }
        int indexSize => indexFormat == IndexFormat.UInt16 ? 2 : 4;

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])attributes.Clone();

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            this.vertexCount = vertexCount;
            this.attributes = attributes;
            stride = attributes.Sum(a => a.dimension * (a.format == VertexAttributeFormat.Float16 ? 2 : 4));
            vertices = new byte[vertexCount * stride];
        }

        public void SetVertexBufferData(Il2CppStructArray<byte> data, int dataStart, int meshBufferStart, int count) =>
            Buffer.BlockCopy(data.values, dataStart, vertices, meshBufferStart, count);

        /// <summary>
        /// The index is ignored: all attributes share one buffer here, where Unity keeps one per
        /// vertex stream.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer(vertices, stride);

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            indices = new byte[indexCount * indexSize];
        }

        public void SetIndexBufferData(Il2CppStructArray<byte> data, int dataStart, int meshBufferStart, int count) =>
            Buffer.BlockCopy(data.values, dataStart, indices, meshBufferStart, count);

        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(indices, indexSize);
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].indexCount;
        public SubMeshDescriptor GetSubMesh(int index) => subMeshes[index];
        public void SetSubMesh(int index, SubMeshDescriptor desc) => subMeshes[index] = desc;
        /// <summary>
        /// Empty, unlike Unity, which computes normals and bounds from the vertices.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            Engine.pendingScene = sceneName;
            return Engine.pendingLoad = new AsyncOperation();
        }

        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, TexCoord0 }
    public enum VertexAttributeFormat { Float32, Float16 }
    public record struct VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3);
    public record struct SubMeshDescriptor(int indexStart, int indexCount);
}
