/*
 * Orders RebarElmnt items by MRECode, ignoring case, and returns the String.Compare result
 * unchanged.
 */
using System;
using System.Collections.Generic;

namespace quabeTro
{
   public class OrderRebars : IComparer<RebarElmnt>
   {
      public int Compare(RebarElmnt x, RebarElmnt y)
      {
         int s = String.Compare(x.MRECode, y.MRECode, true);

         return s;
      }
   }
}
