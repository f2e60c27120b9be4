/*
 * A rebar measurement action that adds nothing of its own. Its constructor hands the action
 * parameters straight to MsrmntRebarsAction, so all of its behaviour is inherited.
 */
using bririzoLib;
using bririzoMsrmntsBase;
using bririzoProject;
using ILStandardLIB;
using ILVSLib;
using System.Windows.Forms;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace quabeTro
{
    public class MsrmntRebarsNewRebarElmntAction : MsrmntRebarsAction
    {
        public MsrmntRebarsNewRebarElmntAction(MsrmntActionParams prms)
           : base(prms)
        {
        }
    }
}
