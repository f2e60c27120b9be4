/*
 * A rebar action whose constructor forwards the action parameters to the base and adds no other
 * behaviour.
 */
using bririzoMsrmntsBase;
using bririzoProject;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdPrimaries;

namespace quabeTro
{
   public class MsrmntRebarsSetSideLengthsAction : MsrmntRebarsAction
   {
      public MsrmntRebarsSetSideLengthsAction(MsrmntActionParams prms)
         : base(prms)
      {
      }
   }
}
