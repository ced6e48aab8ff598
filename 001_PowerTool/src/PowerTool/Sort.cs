using System;

namespace PowerTool
{
    /// <summary>
    /// In-place sorts of index range 0..count-1 of a collection the caller owns. The sorts see the
    /// data only through two callbacks, so they allocate nothing: compare(i, j) is greater than
    /// zero when the item at i belongs after the item at j, and swap(i, j) exchanges them.
    /// </summary>
    public class Sort
    {
        public delegate int CompareFunc(int i, int j);
        public delegate void SwapFunc(int i, int j);

        /// <summary>
        /// Partitions no smaller than this are quicksorted; smaller ones are left for the final
        /// insertion sort.
        /// </summary>
        private const int SmallPartition = 16;

        /// <summary>
        /// Quicksort with median-of-three pivots, falling back to heapsort on a partition once the
        /// recursion is deeper than 2 log2(count), and finishing with one insertion sort pass over
        /// the nearly sorted result.
        /// </summary>
        public static void IntroSort(CompareFunc compare, SwapFunc swap, int count)
        {
            if (count < 2)
            {
                return;
            }
            int depthLimit = 2 * (int)Math.Floor(Math.Log(count, 2));
            IntroSort(compare, swap, 0, count - 1, depthLimit);
            InsertionSort(compare, swap, count);
        }

        /// <summary>
        /// Moves each item left until its left neighbour does not belong after it. Fast when only
        /// a few items are out of place.
        /// </summary>
        public static void InsertionSort(CompareFunc compare, SwapFunc swap, int count)
        {
            for (int i = 1; i < count; i++)
            {
                for (int j = i; j > 0 && compare(j - 1, j) > 0; j--)
                {
                    swap(j - 1, j);
                }
            }
        }

        /// <summary>
        /// Repeated passes swapping neighbours that are out of order, until a pass swaps nothing.
        /// </summary>
        public static void BubbleSort(CompareFunc compare, SwapFunc swap, int count)
        {
            for (int last = count - 1; last > 0; last--)
            {
                bool swapped = false;
                for (int j = 0; j < last; j++)
                {
                    if (compare(j, j + 1) > 0)
                    {
                        swap(j, j + 1);
                        swapped = true;
                    }
                }
                if (!swapped)
                {
                    break;
                }
            }
        }

        private static void IntroSort(CompareFunc compare, SwapFunc swap, int lo, int hi, int depthLimit)
        {
            while (hi - lo + 1 > SmallPartition)
            {
                if (depthLimit == 0)
                {
                    HeapSort(compare, swap, lo, hi);
                    return;
                }
                depthLimit--;

                int p = Partition(compare, swap, lo, hi);
                // Recurse into the smaller side and loop on the larger one, so the stack depth
                // stays logarithmic.
                if (p - lo < hi - p)
                {
                    IntroSort(compare, swap, lo, p - 1, depthLimit);
                    lo = p + 1;
                }
                else
                {
                    IntroSort(compare, swap, p + 1, hi, depthLimit);
                    hi = p - 1;
                }
            }
        }

        /// <summary>
        /// Puts the median of lo, mid and hi at hi and partitions around it; returns the pivot's
        /// final index. The pivot is always addressed by its current index, since the items move.
        /// </summary>
        private static int Partition(CompareFunc compare, SwapFunc swap, int lo, int hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (compare(lo, mid) > 0)
            {
                swap(lo, mid);
            }
            if (compare(lo, hi) > 0)
            {
                swap(lo, hi);
            }
            if (compare(mid, hi) > 0)
            {
                swap(mid, hi);
            }
            // lo <= mid <= hi now; the median at mid becomes the pivot at hi.
            swap(mid, hi);

            int store = lo;
            for (int k = lo; k < hi; k++)
            {
                if (compare(hi, k) > 0)
                {
                    if (k != store)
                    {
                        swap(k, store);
                    }
                    store++;
                }
            }
            if (store != hi)
            {
                swap(store, hi);
            }
            return store;
        }

        private static void HeapSort(CompareFunc compare, SwapFunc swap, int lo, int hi)
        {
            int n = hi - lo + 1;
            for (int root = n / 2 - 1; root >= 0; root--)
            {
                SiftDown(compare, swap, lo, root, n);
            }
            for (int end = n - 1; end > 0; end--)
            {
                swap(lo, lo + end);
                SiftDown(compare, swap, lo, 0, end);
            }
        }

        /// <summary>
        /// Restores the max-heap below root within the first size items starting at lo.
        /// </summary>
        private static void SiftDown(CompareFunc compare, SwapFunc swap, int lo, int root, int size)
        {
            while (true)
            {
                int largest = root;
                int left = 2 * root + 1;
                int right = left + 1;
                if (left < size && compare(lo + left, lo + largest) > 0)
                {
                    largest = left;
                }
                if (right < size && compare(lo + right, lo + largest) > 0)
                {
                    largest = right;
                }
                if (largest == root)
                {
                    return;
                }
                swap(lo + root, lo + largest);
                root = largest;
            }
        }
    }
}

namespace GenKosaraju
{
    /// <summary>
    /// The same sorts under the name the device list uses.
    /// </summary>
    public class Sort : PowerTool.Sort
    {
    }
}
