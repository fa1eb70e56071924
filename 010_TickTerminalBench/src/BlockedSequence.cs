/*
 * Keeps an ordered list in fixed 512-slot blocks, so an insert or removal shifts items inside only
 * one block instead of across the whole list. ends holds the running total of items through each
 * block, which lets Locate binary-search the block that owns an index. Every change to a block's
 * Count must therefore be followed by Refresh from that block onward. Full blocks are split in
 * half on insert, and empty blocks are dropped on removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TickTerminalBench
{
    internal sealed class BlockedSequence<T> : IEnumerable<T>
    {
        private sealed class Block
        {
            public int Count;
            /// <summary>
            /// Only the first Count slots hold live items; slots beyond that are reset to default
            /// when vacated.
            /// </summary>
            public readonly T[] Data = new T[Width];
        }

        private const int Width = 512;
        private readonly List<Block> blocks = new List<Block>();
        /// <summary>
        /// ends[b] is the total number of items in blocks 0 through b; for example, block counts
        /// 512 and 256 give ends of 512 and 768.
        /// </summary>
        private readonly List<int> ends = new List<int>();
        public int Count { get; private set; }

        public BlockedSequence(int initialCapacity = 0) { }

        private int Locate(int index)
        {
            // The unsigned cast also turns negative indices into huge values, so one comparison
            // rejects both ends of the range.
            if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException("index");
            int lo = 0, hi = ends.Count;
            // Finds the first block whose running end is greater than index. With ends 512 and
            // 768, index 600 resolves to block 1 at local offset 600 - 512 = 88.
            while (lo < hi) { int m = (lo + hi) / 2; if (ends[m] <= index) lo = m + 1; else hi = m; }
            return lo;
        }
        public T this[int index] { get { int b = Locate(index); return blocks[b].Data[index - (b == 0 ? 0 : ends[b - 1])]; } set { int b = Locate(index); blocks[b].Data[index - (b == 0 ? 0 : ends[b - 1])] = value; } }
        private void Refresh(int from) { int end = from == 0 ? 0 : ends[from - 1]; for (int b = from; b < blocks.Count; b++) { end += blocks[b].Count; ends[b] = end; } }
        public void Add(T item)
        {
            // A new block is opened only when the last one is full; its end starts at the current
            // Count and is raised just below.
            if (blocks.Count == 0 || blocks[blocks.Count - 1].Count == Width) { blocks.Add(new Block()); ends.Add(Count); }
            var b = blocks[blocks.Count - 1]; b.Data[b.Count++] = item; Count++; ends[ends.Count - 1] = Count;
        }
        public void Insert(int index, T item)
        {
            // Appending is routed to Add, because Locate would reject index == Count.
            if (index == Count) { Add(item); return; }
            int bi = Locate(index), local = index - (bi == 0 ? 0 : ends[bi - 1]);
            var b = blocks[bi];
            // A full block is split into two halves of 256. The upper half moves to a new block
            // inserted after it, and Refresh recomputes the ends before the target block is
            // chosen.
            if (b.Count == Width)
            {
                var right = new Block { Count = Width / 2 };
                Array.Copy(b.Data, Width / 2, right.Data, 0, Width / 2);
                Array.Clear(b.Data, Width / 2, Width / 2); b.Count = Width / 2;
                blocks.Insert(bi + 1, right); ends.Insert(bi + 1, 0); Refresh(bi);
                // An insert point in the upper half moves into the new right block, rebased to
                // that block's own offsets.
                if (local >= Width / 2) { local -= Width / 2; bi++; b = right; }
            }
            // Items from local onward shift up one slot to open a gap. There is always room,
            // because a full block was split first.
            Array.Copy(b.Data, local, b.Data, local + 1, b.Count - local); b.Data[local] = item; b.Count++; Count++; Refresh(bi);
        }
        public void RemoveAt(int index)
        {
            int bi = Locate(index), local = index - (bi == 0 ? 0 : ends[bi - 1]);
            // Closes the gap left by the removed item and resets the vacated last slot, so the
            // block no longer holds a reference to it.
            var b = blocks[bi]; Array.Copy(b.Data, local + 1, b.Data, local, b.Count - local - 1); b.Data[--b.Count] = default; Count--;
            // An emptied block is removed so Locate never lands on a block with zero items.
            if (b.Count == 0) { blocks.RemoveAt(bi); ends.RemoveAt(bi); }
            Refresh(bi);
        }
        public void Clear() { blocks.Clear(); ends.Clear(); Count = 0; }
        public void CopyTo(int index, T[] output, int destination, int length)
        {
            // Comparing index with Count - length avoids the overflow that index + length could
            // cause.
            if (index < 0 || length < 0 || index > Count - length) throw new ArgumentOutOfRangeException();
            if (length == 0) return;
            int bi = Locate(index), local = index - (bi == 0 ? 0 : ends[bi - 1]);
            while (length > 0)
            {
                // The first block is read from local onward, and each following block from its
                // start, until length items are copied.
                var b = blocks[bi++]; int n = Math.Min(length, b.Count - local);
                Array.Copy(b.Data, local, output, destination, n);
                destination += n; length -= n; local = 0;
            }
        }
        public IEnumerator<T> GetEnumerator() { foreach (var b in blocks) for (int i = 0; i < b.Count; i++) yield return b.Data[i]; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
