// The host's part of the start: a stand-in project with one sheet, the module loaded through its mediator interface,
// one rebars measurement with one element whose shape is drawn as a polyline, saved, and its figures printed.
using System;
using bririzoLib;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using bririzoProject;
using bririzoServices;
using ILVSLib.Notifications;
using quabeTro;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;

class Program
{
    static void Main()
    {
        // Subscribed before any other step, so notifications raised while the project is set up,
        // the element is saved or the values are read all reach the console.
        NotificationsManager.Notified += m => Console.WriteLine("notification: " + m.Code);

        var proj = new Project();
        // The drawing unit m, the 2 decimals and the operation mode are stored as extended
        // properties on the sheet's new document.
        Sheet sheet = proj.AddSheet("Sheet 1", "m", 2, DrawingOperationMode.Design);
        BririzoAppServices.Lib.RebarSizes.Rows.Add("D12", 0.888);
        Guid wbsId = Guid.NewGuid();
        proj.WBS.Rows.Add(wbsId, "Foundations");
        // The same new id goes into the WBS table and into RebarElmntNewWBSId, so that setting
        // names a WBS row that exists.
        MainOps.MainFrmOperations.RebarElmntNewWBSId = wbsId;

        var intfc = new MsrmntsRebarsIntfc(proj.Mediator, proj);
        // The explicit cast throws if the mediator interface answers with an object of another
        // type.
        var module = (ProjectModuleRebars)intfc.IntfcExec(ProjMdtrActions.CreateProjectModule, new CreateProjectModulePrms { Proj = proj });
        MsrmntBase msrmnt = MsrmntBase.Create(proj, sheet.Id, sheet.Id, sheet.Doc, "Footing F1");

        module.GlblRbr.New(proj.OperationId, proj, msrmnt.MSRMNTGID, sheet.Doc);
        RebarElmnt re = module.GlblRbr.RbrElmnt;
        // An open U of three segments: 0.35 + 1.2 + 0.35 = 1.9 in the sheet's unit m.
        var pl = new vdPolyline(sheet.Doc, new gPoint(0, 0.35), new gPoint(0, 0), new gPoint(1.2, 0), new gPoint(1.2, 0.35));
        sheet.Doc.Model.Entities.AddItem(pl);
        re.AssignFigure(pl, RebarElmnt.FigTypeShp, Guid.Empty);
        re.MRERebarSizeCode = "D12";
        re.MRESpacing = 0.2;
        re.MREAllctnLen = 3;
        module.GlblRbr.Save(true);

        Console.WriteLine("code:            " + re.MRECode);
        Console.WriteLine("length:          " + re.MRELength);
        Console.WriteLine("length analysis: " + re.MRELengthAnalysis);
        Console.WriteLine("bars:            " + re.MRETotalBarsNo);
        Console.WriteLine("weight:          " + re.MREWeight);
        // Only the first row of the measurement table is read; an empty table makes this index
        // throw.
        Console.WriteLine("measurement:     " + re.Msrmnt.TblMsrmnt.Rows[0]["MSRMNTValue"]);
    }
}
