namespace Pelrifen
{
   /// <summary>
   /// In-place quicksort on a buffer of ints. The left part is sorted by recursion,
   /// the right part by continuing the loop.
   /// 
   /// Run this as:
   ///    fixed (int* p = data) {
   ///	   QuickSort(p, data.Length);
   ///	}
   /// </summary>
   unsafe static class UnsafeSort
   {
      /// <summary>
      /// Sorts data[0..length-1] ascending in place. A length of 0 or 1 leaves the buffer
      /// untouched.
      /// </summary>
      public static void QuickSort(int* data, int length)
      {
         while (length != 0)
         {
            if (length <= 1) return;
            if (length == 2)
            {
               if (data[0] > data[1])
               {
                  int tmp = data[0];
                  data[0] = data[1];
                  data[1] = tmp;
               }
               return;
            }

            // The pivot value sits inside the range, so both inner scans stop at or before it and
            // never leave the buffer.
            int middle = data[length / 2];
            int bottomPos = -1, topPos = length;
            while (true)
            {
               while (data[++bottomPos] < middle) { }
               while (data[--topPos] > middle) { }
               if (bottomPos >= topPos) break;
               int tmp = data[bottomPos];
               data[bottomPos] = data[topPos];
               data[topPos] = tmp;
            }

            // After partitioning, data[0..topPos] holds values no greater than the pivot and the
            // rest none smaller, so each part sorts on its own.
            QuickSort(data, topPos + 1);
            data += topPos + 1;
            length -= topPos + 1;
         }
      }
   }
}
