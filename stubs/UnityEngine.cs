// Stand-in for the Unity engine: plain objects, components and a hierarchy, an asset bundle read
// from a list of asset paths, and Addressables that give blank assets. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static implicit operator bool(Object obj) => obj != null;
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name = null)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name, gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // The object's own components first, then each child's, in hierarchy order
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class ScriptableObject : Object
    {
        // Sends the private Awake, as the engine does
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(instance, null);
            return instance;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Mesh : Object
    {
    }

    // Its stand-in form is a text file of asset paths, one a line; each asset is blank and named by its file
    public class AssetBundle : Object
    {
        // By path; null until loaded
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    bundle.assets[line.Trim()] = null;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            var path = name.Replace('\\', '/');
            if (!assets.TryGetValue(path, out var asset))
            {
                return null;
            }
            if (asset == null)
            {
                assets[path] = asset = new T { name = Path.GetFileNameWithoutExtension(path) };
            }
            return (T)asset;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On = 1,
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's own assets are not shipped: each is a blank asset named by its key
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new() =>
            new AsyncOperationHandle<T>(new T { name = key.ToString() });
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
