// Stand-in for the Unity engine (UnityEngine): only the members that src/ calls, and the Engine class
// through which the host example builds scenes, feeds input and runs frames. Plain, but what it
// does is real: objects, messages, scenes, transforms, raycasts, images, audio and a microphone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class SerializeField : Attribute { }

    public class Object
    {
        string objectName;
        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return Clone(original, null, position, rotation);
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return Clone(original, parent, original.transform.localPosition, original.transform.rotation);
        }

        static GameObject Clone(GameObject original, Transform parent, Vector3 position, Quaternion rotation)
        {
            GameObject clone = new GameObject(original.name + "(Clone)");
            clone.layer = original.layer;
            clone.activeSelf = original.activeSelf;
            clone.transform.parent = parent;
            clone.transform.localPosition = position;
            clone.transform.rotation = rotation;
            // Only this object's own components are copied and its children are not, unlike Unity,
            // whose Instantiate clones the whole hierarchy. The copies are shallow, so reference
            // fields stay shared.
            foreach (Component component in original.components.Where(c => !(c is Transform))) {
                Component copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                if (copy is MonoBehaviour) ((MonoBehaviour)copy).awoken = ((MonoBehaviour)copy).started = false;
                clone.components.Add(copy);
            }
            Engine.Wake();
            return clone;
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            // Textures and sprites hold nothing that the garbage collector doesn't free.
            if (obj is GameObject) Engine.doomed.Add(Tuple.Create((GameObject)obj, Time.time + t));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).persistent = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool persistent;
        public Transform transform;
        public int layer;
        public bool activeSelf = true;

        public GameObject(string name) : this(name, true) { }

        GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            if (inScene) Engine.objects.Add(this);
        }

        // Not Unity's: the host makes prefabs, objects in no scene, with this.
        public static GameObject Prefab(string name)
        {
            return new GameObject(name, false);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Engine.Wake();
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            Engine.Wake();
        }

        public static GameObject Find(string name)
        {
            return Engine.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void Call(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            try {
                method.Invoke(this, null);
            } catch (TargetInvocationException e) {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        public Vector3 localPosition;
        /// <summary>
        /// rotation and localRotation are separate fields that never affect each other or position,
        /// unlike Unity, where they are linked through the parent.
        /// </summary>
        public Quaternion rotation;
        public Quaternion localRotation;

        public Vector3 position
        {
            // Only the parent's position is added; the parent's rotation and scale are ignored,
            // unlike in Unity.
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        public Transform parent
        {
            get { return parentTransform; }
            set { Vector3 world = position; parentTransform = value; position = world; }
        }
    }

    public class MeshRenderer : Behaviour { }

    public class BoxCollider : Component
    {
        public Vector3 size = new Vector3(1, 1, 1);
    }

    public class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { }
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            // Gives the first camera on an active object, ignoring its tag and its enabled flag,
            // unlike Unity, which takes the first enabled camera tagged MainCamera.
            get { return Engine.Active<Camera>().FirstOrDefault(); }
        }

        // The camera looks straight down: screen point (x, y) is ground point (x, z).
        public Ray ScreenPointToRay(Vector3 position)
        {
            return new Ray(new Vector3(position.x, 100, position.y), new Vector3(0, -1, 0));
        }
    }

    // The player loop, run by the host example.
    public static class Engine
    {
        public static List<GameObject> objects = new List<GameObject>();
        public static Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        public static string scene;
        public static bool quit;
        internal static string pending;
        internal static bool building;
        internal static List<Tuple<GameObject, float>> doomed = new List<Tuple<GameObject, float>>();

        static bool Under(GameObject o, Func<GameObject, bool> test)
        {
            return test(o) || (o.transform.parent != null && Under(o.transform.parent.gameObject, test));
        }

        // The components of type T on active scene objects.
        internal static IEnumerable<T> Active<T>()
        {
            return objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>());
        }

        static List<MonoBehaviour> Live()
        {
            // Disabled behaviours (enabled false) still get Start and Update here, unlike Unity,
            // which skips them.
            return Active<MonoBehaviour>().Where(b => b.awoken).ToList();
        }

        // Awake for every component of an active scene object that has not had it yet.
        internal static void Wake()
        {
            if (building) return;
            foreach (GameObject o in objects.ToList())
                foreach (MonoBehaviour b in o.components.OfType<MonoBehaviour>().ToList())
                    if (o.activeInHierarchy && !b.awoken) {
                        b.awoken = true;
                        b.Call("Awake");
                    }
        }

        public static void Frame()
        {
            Time.time += Time.deltaTime;
            foreach (MonoBehaviour b in Live().Where(b => !b.started)) {
                b.started = true;
                b.Call("Start");
            }
            foreach (MonoBehaviour b in Live().Where(b => b.started))
                b.Call("Update");
            HashSet<GameObject> gone = new HashSet<GameObject>(doomed.Where(d => d.Item2 <= Time.time).Select(d => d.Item1));
            doomed.RemoveAll(d => gone.Contains(d.Item1));
            objects.RemoveAll(o => Under(o, gone.Contains));
            Input.mouseUp = false;
            Input.key = null;
            if (pending != null) {
                objects.RemoveAll(o => !Under(o, p => p.persistent));
                scene = pending;
                pending = null;
                building = true;
                scenes[scene]();
                building = false;
                Wake();
            }
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in Live()) b.Call("OnApplicationQuit");
            quit = true;
        }
    }

    public static class Application
    {
        public static void Quit()
        {
            Engine.Quit();
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("error: " + message);
        }
    }

    public static class Time
    {
        /// <summary>
        /// A fixed step each frame, unlike Unity, where deltaTime varies with the frame rate.
        /// </summary>
        public static float deltaTime = 1f / 30;
        public static float time;
    }

    public enum KeyCode { Return, Tab, Escape, LeftArrow, RightArrow }

    // The host sets the mouse and keys for one frame per user action.
    public static class Input
    {
        public static Vector3 mousePosition;
        public static bool mouseHeld, mouseUp;
        public static KeyCode? key;

        /// <summary>
        /// The button argument is ignored, so every button reads as the left one, unlike Unity.
        /// </summary>
        public static bool GetMouseButton(int button) { return mouseHeld; }
        public static bool GetMouseButtonUp(int button) { return mouseUp; }
        public static bool GetKeyDown(KeyCode code) { return key == code; }
    }

    public static class Mathf
    {
        public static float Ceil(float f) { return (float)Math.Ceiling(f); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }

        public float this[int i]
        {
            get { return i == 0 ? x : i == 1 ? y : z; }
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > 0 ? v * (1 / m) : v; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public override string ToString() { return string.Format("({0:0.00}, {1:0.00}, {2:0.00})", x, y, z); }
    }

    // Keeps Euler angles in degrees.
    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion identity { get { return new Quaternion(); } }
        public static Quaternion Euler(Vector3 euler) { return new Quaternion { eulerAngles = euler }; }

        public static Quaternion LookRotation(Vector3 forward)
        {
            return Euler(new Vector3(0, (float)(Math.Atan2(forward.x, forward.z) * 180 / Math.PI), 0));
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            Vector3 delta = new Vector3();
            // Each Euler axis is wrapped into -180 to 180 and all three are scaled together by the
            // largest axis difference. Unity instead measures the single angle between the two
            // rotations.
            for (int i = 0; i < 3; i++) delta[i] = ((to.eulerAngles[i] - from.eulerAngles[i]) % 360 + 540) % 360 - 180;
            float angle = Math.Max(Math.Abs(delta.x), Math.Max(Math.Abs(delta.y), Math.Abs(delta.z)));
            return angle <= maxDegreesDelta ? to : Euler(from.eulerAngles + delta * (maxDegreesDelta / angle));
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = Vector3.Normalize(direction); }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Transform transform;
    }

    public static class Physics
    {
        // The nearest box collider that the ray enters; a box that holds the origin is not hit.
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = new RaycastHit();
            float best = float.MaxValue;
            foreach (BoxCollider box in Engine.Active<BoxCollider>()) {
                float enter = float.MinValue, exit = float.MaxValue;
                for (int i = 0; i < 3; i++) {
                    float low = box.transform.position[i] - box.size[i] / 2, high = low + box.size[i];
                    if (ray.direction[i] == 0) {
                        if (ray.origin[i] < low || ray.origin[i] > high) enter = float.MaxValue;
                        continue;
                    }
                    float t1 = (low - ray.origin[i]) / ray.direction[i], t2 = (high - ray.origin[i]) / ray.direction[i];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter > 0 && enter <= exit && enter < best) {
                    best = enter;
                    hit.point = ray.origin + ray.direction * enter;
                    hit.transform = box.transform;
                }
            }
            return hit.transform != null;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    // Real RGBA pixels, a row after another.
    public class Texture : Object
    {
        public int width, height;
        public byte[] pixels;

        internal void Fill(int w, int h, byte[] data)
        {
            width = w;
            height = h;
            pixels = data ?? Enumerable.Repeat((byte)255, w * h * 4).ToArray();
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Fill(width, height, null); }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < source.height; y++)
                Array.Copy(from.pixels, (((int)source.y + y) * from.width + (int)source.x) * 4,
                    pixels, ((destY + y) * width + destX) * 4, (int)source.width * 4);
        }

        /// <summary>
        /// Does nothing, because readers use pixels directly. In Unity, changes are not visible
        /// until Apply uploads them.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { Fill(width, height, null); }
        public void Release() { }
    }

    public static class Graphics
    {
        // Scales the whole source into the destination (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    Array.Copy(source.pixels, ((y * source.height / dest.height) * source.width + x * source.width / dest.width) * 4,
                        dest.pixels, (y * dest.width + x) * 4, 4);
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            MemoryStream png = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(tex.pixels, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
            return png.ToArray();
        }

        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            tex.Fill(image.Width, image.Height, image.Data);
            // Returns true without checking, whereas Unity's LoadImage returns false for data it
            // cannot decode.
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture }; }
    }

    public class AudioClip : Object
    {
        public float[] data;
        public int channels, frequency;
        public int samples { get { return data.Length / channels; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            for (int i = 0; i < values.Length; i++) data[(offsetSamples + i) % data.Length] = values[i];
            return true;
        }

        // Wraps at the end of the clip.
        public bool GetData(float[] values, int offsetSamples)
        {
            for (int i = 0; i < values.Length; i++) values[i] = data[(offsetSamples + i) % data.Length];
            return true;
        }
    }

    // The speaker: Play prints what a listener hears start.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        float end = -1;
        public bool isPlaying { get { return Time.time < end; } }

        public void Play()
        {
            end = Time.time + (float)clip.samples / clip.frequency;
            Console.WriteLine("speaker: at {0:0.00} s plays {1} samples, peak {2:0.00}", Time.time, clip.data.Length, clip.data.Max(Math.Abs));
        }
    }

    // A device stand-in: from Start it records a 440 Hz tone into its looping clip as game time passes.
    public static class Microphone
    {
        static AudioClip clip;
        static float start;
        static int written;

        /// <summary>
        /// The device name and loop flag are ignored, so the clip always wraps. In Unity, a clip
        /// started with loop false stops recording at its end.
        /// </summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            clip = AudioClip.Create("microphone", lengthSec * frequency, 1, frequency, false);
            start = Time.time;
            written = 0;
            return clip;
        }

        public static int GetPosition(string deviceName)
        {
            if (clip == null) return -1;
            for (int now = (int)((Time.time - start) * clip.frequency); written < now; written++)
                clip.data[written % clip.data.Length] = (float)(0.5 * Math.Sin(2 * Math.PI * 440 * written / clip.frequency));
            return written % clip.data.Length;
        }

        public static void End(string deviceName)
        {
            clip = null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        // The scene changes at the end of the frame.
        public static void LoadScene(string sceneName) { Engine.pending = sceneName; }
        public static Scene GetActiveScene() { return new Scene { name = Engine.scene }; }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text = "";
    }

    public class Image : Behaviour
    {
        public Sprite sprite;
    }

    public class InputField : Behaviour
    {
        public string text = "";
        /// <summary>
        /// Both methods do nothing, whereas in Unity they give the field input focus.
        /// </summary>
        public void Select() { }
        public void ActivateInputField() { }
    }

    public class ScrollRect : Behaviour
    {
        public Vector2 normalizedPosition;
    }
}
