// Stand-in for Unity's UnityEngine.RectTransform (see README): the Transform that UI objects are made with;
// nothing reads anchors or sizes, so it adds nothing to Transform.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
    }
}
