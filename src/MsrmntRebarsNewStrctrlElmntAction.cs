/*
 * A rebar action that reports MsrmntActionMode.strctrlElmnt as its mode. Its constructor passes
 * the action parameters unchanged to the base.
 */
using bririzoMsrmntsBase;

namespace quabeTro
{
    public class MsrmntRebarsNewStrctrlElmntAction : MsrmntRebarsAction
   {
      public override MsrmntActionMode MsrmntActionMode
      {
         get
         {
            return MsrmntActionMode.strctrlElmnt;
         }
      }
      public MsrmntRebarsNewStrctrlElmntAction(MsrmntActionParams prms)
         : base(prms)
      {
      }
   }
}
