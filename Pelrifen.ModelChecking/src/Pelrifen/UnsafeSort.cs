/*
 * Sorts an int buffer ascending, in place, with quicksort using Hoare partitioning around the
 * middle element. Recursion handles the left part and the loop continues with the right part.
 */
namespace Pelrifen
{
    internal static class UnsafeSort
    {
        public static unsafe void QuickSort(int* data, int length)
        {
            while (length > 0)
            {
                if (length <= 1) return;
                else if (length == 2)
                {
                    if (*data > data[1])
                    {
                        var tmp = *data;
                        *data = data[1];
                        data[1] = tmp;
                    }
                    return;
                }
                int pivot = data[length / 2];

                // i and j start just outside the range. The middle pivot stops both scans inside
                // the buffer.
                int i = -1, j = length;
                for (; ; )
                {
                    do
                    {
                        ++i;
                    }
                    while (data[i] < pivot);
                    do
                    {
                        --j;
                    }
                    while (data[j] > pivot);
                    if (i >= j) break;
                    var tmp = data[i];
                    data[i] = data[j];
                    data[j] = tmp;
                }
                // Elements 0..j are all less than or equal to the pivot, and the rest are greater
                // than or equal. The right part continues in the loop, which avoids a second
                // recursive call.
                QuickSort(data, j + 1);
                data += j + 1;
                length -= j + 1;
            }
        }
    }
}
