/*
 * Orders strings by their decimal value rather than as text, so "9" sorts before "10".
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Collections;

namespace Agilent.MassSpectrometry.Compliance
{
   public class SortNumericComparer : IComparer
   {
      public int Compare(Object x, Object y)
      {
         try
         {
            string strX = x as string;
            string strY = y as string;
            Decimal dX;
            Decimal dY;
            // Null, empty or non-string values become Decimal.MinValue and sort first. A
            // non-numeric string makes Convert.ToDecimal throw a FormatException, which propagates
            // out of Compare.
            if (string.IsNullOrEmpty(strX)) dX = Decimal.MinValue; else dX = Convert.ToDecimal(x);
            if (string.IsNullOrEmpty(strY)) dY = Decimal.MinValue; else dY = Convert.ToDecimal(y);
            if (dX > dY) return 1;
            if (dY > dX) return -1;
            return 0;
         }
         catch (Exception ex)
         {
            throw ex;
         }
      }
   }
}
