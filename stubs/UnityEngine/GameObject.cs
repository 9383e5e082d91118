// Stand-in for Unity's GameObject, Component and Transform: components, activity, hierarchy and
// world/local poses with real matrices.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        // A template held by an asset bundle: never active, so none of its behaviours run.
        internal bool asset;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        internal List<Component> Components => components;
        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is stored as the layer in this stub, while Unity accepts only layers 0 to 31 and
        /// reports an error for any other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.active || t.gameObject.asset || t.gameObject.destroyed) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Refresh(this);
        }

        internal void SetActiveSilently(bool value) => active = value;

        internal Component Attach(Component component)
        {
            component.go = this;
            components.Add(component);
            component.OnAttached();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(System.Type componentType)
        {
            Component component = Attach((Component)NewInstance(componentType));
            if (component is MonoBehaviour behaviour) MonoBehaviour.Sync(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, false);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result, false);
        }

        /// <summary>
        /// This stub also returns components found on inactive GameObjects while climbing the
        /// parents, whereas Unity's GetComponentInParent&lt;T&gt;() only returns components from
        /// active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        private static bool Collect<T>(GameObject go, bool includeInactive, List<T> found, bool first)
        {
            if (!includeInactive && !go.active) return false;
            foreach (Component c in go.components)
            {
                if (!(c is T t)) continue;
                found.Add(t);
                if (first) return true;
            }
            foreach (Transform child in go.transform.Children)
                if (Collect(child.gameObject, includeInactive, found, first)) return true;
            return false;
        }

        private void CollectTree(List<GameObject> objects)
        {
            objects.Add(this);
            foreach (Transform child in transform.Children) child.gameObject.CollectTree(objects);
        }

        // Brings every behaviour under root in line with its activity (Awake, OnEnable, OnDisable).
        internal static void Refresh(GameObject root)
        {
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(true)) MonoBehaviour.Sync(b);
        }

        internal override void DestroyObject()
        {
            var objects = new List<GameObject>();
            CollectTree(objects);
            MonoBehaviour[] behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour b in behaviours) b.Disable();
            foreach (MonoBehaviour b in behaviours) b.SendDestroy();
            foreach (GameObject o in objects)
            {
                foreach (Component c in o.components.ToArray()) c.Kill();
                o.destroyed = true;
            }
            Transform parent = transform.parent;
            transform.SetParentSilently(null);
            if (parent) Transform.NotifyChildrenChanged(parent);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        internal override string GetName() => go is null ? base.GetName() : go.name;

        internal override void SetName(string value)
        {
            if (!(go is null)) go.name = value;
            else base.SetName(value);
        }

        internal virtual void OnAttached()
        {
        }

        // Marks the component dead and takes it out of the scene's lists.
        internal virtual void Kill() => destroyed = true;

        internal override void DestroyObject()
        {
            if (this is MonoBehaviour b)
            {
                b.Disable();
                b.SendDestroy();
            }
            go.Components.Remove(this);
            Kill();
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();
        private Vector3 local = Vector3.zero;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 scale = Vector3.one;

        internal List<Transform> Children => children;

        public Vector3 localPosition { get => local; set => local = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.Normalized(); }
        public Vector3 localScale { get => scale; set => scale = value; }

        public Transform parent => parentTransform;

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.localToWorldMatrix.MultiplyPoint3x4(local) : local;
            set => local = parentTransform != null ? parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRot : localRot;
            set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, scale) : scale;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(local, localRot, scale);
                return parentTransform != null ? parentTransform.localToWorldMatrix * m : m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        /// <summary>
        /// Only OnTransformChildrenChanged reaches the old and new parents here; the moved object's
        /// own behaviours get no OnTransformParentChanged, which Unity sends them.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentTransform)) return;
            Transform old = parentTransform;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            SetParentSilently(p);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                scale = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
            }
            GameObject.Refresh(gameObject);
            if (old) NotifyChildrenChanged(old);
            if (p) NotifyChildrenChanged(p);
        }

        internal void SetParentSilently(Transform p)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        internal static void NotifyChildrenChanged(Transform t)
        {
            foreach (Component c in t.gameObject.Components.ToArray())
                if (c is MonoBehaviour b && b.Running) b.Send("OnTransformChildrenChanged");
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
