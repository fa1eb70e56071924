// Stand-in for the Unity engine (UnityEngine): the object model.
namespace UnityEngine
{
    public class Object { }
}
