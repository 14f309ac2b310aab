// Stand-in for Unity's UnityEngine.Resources: finds every live object of a type, inactive ones too.
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.FindObjectsOfType(typeof(T), true).Cast<T>().ToArray();
    }
}
