// Stand-in for Unity.Assertions' Assert: the namespace the game imports; no assertion of it is called.
namespace Unity.Assertions
{
    public static class Assert
    {
    }
}
