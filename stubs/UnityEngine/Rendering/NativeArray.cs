// Stand-in for Unity.Collections.NativeArray<T> (and Allocator): a fixed-length array of structs, here backed by a
// managed array, as AsyncGPUReadbackRequest.GetData returns it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] items;

        public NativeArray(int length, Allocator allocator)
        {
            items = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            items = (T[])array.Clone();
        }

        public int Length => items != null ? items.Length : 0;
        public bool IsCreated => items != null;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public T[] ToArray() => items != null ? (T[])items.Clone() : new T[0];

        public void CopyTo(T[] array) => Array.Copy(items, array, Length);

        public void CopyFrom(T[] array) => Array.Copy(array, items, Length);

        public void Dispose() => items = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? new T[0])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
