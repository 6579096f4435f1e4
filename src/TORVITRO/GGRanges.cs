/*
 * Keeps a list of ranges sorted by Start and merges any that overlap or touch, so no two stored
 * ranges share a point. Add inserts at the index GGUtils.BinaryIndexOf gives for the new Start,
 * then sweeps neighbouring pairs and merges them. GetGaps walks the stored ranges with a cursor
 * and returns the parts of a query range that no stored range covers.
 */
using System.Collections.Generic;
using System;

namespace TORVITRO
{
    internal class GGRanges<T> where T : IComparable<T>
    {
        public class Item
        {
            public T Start { get; private set; }
            public T End { get; private set; }

            /// <summary>
            /// The assert requires start to be strictly before end, so an empty or reversed range
            /// fails it.
            /// </summary>
            public Item(T start, T end)
            {
                GGDebug.Assert(start.CompareTo(end) < 0, start + ", " + end);
                Start = start;
                End = end;
            }

            public override string ToString()
            {
                return Start + " ... " + End;
            }
        }

        private readonly List<Item> items = new List<Item>();
        
        public void Add(T start, T end)
        {
            Add(new Item(start, end));
        }

        public void Add(Item item)
        {
            var i = GGUtils.BinaryIndexOf(items, it => it.Start, item.Start);
            items.Insert(i, item);
            // A pair merges when the next Start is at or before the current End, so [1,3) and
            // [3,5) become [1,5). After a merge i0 steps back one, so the merged range is compared
            // again with its new neighbour.
            for (var i0 = 0; i0 + 1 < items.Count; i0++)
            {
                var cmp = items[i0 + 1].Start.CompareTo(items[i0].End); 

                if (cmp <= 0)
                {
                    items[i0] = new Item(MinT(items[i0].Start, items[i0 + 1].Start), MaxT(items[i0].End, items[i0 + 1].End));
                    items.RemoveAt(i0 + 1);
                    i0--;
                }
            }
        }

        public void Clear()
        {
            items.Clear();
        }

        /// <summary>
        /// On a tie both helpers return the second argument.
        /// </summary>
        private T MinT(T t1, T t2) => t1.CompareTo(t2) < 0 ? t1 : t2;
        private T MaxT(T t1, T t2) => t1.CompareTo(t2) > 0 ? t1 : t2;

        public ICollection<Item> GetGaps(T start, T end)
        {
            return GetGaps(new Item(start, end));
        }

        public ICollection<Item> GetGaps(Item item)
        {
            var gaps = new List<Item>();
            
            // The search uses End, so the walk starts near the first stored range that can reach
            // item.Start.
            var i = GGUtils.BinaryIndexOf(items, it => it.End, item.Start);

            var cursor = item.Start;
            var end = item.End;

            // Trace with stored [2,4] and [6,8] and query [1,7]: the gap [1,2] is added and the
            // cursor moves to 4. Then the gap [4,6] is added, and the walk returns because 7 is at
            // or before 8.
            for (int i0 = i;i0 < items.Count; i0++)
            {
                var current = items[i0];
                if (cursor.CompareTo(current.Start) < 0)
                {
                    if (end.CompareTo(current.Start) < 0)
                    {
                        gaps.Add(new Item(cursor, end));
                        return gaps;
                    }
                    
                    gaps.Add(new Item(cursor, current.Start));

                    if (end.CompareTo(current.End) <= 0) return gaps;

                    cursor = current.End;
                }
                else
                {
                    if (end.CompareTo(current.End) <= 0) return gaps;

                    cursor = current.End;
                }
            }
            
            // This adds the part of the query that lies past the last stored range.
            if (cursor.CompareTo(end) < 0) gaps.Add(new Item(cursor, end));

            return gaps;
        }
    }
}
