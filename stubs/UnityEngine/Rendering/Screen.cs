// Stand-in for Unity's Screen: a 1920 x 1080 window.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
