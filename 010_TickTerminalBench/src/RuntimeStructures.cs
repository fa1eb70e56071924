/*
 * Defines immutable value records for chart data (order book levels, liquidation markers and
 * detection lines between two chart points) plus a fixed-capacity circular list. The ring buffer
 * maps logical positions, where 0 is the oldest entry, onto a physical array through a moving
 * start offset, and overwrites the oldest slot once full. Every write goes through Changed, which
 * bumps Revision and flags the affected 128-slot search block. FindNearestIndex therefore rescans
 * only blocks touched since its previous call. Its cache is built on the first search and rebuilt
 * whenever a different key delegate is passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    public readonly struct BookLevel
    {
        public readonly float Price,Size;public BookLevel(float price,float size){Price=price;Size=size;}
    }

    public readonly struct LiquidationMark
    {
        public readonly float Time;
        public readonly float Price, DisplayPrice, Size, VisualIndex;
        public readonly bool IsLongLiquidated;

        public LiquidationMark(float time,float price,float size,bool isLongLiquidated,float visualIndex,float displayPrice=0f)
        {
            Time=time;
            Price=price;
            // A displayPrice of zero or below, including the default, falls back to the actual
            // price, so DisplayPrice is never left at zero when price is set.
            DisplayPrice=displayPrice>0f?displayPrice:price;
            Size=size;
            IsLongLiquidated=isLongLiquidated;
            VisualIndex=visualIndex;
        }
    }

    public readonly struct DetectLineMark
    {
        public readonly bool MeasureDropHeight;
        public readonly int Id;
        public readonly float Time;
        public readonly string DetectName;
        public readonly float StartVisualIndex, EndVisualIndex;
        public readonly float StartPrice, EndPrice;
        public readonly long StartTimeMs, EndTimeMs;

        /// <summary>
        /// Chains to the full constructor with both millisecond times at 0 and MeasureDropHeight
        /// false.
        /// </summary>
        public DetectLineMark(
            int id,
            float time,
            string detectName,
            float startVisualIndex,
            float endVisualIndex,
            float startPrice,
            float endPrice
        )
            : this(id,time,detectName,startVisualIndex,endVisualIndex,startPrice,endPrice,0,0,false) { }

        public DetectLineMark(
            int id,
            float time,
            string detectName,
            float startVisualIndex,
            float endVisualIndex,
            float startPrice,
            float endPrice,
            long startTimeMs,
            long endTimeMs,
            bool measureDropHeight=false
        )
        {
            Id=id;
            Time=time;
            // A null name is stored as an empty string, so readers need no null check.
            DetectName=detectName??string.Empty;
            StartVisualIndex=startVisualIndex;
            EndVisualIndex=endVisualIndex;
            StartPrice=startPrice;
            EndPrice=endPrice;
            StartTimeMs=startTimeMs;
            EndTimeMs=endTimeMs;
            MeasureDropHeight=measureDropHeight;
        }
    }

    public sealed class RingBuffer<T>:IReadOnlyList<T>
    {
        readonly T[] values;
        /// <summary>
        /// Physical slot of the oldest entry; logical index i lives at (start+i)%Capacity.
        /// </summary>
        int start;
        /// <summary>
        /// Incremented on every write, clear, overwrite and shift, so a changed value means the
        /// contents may differ.
        /// </summary>
        public long Revision{get;private set;}
        public int Count{get;private set;}
        public int Capacity => values.Length;
        /// <summary>
        /// A capacity of zero or less still gets one slot, which keeps every modulo by the array
        /// length defined.
        /// </summary>
        public RingBuffer(int capacity){values=new T[Mathf.Max(1,capacity)];}
        /// <summary>
        /// Clears the occupied physical range in two segments (start to array end, then the wrapped
        /// part), and flags every search block because slots that were occupied are now empty.
        /// </summary>
        public void Clear(){int tail=Math.Min(Count,values.Length-start);Array.Clear(values,start,tail);Array.Clear(values,0,Count-tail);start=0;Count=0;Revision++;if(searchDirty!=null){for(int i=0;i<searchDirty.Length;i++)searchDirty[i]=true;}}
        /// <summary>
        /// When full, the new value overwrites the oldest slot and start advances; with capacity 3
        /// holding a,b,c, adding d gives logical order b,c,d.
        /// </summary>
        public void Add(T value){if(Count<values.Length){int physical=(start+Count)%values.Length;values[physical]=value;Changed(physical);Count++;return;}values[start]=value;Changed(start);start=(start+1)%values.Length;}
        public T this[int index]{get{if(index<0||index>=Count)throw new IndexOutOfRangeException();return values[(start+index)%values.Length];}set{if(index<0||index>=Count)throw new IndexOutOfRangeException();int physical=(start+index)%values.Length;values[physical]=value;Changed(physical);}}
        /// <summary>
        /// Copies out in logical order: first from start to the array end, then the wrapped prefix.
        /// </summary>
        public T[] CopySnapshot(){T[] result=new T[Count];int tail=Math.Min(Count,Capacity-start);Array.Copy(values,start,result,0,tail);Array.Copy(values,0,result,tail,Count-tail);return result;}
        public IEnumerator<T> GetEnumerator(){for(int i=0;i<Count;i++)yield return this[i];}
        IEnumerator IEnumerable.GetEnumerator()=>GetEnumerator();
        public void Insert(int index,T value)
        {
            if(index<0||index>Count)throw new IndexOutOfRangeException();
            if(Count==Capacity)
            {
                // On a full buffer, an item inserted before the oldest would itself be the one
                // dropped, so nothing changes.
                if(index==0)return;
                // Capacity is fixed, so the oldest item is dropped
                // before the new one is inserted.
                Changed(start);
                start=(start+1)%Capacity;
                Count--;
                index--;
            }
            Count++;
            // Shifts later items one place toward the end; full capacity 4 [a,b,c,d] with
            // Insert(2,x) drops a, then yields [b,x,c,d].
            for(int i=Count-1;i>index;i--)this[i]=this[i-1];
            this[index]=value;
        }

        // Per-block minimum and maximum of the search key, recomputed lazily
        // only for blocks that changed since the last search.
        static readonly int SearchBlockSize=128;
        Func<T,float> searchKey;float[] searchMin,searchMax;bool[] searchDirty;
        /// <summary>
        /// Before any search the dirty array is null, so only Revision changes.
        /// </summary>
        void Changed(int physical){Revision++;if(searchDirty!=null)searchDirty[physical/SearchBlockSize]=true;}
        /// <summary>
        /// Returns the logical index whose key is nearest target, within window inclusive, or -1 if
        /// none qualifies; ties go to the newest entry.
        /// </summary>
        public int FindNearestIndex(float target,float window,Func<T,float> key)
        {
            if(searchKey!=key)
            {
                searchKey=key;
                // Rounds up, so capacity 300 gives 3 blocks: slots 0-127, 128-255 and 256-299.
                int blocks=(Capacity+SearchBlockSize-1)/SearchBlockSize;
                searchMin=new float[blocks];searchMax=new float[blocks];searchDirty=new bool[blocks];
                for(int i=0;i<blocks;i++)searchDirty[i]=true;
            }
            float bestDistance=window;int bestIndex=-1;
            for(int block=0;block<searchMin.Length;block++)
            {
                int first=block*SearchBlockSize,after=Math.Min(Capacity,first+SearchBlockSize);
                if(searchDirty[block])
                {
                    float minimum=float.PositiveInfinity,maximum=float.NegativeInfinity;
                    for(int physical=first;physical<after;physical++)
                    {
                        // Converts a physical slot to its logical order so unoccupied slots can be
                        // skipped.
                        int order=(physical-start+Capacity)%Capacity;
                        if(order>=Count)continue;
                        float value=key(values[physical]);
                        // NaN keys are left out of the bounds; in the scan below their distance is
                        // NaN, which fails every comparison, so they are never chosen.
                        if(float.IsNaN(value))continue;
                        minimum=Math.Min(minimum,value);maximum=Math.Max(maximum,value);
                    }
                    // A block with no occupied or non-NaN slots keeps +infinity and -infinity
                    // bounds, so the check below skips it for any finite target and distance.
                    searchMin[block]=minimum;searchMax[block]=maximum;searchDirty[block]=false;
                }
                // Skips a block whose whole key range lies farther from target than the best
                // distance so far, which starts at window.
                if(searchMin[block]>target+bestDistance||searchMax[block]<target-bestDistance)continue;
                for(int physical=first;physical<after;physical++)
                {
                    int order=(physical-start+Capacity)%Capacity;
                    if(order>=Count)continue;
                    float distance=Math.Abs(key(values[physical])-target);
                    // Blocks are scanned in physical order, so ties are broken by logical order
                    // rather than scan order, which lets the newest equal-distance entry win.
                    if(distance<=bestDistance&&(distance<bestDistance||order>bestIndex)){bestDistance=distance;bestIndex=order;}
                }
            }
            return bestIndex;
        }
    }
}
