using System;

namespace Kite
{
    internal partial class PriorityQueue<T> where T : IComparable<T>, IIndexable
    {
        private const int InitialCapacity = 128;

        private int count;
        private T[] heap = new T[InitialCapacity];
        private int capacity = InitialCapacity;

        public bool empty { get { return count == 0; } }

        internal int Count { get { return count; } }

        internal T[] Heap { get { return heap; } }

        internal void Add(T item)
        {
            if (count == capacity)
            {
                Grow();
            }

            // Each item stores its slot so UpdateCost can find it, and Add and Swap keep that slot
            // current.
            item.Index = count;
            heap[count++] = item;
            BubbleUp(count - 1);
        }

        internal T Pop()
        {
            if (empty)
            {
                throw new IndexOutOfRangeException();
            }

            T top = heap[0];
            count--;
            // The last item moves to the root and sinks. The vacated slot keeps its reference.
            Swap(count, 0);
            BubbleDown(0);
            return top;
        }

        internal void UpdateCost(T item)
        {
            // Calls only BubbleUp, starting from the item's stored Index.
            BubbleUp(item.Index);
        }

        internal void Clear()
        {
            // Only resets the count, so the array slots keep their references.
            count = 0;
        }

        private void Swap(int i, int j)
        {
            T temp = heap[i];
            heap[i] = heap[j];
            heap[i].Index = i;
            heap[j] = temp;
            heap[j].Index = j;
        }

        private void Grow()
        {
            // Capacity doubles each time: 128, 256, 512.
            int newCapacity = capacity * 2;
            T[] newHeap = new T[newCapacity];
            Array.Copy(heap, newHeap, capacity);
            capacity = newCapacity;
            heap = newHeap;
        }
    }
}
