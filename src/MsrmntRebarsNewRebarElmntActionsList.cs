/*
 * An actions list with no members of its own; the constructor only passes the parent list to the
 * base.
 */
using bririzoLib;

namespace quabeTro
{
    public class MsrmntRebarsNewRebarElmntActionsList : ActionsList
   {
      public MsrmntRebarsNewRebarElmntActionsList(IActionsList parentActionsList)
         : base(parentActionsList)
      {
      }
   }
}
