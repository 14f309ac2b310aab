// Stand-in for Unity's UnityEngine.LayerMask: layer names looked up in the project's layer table (Unity's built-in layers).
namespace UnityEngine
{
    public partial struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : System.Array.IndexOf(Names, layerName);
    }
}
