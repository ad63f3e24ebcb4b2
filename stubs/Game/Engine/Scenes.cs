// Stand-in for the Unity engine's scene, event system, networking and Addressables modules
// (UnityEngine.SceneManagement, .EventSystems, .Networking, .Rendering, .AddressableAssets):
// only what RainCycler and the game stand-in call.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene("");

        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        // Objects are kept: the game stand-in moves its own objects between scenes.
        public static void LoadScene(string sceneName)
        {
            Scene old = active;
            active = new Scene(sceneName);
            Action<Scene, Scene> changed = activeSceneChanged;
            if (changed != null)
            {
                changed(old, active);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private static EventSystem instance;

        public static EventSystem current
        {
            get { return instance; }
            set { instance = value; }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }

        // The first event system made becomes current, as Unity's does when enabled.
        private void Awake()
        {
            if (!instance)
            {
                instance = this;
            }
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // A single-player host is the server.
        public static bool active { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference()
        {
        }

        public AssetReference(object key)
        {
            RuntimeKey = key;
        }

        public object RuntimeKey { get; }

        // Filled by LoadAssetAsync on the reference, as with Unity's.
        public Object Asset { get; private set; }

        public bool RuntimeKeyIsValid() => RuntimeKey != null && !(RuntimeKey is string s && s.Length == 0);

        public AsyncOperationHandle<T> LoadAssetAsync<T>() where T : Object
        {
            AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(RuntimeKey);
            Asset = handle.Result;
            return handle;
        }
    }

    // Loads finish at once here; WaitForCompletion just hands the asset over.
    public struct AsyncOperationHandle<T>
    {
        internal AsyncOperationHandle(T result)
        {
            Result = result;
        }

        public T Result { get; }

        public T WaitForCompletion() => Result;
    }

    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        public static void Register(object key, Object asset)
        {
            assets[key] = asset;
        }

        // Unity throws InvalidKeyException for a key without an asset of that type.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            if (key == null || !assets.TryGetValue(key, out Object asset) || !(asset is T typed))
            {
                throw new InvalidOperationException("InvalidKeyException: No Location found for Key=" + key + ", Type=" + typeof(T).FullName);
            }
            return new AsyncOperationHandle<T>(typed);
        }
    }
}
