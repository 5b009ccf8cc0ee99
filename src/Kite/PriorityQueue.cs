/*
 * Keeps items in an array-backed binary min-heap ordered by CompareTo and writes each item's
 * current slot into its Index. Add appends an item and bubbles it up. Pop takes the root and sinks
 * the last item in its place. UpdateCost uses the recorded slot to bubble a known item up without
 * searching for it.
 */
using System;

namespace Kite
{
    internal partial class PriorityQueue<T> where T : IComparable<T>, IIndexable
    {
        private const int InitialCapacity = 128;

        private int count;
        /// <summary>
        /// Only slots below count hold live items; Pop and Clear leave stale references in the
        /// slots above.
        /// </summary>
        private T[] heap = new T[InitialCapacity];
        private int capacity = InitialCapacity;

        public bool empty { get { return count == 0; } }

        internal int Count { get { return count; } }

        /// <summary>
        /// Exposes the backing array itself, including unused slots past Count.
        /// </summary>
        internal T[] Heap { get { return heap; } }

        internal void Add(T item)
        {
            if (count == capacity)
            {
                Grow();
            }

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
            // The last live item moves into the root slot, then sinks until neither child is
            // smaller.
            Swap(count, 0);
            BubbleDown(0);
            return top;
        }

        internal void UpdateCost(T item)
        {
            // This only moves the item toward the root, so heap order is restored only after the
            // item's cost has decreased.
            BubbleUp(item.Index);
        }

        internal void Clear()
        {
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

        // The heap keeps the smallest item (by CompareTo) at the root: an item rises while it is
        // smaller than its parent.
        private void BubbleUp(int index)
        {
            while (index > 0)
            {
                // For example, slots 5 and 6 share parent slot 2.
                int parent = (index - 1) / 2;
                if (heap[index].CompareTo(heap[parent]) >= 0)
                {
                    break;
                }
                Swap(index, parent);
                index = parent;
            }
        }

        // An item sinks below its smaller child while that child is smaller than it.
        private void BubbleDown(int index)
        {
            while (true)
            {
                int smallest = index;
                int left = 2 * index + 1;
                int right = left + 1;
                if (left < count && heap[left].CompareTo(heap[smallest]) < 0)
                {
                    smallest = left;
                }
                if (right < count && heap[right].CompareTo(heap[smallest]) < 0)
                {
                    smallest = right;
                }
                if (smallest == index)
                {
                    break;
                }
                Swap(index, smallest);
                index = smallest;
            }
        }

        private void Grow()
        {
            // Doubles the array, for example from 128 to 256 slots, and copies the items to the
            // same positions so their Index values stay valid.
            int newCapacity = capacity * 2;
            T[] newHeap = new T[newCapacity];
            Array.Copy(heap, newHeap, capacity);
            capacity = newCapacity;
            heap = newHeap;
        }
    }
}
