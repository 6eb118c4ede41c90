/*
 * Orders constants so that each one comes after every constant its value refers to, directly or
 * through other constants, and returns null when there is any reference cycle. It first records
 * direct references, then extends them to the full transitive closure, rejects cycles, and finally
 * sorts with a comparer that reads the closure.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Expressions
{
  public static class ConstantSymbolExtensions
  {
    public static IEnumerable<ConstantSymbol> OrderByConstantReferences(this IEnumerable<ConstantSymbol> constants)
    {
      // A list input is used as is and any other sequence is materialized once. Duplicate
      // constants make the dictionary Add below throw, and every referenced constant must be in
      // the input or the closure lookup throws.
      var list = constants as IList<ConstantSymbol>;
      if(list == null)
        list = constants.ToList();
      var cRefs = new Dictionary<ConstantSymbol, HashSet<ConstantSymbol>>(); // indirect references

      //direct references
      foreach(var cnst in list)
        cRefs.Add(cnst, new HashSet<ConstantSymbol>((cnst.Value == null ? Enumerable.Empty<Expression>() : cnst.Value.Descendants).OfType<ConstantReference>().Select(cr => cr.Constant)));

      //add indirect references
      bool recompute;
      // Repeats until a full pass adds nothing. Example: a = b, b = c, c = 1 starts as a:{b},
      // b:{c}, c:{}; the first pass turns a into {b,c}, so a second pass runs, changes nothing and
      // ends the loop.
      do
      {
        recompute = false;
        foreach(var cnst in list)
        {
          var refs = cRefs[cnst];
          var refCnt = refs.Count;
          foreach(var r in refs.ToList())
            refs.UnionWith(cRefs[r]);
          if(refs.Count != refCnt)
            recompute = true;
        }
      }
      while(recompute);

      //check for circular dependency
      for(var i = 0; i < list.Count; i++)
      {
        if(cRefs[list[i]].Contains(list[i]))
          return null; //circular dependency
        for(var j = i + 1; j < list.Count; j++)
        {
          // Cycles between two distinct constants are checked here; a constant that reaches
          // itself is caught by the check above.
          if(cRefs[list[i]].Contains(list[j]) && cRefs[list[j]].Contains(list[i]))
            return null; //circular dependency
        }
      }

      return list.OrderBy(csym => csym, new ConstantReferenceComparer(cRefs)).ToArray();
    }

    private sealed class ConstantReferenceComparer : IComparer<ConstantSymbol>
    {
      public ConstantReferenceComparer(Dictionary<ConstantSymbol, HashSet<ConstantSymbol>> cRefs)
      {
        this.cRefs = cRefs;
      }

      /// <summary>
      /// A constant that depends on the other sorts after it, and unrelated constants fall back to
      /// closure size. For a = b + 1, b = 2 the result is b then a.
      /// </summary>
      public int Compare(ConstantSymbol x, ConstantSymbol y)
      {
        if(cRefs[x].Contains(y))
          return 1;
        if(cRefs[y].Contains(x))
          return -1;
        return cRefs[x].Count.CompareTo(cRefs[y].Count);
      }

      private readonly Dictionary<ConstantSymbol, HashSet<ConstantSymbol>> cRefs;
    }
  }
}
