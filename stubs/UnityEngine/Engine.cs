// Plain stand-in for the Unity engine, not Unity itself: only the types and members that the
// launcher, the replacements under stubs/ and the example call. It runs the engine's lifecycle
// (Awake once on first activation, OnEnable/OnDisable on activation changes, OnDestroy on destroy)
// on one main thread, and draws nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        LinuxPlayer,
        LinuxEditor
    }

    public class Object
    {
        public string name { get; set; }

        /// <summary>The first component of type T on an active GameObject.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().FirstOrDefault();
        }

        /// <summary>Destroys a GameObject with its children at once: OnDisable, then OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            // Anything but a GameObject is ignored in this stub, while Unity destroys a Component
            // by itself. Unity also waits until the end of the frame to destroy, rather than doing
            // it at once.
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyHierarchy();
            }
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => _children.Count;

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        public void SetParent(Transform newParent)
        {
            bool wasActive = gameObject.activeInHierarchy;
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            gameObject.ApplyActivation(wasActive);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private readonly HashSet<Component> _awoken = new HashSet<Component>();
        private bool _destroyed;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal IEnumerable<Component> Components => _components;

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            ApplyActivation(wasActive);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            if (activeInHierarchy)
            {
                Enable(component);
            }

            return component;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }

            foreach (T component in _components.OfType<T>())
            {
                return component;
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                T found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        /// <summary>Runs the messages for a change of activeInHierarchy, down the hierarchy.</summary>
        internal void ApplyActivation(bool wasActive)
        {
            bool active = activeInHierarchy;
            if (wasActive == active)
            {
                return;
            }

            foreach (Component component in _components.ToArray())
            {
                // A message may switch this object again; the rest then wait for that change.
                if (activeInHierarchy != active)
                {
                    return;
                }

                if (active)
                {
                    Enable(component);
                }
                else
                {
                    SendMessage(component, "OnDisable");
                }
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                if (child.activeSelf)
                {
                    child.ApplyActivation(wasActive);
                }
            }
        }

        internal void DestroyHierarchy()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                transform.GetChild(i).gameObject.DestroyHierarchy();
            }

            bool wasActive = activeInHierarchy;
            foreach (Component component in _components.ToArray())
            {
                if (wasActive)
                {
                    SendMessage(component, "OnDisable");
                }

                if (_awoken.Contains(component))
                {
                    SendMessage(component, "OnDestroy");
                }
            }

            _destroyed = true;
            Live.Remove(this);
        }

        private void Enable(Component component)
        {
            if (_awoken.Add(component))
            {
                SendMessage(component, "Awake");
            }

            SendMessage(component, "OnEnable");
        }

        private static void SendMessage(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }

                try
                {
                    method.Invoke(component, null);
                }
                catch (TargetInvocationException exception)
                {
                    Debug.LogException(exception.InnerException);
                }

                return;
            }
        }
    }

    public class Animator : Behaviour
    {
        private readonly HashSet<string> _triggers = new HashSet<string>();

        /// <summary>
        /// Triggers are only stored in this stub. Unity's Animator plays states and consumes a
        /// trigger when a transition uses it, and neither happens here.
        /// </summary>
        public void SetTrigger(string name)
        {
            _triggers.Add(name);
        }

        public void ResetTrigger(string name)
        {
            _triggers.Remove(name);
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return Math.Clamp(value, 0f, 1f);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    public static class Application
    {
        /// <summary>
        /// This always gives a player value, never an Editor one, unlike Unity running in the
        /// editor.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsMacOS()
            ? RuntimePlatform.OSXPlayer
            : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// This comes from the entry assembly's version, cut to three parts. Unity reads the
        /// version set in the player settings.
        /// </summary>
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? string.Empty;

        /// <summary>Where PlayerPrefs live; the program that hosts the engine sets it.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Launcher");

        /// <summary>No browser here: prints the URL that would be opened.</summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("[Application.OpenURL] " + url);
        }
    }

    /// <summary>Player preferences, kept in a JSON file under persistentDataPath.</summary>
    public static class PlayerPrefs
    {
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        public static string GetString(string key, string defaultValue)
        {
            return Load().TryGetValue(key, out string value) ? value : defaultValue;
        }

        /// <summary>
        /// Each change is written to the file at once in this stub. Unity keeps changes in memory
        /// until PlayerPrefs.Save or quit.
        /// </summary>
        public static void SetString(string key, string value)
        {
            Dictionary<string, string> prefs = Load();
            prefs[key] = value;
            Save(prefs);
        }

        public static void DeleteKey(string key)
        {
            Dictionary<string, string> prefs = Load();
            if (prefs.Remove(key))
            {
                Save(prefs);
            }
        }

        private static Dictionary<string, string> Load()
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        private static void Save(Dictionary<string, string> prefs)
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Private [SerializeField] fields stay at their defaults here, while Unity's JsonUtility
        /// fills them. Public properties are filled here, and Unity ignores them.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
    }

    /// <summary>No Resources folders are built here, so nothing is found.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            return null;
        }
    }

    /// <summary>
    /// Not a Unity type: the stand-in's player loop. One main thread runs every engine message and
    /// every await continuation, as in the engine; the host program hands its input in through Run.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static readonly Thread MainThread = StartMainThread();

        public static T Run<T>(Func<T> work)
        {
            if (Thread.CurrentThread == MainThread)
            {
                return work();
            }

            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Queue.Add(() =>
            {
                try
                {
                    completion.SetResult(work());
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            });
            return completion.Task.GetAwaiter().GetResult();
        }

        public static void Run(Action work)
        {
            Run(() =>
            {
                work();
                return true;
            });
        }

        private static Thread StartMainThread()
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
                foreach (Action work in Queue.GetConsumingEnumerable())
                {
                    try
                    {
                        work();
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }) { IsBackground = true, Name = "Main" };
            thread.Start();
            return thread;
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                Queue.Add(() => callback(state));
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                Run(() => callback(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
