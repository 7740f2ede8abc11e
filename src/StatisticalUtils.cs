/*
 * Finds the k-th smallest value (zero-based) of an array by repeated in-place partitioning, so the
 * array's order changes as a side effect. QuickSelect narrows a half-open range [startI, endI)
 * towards the slot where partition places the pivot, and stops when that slot is k.
 */
namespace OrientationFilter
{
    public static class StatisticalUtils
    {
        public static double QuickSelect(double[] list, int k)
        {
            return QuickSelect(list, k, 0, list.Length);
        }

        /// <summary>
        /// Requires startI ≤ k &lt; endI; e.g. {5, 1, 4} with k = 1 first places 1 at index 0, then
        /// places 4 at index 1 and returns 4.
        /// </summary>
        public static double QuickSelect(double[] list, int k, int startI, int endI)
        {

            while (true)
            {
                // Assume startI <= k < endI
                int pivotI = (startI + endI) / 2; //arbitrary, but good if sorted
                int newpivotI = partition(list, startI, endI, pivotI);
                if (k < newpivotI)
                    endI = newpivotI;
                else if (k > newpivotI)
                    startI = newpivotI + 1;
                else // k == newpivotI
                    break;
            }
            return list[k];
        }

        static int partition(double[] list, int startI, int endI, int pivotI)
        {
            // Parks the pivot at startI, gathers values ≤ pivot right after it, then swaps it to
            // the end of that group; values equal to the pivot fall on its left.
            double pivotValue = list[pivotI];
            list[pivotI] = list[startI];
            list[startI] = pivotValue;
            int storeI = startI + 1; //no need to store @ pivot item, it's good already.
            //Invariant going forward:
            //   for all items in [startI..i], items[i] < pivotValue && items(storeI..i] => pivotValue
            while (storeI < endI && list[storeI] <= pivotValue) ++storeI; //fast if sorted
            for (int i = storeI + 1; i < endI; ++i)
            {
                if (list[i] <= pivotValue)
                {
                    list.swap_elems(i, storeI);
                    ++storeI;
                }
            }
            // storeI is one past the last value ≤ pivot, so storeI − 1 is the pivot's final slot,
            // and the value found there moves to startI.
            int newPivotI = storeI - 1;
            //Move pivot item to it's final place (can't be affected by duplicate items)
            list[startI] = list[newPivotI];
            list[newPivotI] = pivotValue;
            return newPivotI;
        }

        static void swap_elems(this double[] list, int i, int j)
        {
            double t = list[i];
            list[i] = list[j];
            list[j] = t;
        }
    }
}
