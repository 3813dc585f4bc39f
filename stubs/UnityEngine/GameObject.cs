// Stand-in for Unity's GameObject and Scene (the engine is not rebuilt). A component's Awake, then
// Start, runs when it is added to an active GameObject or when its GameObject is first activated;
// bundle assets are in no scene and never run them.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        // Set by AssetBundle on the objects it loads.
        internal bool m_isAsset;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; private set; }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public Scene scene
        {
            get { return new Scene(!IsAsset); }
        }

        private bool IsAsset
        {
            get { return m_isAsset || (transform.parent != null && transform.parent.gameObject.IsAsset); }
        }

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            if (!wasActive && activeInHierarchy) RunLifecycle();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (activeInHierarchy) RunLifecycle();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found) return found;
            }
            return default(T);
        }

        // As in Unity, only components on active GameObjects are found.
        public T GetComponentInChildren<T>()
        {
            T[] found = GetComponentsInChildren<T>(false);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectComponents(found, includeInactive);
            return found.ToArray();
        }

        private void CollectComponents<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component component in m_components)
            {
                if (component is T match) found.Add(match);
            }
            foreach (Transform child in transform.children)
                child.gameObject.CollectComponents(found, includeInactive);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
        }

        internal void Detach(Component component)
        {
            m_components.Remove(component);
        }

        // Copies the hierarchy with a shallow copy of each component, as Instantiate does.
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)");
            copy.m_activeSelf = false;
            copy.transform.parent = parent;
            copy.CopyFrom(this);
            copy.SetActive(m_activeSelf);
            return copy;
        }

        private void CopyFrom(GameObject original)
        {
            foreach (Component component in original.m_components)
            {
                if (component is Transform) continue;
                Attach(component.CloneComponent());
            }
            foreach (Transform child in original.transform.children.ToArray())
            {
                var childCopy = new GameObject(child.gameObject.name);
                childCopy.m_activeSelf = child.gameObject.m_activeSelf;
                childCopy.transform.parent = transform;
                childCopy.CopyFrom(child.gameObject);
            }
        }

        // Every Awake in the newly active hierarchy runs before any Start.
        private void RunLifecycle()
        {
            if (IsAsset) return;
            MonoBehaviour[] behaviours = GetComponentsInChildren<MonoBehaviour>(false);
            var woken = new List<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.m_awoken) continue;
                behaviour.m_awoken = true;
                woken.Add(behaviour);
                behaviour.SendLifecycleMessage("Awake");
            }
            foreach (MonoBehaviour behaviour in woken)
                behaviour.SendLifecycleMessage("Start");
        }

        internal override void DestroyObject()
        {
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyObject();
            foreach (Component component in m_components.ToArray())
                component.DestroyObject();
            transform.parent = null;
            base.DestroyObject();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool m_loaded;

        internal Scene(bool loaded)
        {
            m_loaded = loaded;
        }

        // Objects made at run time are in the loaded scene; bundle assets are in none.
        public bool isLoaded
        {
            get { return m_loaded; }
        }

        public bool IsValid()
        {
            return m_loaded;
        }
    }
}
