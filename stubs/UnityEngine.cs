// Stand-in for the Unity engine (UnityEngine), which is not on these machines and is not rebuilt.
// Only the members Origami io calls, plus the hooks its host example uses (setters of Time, Input and Screen,
// Random.InitState, PlayerPrefs.DeleteAll, GUI.Labels). Vectors, quaternions, colours, colour parsing,
// Random, GameObject.Find, Instantiate's deep copy and PlayerPrefs do real work; drawing does nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 up => new Vector2(0, 1);
        public static Vector2 down => new Vector2(0, -1);
        public static Vector2 left => new Vector2(-1, 0);
        public static Vector2 right => new Vector2(1, 0);

        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        // As Unity: equal when closer than 1e-5
        public static bool operator ==(Vector2 a, Vector2 b) => (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object other) => other is Vector2 v && x == v.x && y == v.y;
        public override int GetHashCode() => HashCode.Combine(x, y);

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        // Angle in degrees between two vectors, 0..180
        public static float Angle(Vector3 from, Vector3 to)
        {
            double lengths = Math.Sqrt((from.x * from.x + from.y * from.y + from.z * from.z) * (to.x * to.x + to.y * to.y + to.z * to.z));
            if (lengths < 1e-15)
            {
                return 0f;
            }
            double cos = Math.Clamp((from.x * to.x + from.y * to.y + from.z * to.z) / lengths, -1.0, 1.0);
            return (float)(Math.Acos(cos) * 180.0 / Math.PI);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Math.PI / 360.0;
            double length = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            if (length < 1e-15)
            {
                return identity;
            }
            double s = Math.Sin(half) / length;
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
        }

        // As Unity: rotates around z, then x, then y
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, new Vector3(0, 1, 0)) * AngleAxis(x, new Vector3(1, 0, 0)) * AngleAxis(z, new Vector3(0, 0, 1));

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    // A plain holder: nothing is drawn
    public struct Matrix4x4
    {
        /// <summary>
        /// All arguments are ignored and an all-zero matrix comes back, while Unity builds the
        /// translate-rotate-scale matrix.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4();
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1, 1);
    }

    public static class ColorUtility
    {
        // Parses "#RRGGBB" and "#RRGGBBAA"
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0, 0, 0, 0);
            // The shorthand forms #RGB and #RGBA, and colour names such as red, give false here,
            // while Unity accepts them.
            if (htmlString == null || !htmlString.StartsWith("#") || (htmlString.Length != 7 && htmlString.Length != 9))
            {
                return false;
            }
            if (!uint.TryParse(htmlString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            {
                return false;
            }
            if (htmlString.Length == 7)
            {
                value = (value << 8) | 0xFF;
            }
            color = new Color((value >> 24) / 255f, ((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Round(float f) => (float)Math.Round(f);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Random
    {
        static System.Random random = new System.Random();

        public static void InitState(int seed)
        {
            // A seed repeats its own sequence here, but not the sequence Unity's generator gives
            // for that seed.
            random = new System.Random(seed);
        }

        // max excluded; min when max <= min
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);

        // both ends included
        public static float Range(float min, float max) => min + (max - min) * (random.Next(0, 16777217) / 16777216f);
    }

    public class Object
    {
        // Deep copy of a GameObject with its components and children
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = original.CloneTree();
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component CloneFor(GameObject owner)
        {
            // Fields are copied shallowly: a field that points at another object of the original
            // tree still points there, whereas Unity redirects it to the matching clone.
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
        // Runs the coroutine to its end at once
        public void StartCoroutine(IEnumerator routine)
        {
            // Yielding null or WaitForSeconds adds no wait here, while Unity resumes the routine
            // on later frames.
            while (routine.MoveNext())
            {
                if (routine.Current is IEnumerator inner)
                {
                    StartCoroutine(inner);
                }
            }
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        List<Transform> children = new List<Transform>();

        /// <summary>
        /// A plain field: moving a parent does not move its children, unlike Unity, where a child's
        /// world position follows its parent.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = new Vector3(1, 1, 1);
        Quaternion rotation = Quaternion.identity;

        public Transform parent => parentTransform;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public void Rotate(Vector3 axis, float angle)
        {
            rotation = rotation * Quaternion.AngleAxis(angle, axis);
        }

        /// <summary>
        /// Only this transform's own scale, rotation and position are applied, not its parents' as
        /// in Unity.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(localScale, point);

        internal Transform CloneTransform(GameObject owner)
        {
            Transform copy = (Transform)CloneFor(owner);
            copy.parentTransform = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
    }

    public class GameObject : Object
    {
        static readonly List<GameObject> scene = new List<GameObject>();

        readonly List<Component> components = new List<Component>();
        bool active = true;

        public string name;

        // Every transform is a RectTransform here
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new RectTransform { gameObject = this };
            scene.Add(this);
        }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable runs on the object's behaviours, though Unity would call
            // them.
            active = value;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => type.IsInstanceOfType(transform) ? transform : components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// The transform is left out of the results, while Unity's GetComponents includes it.
        /// </summary>
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake, OnEnable or Start runs on the new component, unlike Unity.
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        // Active objects only, as Unity
        public static GameObject Find(string name) => scene.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        // Calls the method of that name on every behaviour of this object
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                // A method that no behaviour has is skipped silently, while Unity's default
                // options require a receiver and log an error.
                behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
        }

        internal GameObject CloneTree()
        {
            GameObject copy = new GameObject(name) { active = active };
            copy.transform = transform.CloneTransform(copy);
            foreach (Component component in components)
            {
                copy.components.Add(component.CloneFor(copy));
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.CloneTree().transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal static void ClearScene()
        {
            scene.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public enum KeyCode
    {
        None,
        Escape
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Ended
    }

    public struct Touch
    {
        public TouchPhase phase { get; set; }
        public Vector2 position { get; set; }
    }

    public static class Input
    {
        // set by the host for the next frame
        public static Touch[] touches { get; set; } = new Touch[0];
        public static KeyCode keyDown { get; set; }

        public static int touchCount => touches.Length;

        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == keyDown;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1080 by 1920 until the host sets them, while Unity reports the device's real
        /// screen.
        /// </summary>
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
    }

    public class Camera : Component
    {
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;

        public float aspect => (float)Screen.width / Screen.height;

        // The camera of the scene's active "Main Camera" object
        public static Camera main => GameObject.Find("Main Camera")?.GetComponent<Camera>();

        // Orthographic: the screen's centre is the camera's position, its height 2 * orthographicSize
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float unitsPerPixel = 2f * orthographicSize / Screen.height;
            Vector3 camera = transform.position;
            // The camera's rotation is not applied. With the default screen and orthographicSize
            // 8, one pixel is 16 / 1920 units, so the top-right corner (1080, 1920) lands 4.5
            // units right of the camera and 8 units above it.
            return new Vector3(camera.x + (p.x - Screen.width / 2f) * unitsPerPixel, camera.y + (p.y - Screen.height / 2f) * unitsPerPixel, camera.z + p.z);
        }
    }

    public static class RectTransformUtility
    {
        // For a rect placed on a full-screen canvas of scale 1 by its anchor and anchoredPosition
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector2 origin = new Vector2(rect.anchorMin.x * Screen.width, rect.anchorMin.y * Screen.height) + rect.anchoredPosition;
            localPoint = screenPoint - origin;
            return true;
        }
    }

    // Kept in a file in the working directory: the first use reads it, Save writes it
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.txt";
        static Dictionary<string, string> values;

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, string>();
                    if (File.Exists(FileName))
                    {
                        foreach (string line in File.ReadAllLines(FileName))
                        {
                            int tab = line.IndexOf('\t');
                            values[line.Substring(0, tab)] = line.Substring(tab + 1);
                        }
                    }
                }
                return values;
            }
        }

        // values are kept with their kind: i, f or s
        static string Get(string key, char kind) => Values.TryGetValue(key, out string v) && v[0] == kind ? v.Substring(1) : null;

        public static int GetInt(string key, int defaultValue = 0) => Get(key, 'i') is string v ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, 'f') is string v ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key, 's') ?? defaultValue;

        public static void SetInt(string key, int value) => Values[key] = "i" + value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = "f" + value.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Tabs and line breaks become spaces, so such a string reads back changed, which Unity's
        /// PlayerPrefs does not do.
        /// </summary>
        public static void SetString(string key, string value) => Values[key] = "s" + value.Replace("\t", " ").Replace("\n", " ").Replace("\r", " ");

        public static void Save()
        {
            File.WriteAllLines(FileName, Values.Select(p => p.Key + "\t" + p.Value));
        }

        public static void DeleteAll()
        {
            values = new Dictionary<string, string>();
            File.Delete(FileName);
        }
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public static class Resources
    {
        // Reads Resources/PATH.txt beside the program
        public static Object Load(string path, Type systemTypeInstance)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".txt");
            // Whatever type is asked for, only a TextAsset or null comes back, while Unity loads
            // an asset of that type from Resources folders.
            return File.Exists(file) ? new TextAsset { text = File.ReadAllText(file) } : null;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Application
    {
        public static int targetFrameRate;

        public static event Action quitting;

        public static void Quit()
        {
            // The process keeps running: only the quitting listeners are called, while Unity also
            // closes the player.
            quitting?.Invoke();
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Gives the machine name, not the hardware-based identifier that Unity gives.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer)
        {
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Material : Object
    {
        public Texture mainTexture;
        public Color color = Color.white;

        public Material()
        {
        }

        public Material(Material source)
        {
            mainTexture = source.mainTexture;
            color = source.color;
        }

        // the only property the game sets is _Color
        public void SetColor(string name, Color value)
        {
            color = value;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
        public Material sharedMaterial;
    }

    public class ParticleSystem : Component
    {
        public struct Particle
        {
        }

        public Color startColor;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            // Nothing clears isPlaying afterwards, whereas in Unity it turns false once a
            // non-looping system has finished.
            isPlaying = true;
        }

        public void SetParticles(Particle[] particles, int size)
        {
        }
    }

    public class Animator : Component
    {
        public void Play(string stateName)
        {
            Console.WriteLine("[animation] " + gameObject.name + " plays " + stateName);
        }
    }

    public class LineRenderer : Component
    {
        public string sortingLayerName;
        public bool useWorldSpace;
        public Material material;

        public void SetVertexCount(int count)
        {
        }

        public void SetWidth(float start, float end)
        {
        }

        public void SetPosition(int index, Vector3 position)
        {
        }
    }

    public class TextMesh : Component
    {
        public string text;
        public Color color;
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public enum TextAnchor
    {
        UpperLeft
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
    }

    public static class GUI
    {
        // the labels of the last OnGUI pass, for the host's screen; the host clears it before each pass
        public static readonly List<string> Labels = new List<string>();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Labels.Add(text);
        }
    }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
        }
    }

    // A plain holder: the game never sends a request
    public class WWW
    {
    }

    public static class Social
    {
        /// <summary>
        /// Null until PlayGamesPlatform.Activate sets it, so Social calls before then throw, while
        /// Unity starts with its built-in local platform.
        /// </summary>
        public static SocialPlatforms.ISocialPlatform Active { get; set; }

        public static SocialPlatforms.ILocalUser localUser => Active.localUser;

        public static void ReportScore(long score, string board, Action<bool> callback) => Active.ReportScore(score, board, callback);

        public static void ReportProgress(string achievementID, double progress, Action<bool> callback) => Active.ReportProgress(achievementID, progress, callback);
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ISocialPlatform
    {
        ILocalUser localUser { get; }

        void ReportScore(long score, string board, Action<bool> callback);

        void ReportProgress(string achievementID, double progress, Action<bool> callback);
    }

    public interface ILocalUser
    {
        void Authenticate(Action<bool> callback);
    }

    public interface IScore
    {
        long value { get; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The objects of the scene before are gone; the host then builds the new scene in code
        public static void LoadScene(string sceneName)
        {
            GameObject.ClearScene();
        }
    }
}
