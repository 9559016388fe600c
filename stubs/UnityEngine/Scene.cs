// Stand-in for Unity's API (scenes, game objects and their components), written from the
// plug-in's calls: not Unity rebuilt. A scene is a list of root objects, each with its children.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            SceneManager.active.roots.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        internal object Describe() => new
        {
            name,
            tag,
            layer,
            active,
            position = transform.position,
            rotation = transform.rotation,
            scale = transform.localScale,
            components = components.Select(c => c.GetType().Name),
            children = transform.children.Select(c => c.gameObject.Describe())
        };
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        /// <summary>
        /// Scales are multiplied axis by axis and rotation is ignored, unlike Unity, whose lossy
        /// scale accounts for rotated parents.
        /// </summary>
        public Vector3 lossyScale => parent == null ? localScale
            : new Vector3(parent.lossyScale.x * localScale.x, parent.lossyScale.y * localScale.y, parent.lossyScale.z * localScale.z);

        /// <summary>The world position stays, as with Unity's default.</summary>
        public void SetParent(Transform newParent)
        {
            if (parent != null) parent.children.Remove(this);
            else SceneManager.active.roots.Remove(gameObject);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            else SceneManager.active.roots.Add(gameObject);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader, unlike Unity, which returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Properties are a table: a property exists once it has been set.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) ? (Color)v : default;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) ? (float)v : 0f;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? (Texture)v : null;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Component
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    /// <summary>The renderer is a stand-in: Render fills the target texture with the background colour.</summary>
    public class Camera : Component
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }

        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        /// <summary>
        /// Only active objects count, and no check is made that the Camera component is enabled,
        /// unlike Unity, which lists only enabled cameras.
        /// </summary>
        public static Camera[] allCameras => SceneManager.active.AllObjects()
            .Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).Where(c => c != null).ToArray();

        public void Render()
        {
            if (targetTexture == null) return;
            for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = backgroundColor;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal SceneState state;

        public string name => state?.name ?? "";
        public string path => state?.path ?? "";

        public bool IsValid() => state != null;
        public GameObject[] GetRootGameObjects() => state.roots.ToArray();
    }

    internal sealed class SceneState
    {
        public string name;
        public string path = "";
        public readonly List<GameObject> roots = new List<GameObject>();

        public IEnumerable<GameObject> AllObjects() => roots.SelectMany(Walk);

        private static IEnumerable<GameObject> Walk(GameObject g) =>
            new[] { g }.Concat(g.transform.children.SelectMany(c => Walk(c.gameObject)));

        /// <summary>The scene's objects as JSON, as a scene file or a build's data holds them.</summary>
        public string ToJson() => JsonSerializer.Serialize(new { name, objects = roots.Select(g => g.Describe()) },
            new JsonSerializerOptions { IncludeFields = true, WriteIndented = true });
    }

    public static class SceneManager
    {
        /// <summary>A new editor starts with an unsaved scene.</summary>
        internal static SceneState active = new SceneState { name = "Untitled" };

        public static Scene GetActiveScene() => new Scene { state = active };
        public static Scene CreateScene(string sceneName) => new Scene { state = new SceneState { name = sceneName } };

        public static bool SetActiveScene(Scene scene)
        {
            // Any scene is accepted and true returned, even one that is not valid, unlike Unity,
            // which returns false for a scene that is not loaded.
            active = scene.state;
            return true;
        }
    }
}
