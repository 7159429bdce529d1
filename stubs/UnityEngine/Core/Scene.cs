// Stand-in for Unity's SceneManagement.Scene: the scene a GameObject lives in (valid while the object lives).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;

        internal Scene(bool valid)
        {
            this.valid = valid;
        }

        public bool IsValid() => valid;
    }
}
