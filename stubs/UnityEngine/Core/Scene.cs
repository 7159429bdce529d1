// Stand-in for Unity's SceneManagement.Scene: the scene a GameObject lives in (the loaded one or the kept-on-load one).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal const int LoadedHandle = 1;
        internal const int KeptHandle = 2;

        readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public bool IsValid() => handle != 0;
    }
}
