using System;
using bririzoLib;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using bririzoProject;
using bririzoServices;
using quabeTro;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quabeTro.Tests
{
    /// <summary>The host's side for a test: a project with one design sheet in metres, the module loaded, one measurement.</summary>
    public class TestHost
    {
        public Project Proj = new Project();
        public Sheet Sheet;
        public MsrmntsRebarsIntfc Intfc;
        public ProjectModuleRebars Module;
        public MsrmntBase Msrmnt;

        public TestHost(int decimalsNo = 2)
        {
            BririzoAppServices.Lib = new AppLibrary();
            BririzoAppServices.Lib.RebarSizes.Rows.Add("D12", 0.888);
            Sheet = Proj.AddSheet("Sheet 1", "m", decimalsNo, DrawingOperationMode.Design);
            Intfc = new MsrmntsRebarsIntfc(Proj.Mediator, Proj);
            Module = (ProjectModuleRebars)Intfc.IntfcExec(ProjMdtrActions.CreateProjectModule, new CreateProjectModulePrms { Proj = Proj });
            Msrmnt = MsrmntBase.Create(Proj, Sheet.Id, Sheet.Id, Sheet.Doc, "M1");
        }

        public GlobalRebarElmnt Glbl => Module.GlblRbr;
        public RebarElmnt Re => Module.GlblRbr.RbrElmnt;

        /// <summary>A new element of the measurement, as the host adds it.</summary>
        public RebarElmnt New(MsrmntBase msrmnt = null)
        {
            Glbl.New(Proj.OperationId, Proj, (msrmnt ?? Msrmnt).MSRMNTGID, Sheet.Doc);
            return Re;
        }

        /// <summary>A polyline drawn by the user on the sheet.</summary>
        public vdPolyline Draw(params double[] xy)
        {
            var pts = new gPoint[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = new gPoint(xy[2 * i], xy[2 * i + 1]);
            var pl = new vdPolyline(Sheet.Doc, pts);
            Sheet.Doc.Model.Entities.AddItem(pl);
            return pl;
        }
    }
}
