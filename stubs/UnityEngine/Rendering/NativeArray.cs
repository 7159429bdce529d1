// Stand-in for Unity.Collections.NativeArray<T>: a fixed-length array of structs, here backed by a managed array,
// as AsyncGPUReadbackRequest.GetData returns it.
namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;

        internal NativeArray(T[] array)
        {
            items = array;
        }

        public T[] ToArray() => (T[])items.Clone();
    }
}
