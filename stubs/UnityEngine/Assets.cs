// Stand-in for Unity's asset bundles and async operations. A placeholder bundle is a text file with
// one asset a line, "<Type> <name>" (for example "AnimationClip Wave"); loading gives a new
// blank asset of that type and name. Requests finish on the next frame (Time.Step).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    // Started now, done at the start of the next frame.
    public abstract class AsyncOperation
    {
        private static readonly List<AsyncOperation> Pending = new List<AsyncOperation>();

        internal AsyncOperation() => Pending.Add(this);

        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed;

        internal abstract void Finish();

        internal static void CompleteDue()
        {
            AsyncOperation[] due = Pending.ToArray();
            Pending.Clear();
            foreach (AsyncOperation op in due)
            {
                op.Finish();
                op.isDone = true;
                op.completed?.Invoke(op);
            }
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        private readonly string path;
        private AssetBundle bundle;

        internal AssetBundleCreateRequest(string path) => this.path = path;

        public AssetBundle assetBundle => bundle;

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

        public Object asset => loaded;

        internal override void Finish() => loaded = bundle ? bundle.Load(assetName, type) : null;
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Type> assets = new Dictionary<string, Type>();
        private readonly List<Object> loaded = new List<Object>();

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest(path);

        internal static AssetBundle Read(string path)
        {
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split(' ', 2);
                bundle.assets[parts[1]] = typeof(Object).Assembly.GetType("UnityEngine." + parts[0]);
            }
            return bundle;
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest(this, name, typeof(T));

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
