// Stand-in for Unity's UnityEngine.Object and Resources (the engine is not rebuilt): names, instance
// ids, Instantiate, Destroy, and Unity's rule that a destroyed object compares equal to null.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        // Every object not yet destroyed, assets included, in the order it was made.
        internal static readonly List<Object> s_liveObjects = new List<Object>();

        private int m_instanceId;
        private string m_name = string.Empty;
        private bool m_destroyed;

        protected Object()
        {
            RegisterAsNew();
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return original.Clone(parent);
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) obj.DestroyObject();
        }

        // A copy made by MemberwiseClone gets its own id and counts as a new live object.
        internal void RegisterAsNew()
        {
            m_instanceId = ++s_nextInstanceId;
            m_destroyed = false;
            s_liveObjects.Add(this);
        }

        internal virtual void DestroyObject()
        {
            m_destroyed = true;
            s_liveObjects.Remove(this);
        }

        private static bool IsAlive(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = IsAlive(x);
            bool yAlive = IsAlive(y);
            if (!xAlive || !yAlive) return xAlive == yAlive;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.s_liveObjects.OfType<T>().ToArray();
        }
    }
}
