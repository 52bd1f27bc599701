// Stand-in for UnityEngine's Resources (engine): lookups over every live object, assets included.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var o in Object.All.ToArray()) if (!o.collected && o is T t) r.Add(t);
            return r.ToArray();
        }
    }
}
