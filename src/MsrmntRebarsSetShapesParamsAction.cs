/*
 * A rebar action with no members beyond a constructor, which forwards the action parameters to
 * MsrmntRebarsAction.
 */
using System.Windows.Forms;
using bririzoMsrmntsBase;
using bririzoProject;
using VectorDraw.Professional.ActionUtilities;
using VectorDraw.Professional.vdPrimaries;

namespace quabeTro
{
   public class MsrmntRebarsSetShapesParamsAction : MsrmntRebarsAction
   {
      public MsrmntRebarsSetShapesParamsAction(MsrmntActionParams prms)
         : base(prms)
      {
      }
   }
}
