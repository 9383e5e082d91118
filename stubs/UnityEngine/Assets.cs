// Stand-in for Unity's asset bundles and async operations. A placeholder bundle is a text file with
// one asset a line, "<Type> <name>" (for example "AnimationClip Wave"); loading gives a new
// blank asset of that type and name. Requests finish on the next frame (Time.Step).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private static readonly List<AsyncOperation> Pending = new List<AsyncOperation>();
        private Action<AsyncOperation> callbacks;
        private int dueFrame;

        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else callbacks += value;
            }
            remove => callbacks -= value;
        }

        internal void Schedule()
        {
            dueFrame = Time.frameCount + 1;
            Pending.Add(this);
        }

        internal virtual void Finish()
        {
        }

        internal static void CompleteDue()
        {
            foreach (AsyncOperation op in Pending.ToArray())
            {
                if (op.dueFrame > Time.frameCount) continue;
                Pending.Remove(op);
                op.Finish();
                op.isDone = true;
                op.callbacks?.Invoke(op);
            }
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        private readonly string path;
        private AssetBundle bundle;

        internal AssetBundleCreateRequest(string path) => this.path = path;

        public AssetBundle assetBundle => isDone ? bundle : null;

        internal override void Finish() => bundle = AssetBundle.Read(path);
    }

    public class AssetBundleRequest : AsyncOperation
    {
        private readonly AssetBundle bundle;
        private readonly string assetName;
        private readonly Type type;
        private Object loaded;

        internal AssetBundleRequest(AssetBundle bundle, string name, Type type)
        {
            this.bundle = bundle;
            assetName = name;
            this.type = type;
        }

        public Object asset => isDone ? loaded : null;

        internal override void Finish() => loaded = bundle ? bundle.Load(assetName, type) : null;
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Type> assets = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Object> loaded = new List<Object>();

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest(path);
            request.Schedule();
            return request;
        }

        // Null when the file is missing or is not a placeholder bundle.
        internal static AssetBundle Read(string path)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0) continue;
                string[] parts = line.Trim().Split(' ', 2);
                Type type = typeof(Object).Assembly.GetType("UnityEngine." + parts[0]);
                if (parts.Length < 2 || type == null || !typeof(Object).IsAssignableFrom(type))
                {
                    Debug.LogError("Failed to read data for the AssetBundle '" + bundle.name + "'.");
                    return null;
                }
                bundle.assets[parts[1].Trim()] = type;
            }
            return bundle.assets.Count > 0 ? bundle : null;
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            var request = new AssetBundleRequest(this, name, typeof(T));
            request.Schedule();
            return request;
        }

        internal Object Load(string assetName, Type requested)
        {
            if (!assets.TryGetValue(assetName, out Type type) || !requested.IsAssignableFrom(type)) return null;
            Object asset;
            if (type == typeof(GameObject))
            {
                // A blank model: a template kept out of the scene, with one renderer skinned to the
                // small humanoid skeleton it carries under its root (Hips > Spine > Chest), as
                // exported character art carries its bones.
                var go = new GameObject(assetName) { asset = true };
                var skeleton = new List<Transform>();
                Transform parent = go.transform;
                foreach (string boneName in new[] { "Hips", "Spine", "Chest" })
                {
                    Transform bone = new GameObject(boneName).transform;
                    bone.SetParent(parent, false);
                    skeleton.Add(parent = bone);
                }
                SkinnedMeshRenderer skin = go.AddComponent<SkinnedMeshRenderer>();
                skin.bones = skeleton.ToArray();
                skin.rootBone = skeleton[0];
                asset = go;
            }
            else
            {
                asset = (Object)NewInstance(type);
                asset.name = assetName;
                if (asset is AnimationClip clip) clip.isHumanMotion = true;
            }
            loaded.Add(asset);
            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object asset in loaded) Destroy(asset);
            loaded.Clear();
            destroyed = true;
        }
    }
}
