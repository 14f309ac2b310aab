// Stand-in for Unity's UnityEngine.Assertions.Assert: a failed assertion is logged as an assertion, as Unity does by default.
namespace UnityEngine.Assertions
{
    public static partial class Assert
    {
        /// <summary>
        /// This runs in every build, while Unity's Assert is compiled out without UNITY_ASSERTIONS.
        /// </summary>
        public static void IsTrue(bool condition, string message) => Debug.Assert(condition, "Assertion failure. Value was False\n" + message);
    }
}
