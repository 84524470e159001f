// Stand-in for Unity's Unity.Collections NativeArray<T> and Allocator, backed by a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// Allocator is ignored: NativeArray holds a managed array, and Dispose only drops its
    /// reference, so no native memory is allocated or freed.
    /// </summary>
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_Array;

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Array = (T[])array.Clone();
        }

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Array = new T[length];
        }

        public int Length => m_Array.Length;
        public bool IsCreated => m_Array != null;

        public T this[int index]
        {
            get => m_Array[index];
            set => m_Array[index] = value;
        }

        public void Dispose() => m_Array = null;
        public T[] ToArray() => (T[])m_Array.Clone();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_Array).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
