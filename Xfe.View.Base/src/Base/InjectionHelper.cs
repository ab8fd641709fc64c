/*
 * Compares port injections and their contents field by field, and removes duplicates from a
 * sequence using a caller-supplied equality test. ComparePortInjections checks the port location,
 * then pairs contents by index through ComparePortContents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Assay.Protocol;

namespace Xfe.View.Base
{
    public class InjectionHelper
    {
        public static bool ComparePortInjections(PortInjection injA, PortInjection injB)
        {
            // Returns true at once when both are the same reference, including when both are null.
            if (injA == injB)
                return true;

            if (injA.Port.PortLocation != injB.Port.PortLocation)
                return false;
                
            if (injB.PortContents.Count != injA.PortContents.Count) {
                return false;
            }

            // Contents are paired by position, so the same contents in a different order compare
            // unequal.
            for(int i =0; i < injA.PortContents.Count; i++)
            {
                if(!ComparePortContents(injA.PortContents[i], injB.PortContents[i]))
                    return false;
            }

            return true;


        }

        public static bool ComparePortContents(PortContent prtA, PortContent  prtB)
        {
            // Either null makes the pair unequal, even when both are null.
            if(prtB == null || prtA == null) return false;

            // A null concentration counts as 0, so null and 0 match.
            return (prtB.PortConcentration ?? 0) == (prtA.PortConcentration ?? 0) &&
                prtB.PortConcentrationUnit == prtA.PortConcentrationUnit &&
                prtB.ReagentName == prtA.ReagentName &&
                prtB.Solvent == prtA.Solvent &&
                prtB.SolventPercentage== prtA.SolventPercentage;
        }


        public static IEnumerable<T> Distinct<T>(IEnumerable<T> list, Func<T,T,bool> comparer)
        {
            // Keeps the first element of each group of matches, scanning all kept elements for
            // every input. For example, [a, b, a2] where comparer(a, a2) is true yields [a, b].
            return list.Aggregate(new T[] { }.AsEnumerable(), (a, b) => !a.Any(c => comparer(c, b)) ? a.Concat(new T[] { b }) : a);
        }

      
        
    }
}
