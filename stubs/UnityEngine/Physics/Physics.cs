// Stand-in for Unity's UnityEngine.Physics (see README): queries and a plain fixed-step simulation.
namespace UnityEngine
{
    public static partial class Physics
    {
        public static void Simulate(float step)
        {
        }
    }
}
