// Stand-in for the host program's measurements base library (bririzoMsrmntsBase): the measurement, its save order and
// undo hooks, the measurement tree, the calculation, interface and table bases, and the measurement settings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using bririzoLib;
using bririzoMediatorLib;
using bririzoServices;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using ILVSLib.Notifications;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoMsrmntsBase
{
    public enum MsrmntClassType { MsrmntRebars }
    public enum MsrmntCallbackType { MsrmntsCallbackDataLoaded, MsrmntsCallbackValueChanged }
    public enum MsrmntActionMode { Edit, LoadData, strctrlElmnt }
    public enum MsrmntTreeNodeTypes { txN_SHEET, txN_REBARSHEETMSRMNT, txN_REBARSHEETMSRMNT_REBAR_ELEMENT }

    public interface IMsrmntBase { Guid MSRMNTProjGID { get; } }
    public interface IMsrmntActionState { Guid MsrmntId { get; } }
    public interface IMsrmntTreeNode { Guid Id { get; } }

    public interface IMsrmntDuplicateInfo
    {
        vdLayer NewLayer { get; }
        Guid SourceMsrmntId { get; }
        Guid ParentId { get; }
        int ObjPos { get; }
    }

    public class MsrmntDuplicateInfo : IMsrmntDuplicateInfo
    {
        public vdLayer NewLayer { get; set; }
        public Guid SourceMsrmntId { get; set; }
        public Guid ParentId { get; set; }
        public int ObjPos { get; set; }
    }

    public interface IMsrmntParam { int Type { get; set; } string Code { get; set; } double Value { get; set; } }
    public interface IMsrmntFormula { string Code { get; set; } string Descr { get; set; } string Formula { get; set; } double Value { get; set; } }

    public class MsrmntParam : IMsrmntParam
    {
        public int Type { get; set; }
        public string Code { get; set; }
        public double Value { get; set; }
    }

    public class MsrmntFormula : IMsrmntFormula
    {
        public string Code { get; set; }
        public string Descr { get; set; }
        public string Formula { get; set; }
        public double Value { get; set; }
    }

    public class MsrmntWBSItem
    {
        public Guid OriginalId { get; set; }
        public Guid Id { get; set; }
        public double OriginalValue { get; set; }
        public double Value { get; set; }
        public DataRowState State { get; set; }
    }

    public class MsrmntSaveParams
    {
        public bool NotifyAfterSave { get; set; }
        public bool SaveMeasurementDoc { get; set; }
        public bool SkipLabelling { get; set; }
        public bool SkipMeasurementValuesCalculation { get; set; }
        public IAction Action { get; set; }
        public Guid FocusToNodeId { get; set; }
    }

    public class MsrmntActionParams
    {
        public object Info { get; set; }
        public IActionsList ParentActionsList { get; set; }
    }

    /// <summary>An undoable measurement action; it remembers the measurement it was made for.</summary>
    public class MsrmntAction : IAction, IMsrmntActionState
    {
        public MsrmntAction(MsrmntActionParams prms)
        {
            Params = prms;
            MsrmntId = (prms.Info as MsrmntBase)?.MSRMNTGID ?? Guid.Empty;
        }
        public MsrmntActionParams Params { get; }
        public Guid MsrmntId { get; }
        public virtual MsrmntActionMode MsrmntActionMode => MsrmntActionMode.Edit;

        public void Undo()
        {
            var msrmnt = Params.Info as MsrmntBase;
            msrmnt?.BeforeUndo(this, this);
            msrmnt?.AfterUndo(this, this);
        }
    }

    public class MsrmntDeleteFiguresAction : MsrmntAction
    {
        public MsrmntDeleteFiguresAction(MsrmntActionParams prms) : base(prms) { }
    }

    public class CalcMsrmntsPrms { public List<Guid> SheetIds { get; set; } = new List<Guid>(); }
    public class UpdateMsrmntPrms { public Guid MsrmntId { get; set; } public string Descr { get; set; } }
    public class MsrmntCreatePrms { public Guid OperationId { get; set; } public IProjectDomainExt Proj { get; set; } public object MsrmntCallBack { get; set; } }
    public class CreateProjectModulePrms { public IProjectDomainExt Proj { get; set; } }

    /// <summary>
    /// A measurement: the rows of its tree (root and child measurements with their elements, parameters and formulae)
    /// copied from the project's store, and its layer on the sheet.
    /// </summary>
    public abstract class MsrmntBase : IMsrmntBase
    {
        public delegate void MsrmntCallbackFunc(MsrmntBase msrmnt, MsrmntCallbackType callbackType);

        protected DataSet m_MsrmntDataset;
        protected MsrmntCallbackFunc m_MsrmntCallBack;

        public MsrmntBase(Guid operationId, IProjectDomainExt proj, MsrmntCallbackFunc msrmntCallBack)
        {
            OperationId = operationId;
            Proj = proj;
            m_MsrmntCallBack = msrmntCallBack;
            m_MsrmntDataset = proj.Services.NewMsrmntDataset();
            proj.Services.OpenMsrmnts.Add(this);
        }

        public IProjectDomainExt Proj { get; }
        public Guid OperationId { get; }
        public DataSet MsrmntDataset => m_MsrmntDataset;
        public vdLayer MSRMNTLayer { get; set; }
        public vdDocument Document => MSRMNTLayer?.Document;
        public List<MsrmntWBSItem> WBSItemsAffected { get; set; }
        public DataRowState MsrmntRowStateOriginal { get; private set; }

        public abstract MsrmntClassType MsrmntClassType { get; }
        public virtual DataTable TblMsrmnt => m_MsrmntDataset.Tables[DataItem.MSRMNT.ToString()];
        public DataTable TblMsrmntParams => m_MsrmntDataset.Tables[DataItem.MSRMNTPARAMS.ToString()];
        public DataTable TblMsrmntFormulae => m_MsrmntDataset.Tables[DataItem.MSRMNTFORMULAE.ToString()];
        public virtual DataRow MsrmntRow => TblMsrmnt.Rows[0];
        public DataRowState MsrmntRowState => MsrmntRow.RowState;
        public virtual DataRowState RootMsrmntRowState => MsrmntRowState;

        object Original(string col) => MsrmntRow[col, MsrmntRow.HasVersion(DataRowVersion.Original) ? DataRowVersion.Original : DataRowVersion.Current];
        public Guid MSRMNTGID { get => (Guid)MsrmntRow["MSRMNTGID"]; set => MsrmntRow["MSRMNTGID"] = value; }
        public Guid MSRMNTProjGID => (Guid)MsrmntRow["MSRMNTProjGID"];
        public Guid MSRMNTDRNGGID => (Guid)MsrmntRow["MSRMNTDRNGGID"];
        public Guid MsrmntIdOriginal => (Guid)Original("MSRMNTGID");
        public Guid MsrmntSheetIdOriginal => (Guid)Original("MSRMNTDRNGGID");
        public string MSRMNTDescr { get => MsrmntRow["MSRMNTDescr"].ToString(); set => MsrmntRow["MSRMNTDescr"] = value; }
        public int MSRMNTColor { get => MsrmntRow["MSRMNTColor"].o2i(); set => MsrmntRow["MSRMNTColor"] = value; }

        protected void DoCallBack(MsrmntCallbackType callbackType) => m_MsrmntCallBack?.Invoke(this, callbackType);

        /// <summary>Moves a copied table's rows to the measurement newId as new rows.</summary>
        protected void DuplicateTable(DataTable tbl, string msrmntIdColumn, Guid newId)
        {
            foreach (DataRow row in tbl.Rows)
            {
                row.SetAdded();
                row[msrmntIdColumn] = newId;
                if (tbl.Columns.Contains("ObjParentGID")) row["ObjParentGID"] = newId;
            }
        }

        /// <summary>The host's part: a new measurement on a sheet (under a sheet or a measurement), stored at once.</summary>
        public static MsrmntBase Create(IProjectDomainExt proj, Guid sheetId, Guid parentId, vdDocument doc, string descr, MsrmntCallbackFunc callBack = null)
        {
            var msrmnt = (MsrmntBase)proj.MdtrExec(ProjMdtrActions.NewMsrmnt, new MsrmntCreatePrms { OperationId = proj.OperationId, Proj = proj, MsrmntCallBack = callBack });
            msrmnt.NewMeasurement(sheetId, parentId, "", doc, (int)msrmnt.MsrmntClassType, descr);
            msrmnt.Save(new MsrmntSaveParams());
            return msrmnt;
        }

        protected virtual Guid NewMeasurement(Guid sheetId, Guid parentId, string objType, vdDocument doc, int msrmntType, string descr)
        {
            if (Proj.Services.Table(DataItem.MSRMNT).Rows.Find(parentId) != null)
                m_MsrmntDataset = Proj.Services.LoadMsrmntTree(parentId);
            Guid id = Guid.NewGuid();
            TblMsrmnt.Rows.Add(id, id, parentId, Proj.Services.ProjectsHostServices.GetMaxBranchPos(parentId) + 1, Proj.ProjGID, sheetId,
                msrmntType, descr, 0.0, Color.Red.ToArgb(), Guid.Empty.ToString());
            MSRMNTLayer = doc.Layers.Add(descr);
            MSRMNTLayer.SetXProp("MSRMNTGID", id);
            doc.ActiveLayer = MSRMNTLayer;
            // The measurement joins the project at once, and the modules' views show it.
            HostDataServices.Upsert(Proj.Services.Table(DataItem.MSRMNT), TblMsrmnt, true);
            (Proj as bririzoProject.Project)?.Mediator.Refresh();
            return id;
        }

        /// <summary>Loads a stored measurement (with its whole tree) as the module's measurement class.</summary>
        public static MsrmntBase LoadMeasurement(Guid operationId, IProjectDomainExt proj, Guid msrmntId, MsrmntClassType classType, vdDocument doc)
        {
            var msrmnt = (MsrmntBase)proj.MdtrExec(ProjMdtrActions.NewMsrmnt, new MsrmntCreatePrms { OperationId = operationId, Proj = proj });
            msrmnt.m_MsrmntDataset = proj.Services.LoadMsrmntTree(msrmntId);
            msrmnt.MSRMNTLayer = doc.GetLayerOnXProp("MSRMNTGID", msrmntId.ToString());
            if (msrmnt.MSRMNTLayer != null) doc.ActiveLayer = msrmnt.MSRMNTLayer;
            msrmnt.SetMsrmntIds(msrmntId, true);
            msrmnt.DoCallBack(MsrmntCallbackType.MsrmntsCallbackDataLoaded);
            return msrmnt;
        }

        public static MsrmntBase GetMeasurement(IProjectDomainExt proj, vdLayer layer, Guid operationId)
            => LoadMeasurement(operationId, proj, layer.GetXPropStr("MSRMNTGID").o2g(), MsrmntClassType.MsrmntRebars, layer.Document);

        /// <summary>Tells the measurement which of its tree's rows is its own.</summary>
        protected virtual void SetMsrmntIds(Guid msrmntId, bool search4Root) { }

        /// <summary>Saves in the host's order: BeforeSave, UpdateMeasurementChildren, GetWBSItemsAffected, the store, AfterSave.</summary>
        public void Save(MsrmntSaveParams saveParams)
        {
            MsrmntRowStateOriginal = MsrmntRowState;
            bool saved = false;
            try
            {
                if (!BeforeSave()) return;
                UpdateMeasurementChildren();
                GetWBSItemsAffected();
                UpdateDBdata();
                foreach (var item in new[] { DataItem.MSRMNTREBARELEMENT, DataItem.MSRMNTPARAMS, DataItem.MSRMNTFORMULAE })
                    HostDataServices.Upsert(Proj.Services.Table(item), m_MsrmntDataset.Tables[item.ToString()]);
                RenumberSheetMsrmnts();
                if (saveParams.SaveMeasurementDoc && Document != null)
                    Proj.ProjectDrawingsManagement.DocToDB(MsrmntSheetIdOriginal, Document, null);
                m_MsrmntDataset.AcceptChanges();
                // The store now holds this tree: other open copies of it no longer give runtime values.
                var ids = TblMsrmnt.Rows.Cast<DataRow>().Select(r => r["MSRMNTGID"]).ToList();
                Proj.Services.OpenMsrmnts.RemoveAll(m => m != this && m.TblMsrmnt.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Deleted && ids.Contains(r["MSRMNTGID"])));
                saved = true;
            }
            finally
            {
                AfterSave(saved);
            }
            if (saveParams.NotifyAfterSave && saveParams.FocusToNodeId != Guid.Empty)
                NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.FocusTreeNodeTo,
                    Proj.ProjGID, new pncFocusNodeInfo { FocusToNodeId = saveParams.FocusToNodeId }));
        }

        protected virtual bool BeforeSave() => true;
        protected virtual void UpdateMeasurementChildren() { }
        protected virtual void GetWBSItemsAffected() { }
        protected virtual void AfterSave(bool saveSuccessful) { }
        public virtual void UpdateDBdata() { }

        /// <summary>Renumbers the positions of the sheet's root measurements 1..n.</summary>
        protected virtual void RenumberSheetMsrmnts()
        {
            int pos = 0;
            foreach (DataRow row in Proj.Services.Table(DataItem.MSRMNT).Select($"ObjParentGID = '{MsrmntSheetIdOriginal}'", "ObjPos Asc"))
                row["ObjPos"] = ++pos;
            Proj.Services.Table(DataItem.MSRMNT).AcceptChanges();
        }

        public virtual void BeforeUndo(IAction action, IMsrmntActionState actionState) { }
        public virtual void AfterUndo(IAction action, IMsrmntActionState actionState) { }
        public virtual IMsrmntBase Duplicate(IMsrmntDuplicateInfo msrmntDuplicateInfo) => null;
    }

    public class MsrmntTreeNode : IMsrmntTreeNode
    {
        public Guid Id { get; set; }
        public Guid ParentId { get; set; }
        public int NodeType { get; set; }
        public int Pos { get; set; }
        public string Code { get; set; }
        public string Descr { get; set; }
        public double Value { get; set; }

        /// <summary>Fills the node from a measurement row (or a row of the measurements view, which carries its NodeType).</summary>
        public void UpdateNode(IMsrmntBase msrmnt, DataRow dr)
        {
            Id = dr["MSRMNTGID"].o2g();
            ParentId = dr["ObjParentGID"].o2g();
            Pos = dr["ObjPos"].o2i();
            Descr = dr["MSRMNTDescr"].ToString();
            Value = dr["MSRMNTValue"].o2d();
            NodeType = dr.Table.Columns.Contains("NodeType") ? dr["NodeType"].o2i() : (int)MsrmntTreeNodeTypes.txN_REBARSHEETMSRMNT;
        }
    }

    /// <summary>The base of a project's measurement tree; derived trees fill their own node lists.</summary>
    public class MsrmntsTree
    {
        public MsrmntsTree(IProjectDomainExt proj) { Proj = proj; }
        public IProjectDomainExt Proj { get; }

        public virtual void Load(int level, bool expanded) { }

        /// <summary>All nodes below parentId.</summary>
        public List<IMsrmntTreeNode> GetNodes<T>(BindingList<T> nodes, Guid parentId, object filter) where T : MsrmntTreeNode
        {
            var res = new List<IMsrmntTreeNode>();
            foreach (var n in nodes.Where(x => x.ParentId == parentId).ToList())
            {
                res.Add(n);
                res.AddRange(GetNodes(nodes, n.Id, filter));
            }
            return res;
        }

        public void Renumber<T>(BindingList<T> nodes, Guid parentId) where T : MsrmntTreeNode
        {
            int pos = 0;
            foreach (var n in nodes.Where(x => x.ParentId == parentId).OrderBy(x => x.Pos).ToList())
                n.Pos = ++pos;
        }

        public void UpdateDescr<T>(BindingList<T> nodes, Guid id, string descr) where T : MsrmntTreeNode
        {
            foreach (var n in nodes.Where(x => x.Id == id)) n.Descr = descr;
        }
    }

    /// <summary>Recalculates the measurements of the sheets given; CalcSheet does one sheet and answers the layers done.</summary>
    public class MsrmntsCalculation
    {
        protected IProjectDomainExt m_Proj;
        protected Guid m_OperationId;
        readonly CalcMsrmntsPrms m_Prms;

        public MsrmntsCalculation(Guid operationId, IProjectDomainExt proj, CalcMsrmntsPrms prms)
        {
            m_OperationId = operationId;
            m_Proj = proj;
            m_Prms = prms;
        }

        protected virtual int CalcSheet(Guid sheetId, vdDocument doc) => 0;

        public int Execute() => m_Prms.SheetIds.Sum(id => CalcSheet(id, m_Proj.ProjectDrawingsManagement.SheetFromDB(null, id.ToString(), false, false)));
    }

    /// <summary>A module's interface to the mediator; it registers itself on creation.</summary>
    public class MsrmntsBaseIntfc
    {
        protected IProjectDomainExt m_Proj;
        protected DataSet m_DataSet = new DataSet();

        public MsrmntsBaseIntfc(MediatorBase mediatorBase, IProjectDomainExt proj)
        {
            m_Proj = proj;
            mediatorBase.Register(this);
        }

        public virtual object IntfcExec(ProjMdtrActions actionId, object prms) => null;
        protected virtual DataTable MsrmntsDt => null;
        protected virtual void Refresh() { }
        internal void RefreshViews() => Refresh();
    }

    /// <summary>The base of a measurement table drawn on a sheet.</summary>
    public class MsrmntsTable
    {
        public MsrmntsTable(IProjectDomainExt proj) { Proj = proj; }
        public IProjectDomainExt Proj { get; }

        public double cmTodu(vdDocument doc, double cm) => cm * BririzoAppServices.Lib.UnitAliases.UnitToUnitCoef("cm", vdDocumentExt.DrngUnit(doc, Proj));

        /// <summary>A new table goes to the right of what the sheet holds, level with its top.</summary>
        public gPoint GetInsPoint(vdDocument doc, vdLayer layer, bool b)
        {
            if (doc.Model.Entities.Count == 0) return new gPoint(0, 0);
            Box bb = doc.Model.Entities.GetBoundingBox(true, true);
            return new gPoint(bb.Right + cmTodu(doc, 100), bb.Top);
        }
    }

    public class MeasurementSettings
    {
        public static MeasurementSettings MsrmntSettings { get; } = new MeasurementSettings();
        /// <summary>Prefix of new rebar element codes.</summary>
        public string RebarCodeFormat { get; set; } = "R";

        /// <summary>Splits a code into its prefix and trailing number (1 when it has none).</summary>
        public static bool IsRebarCodeFormatValid(string code, bool allowEmpty, out string prefix, out int number)
        {
            code = code ?? "";
            int i = code.Length;
            while (i > 0 && char.IsDigit(code[i - 1])) i--;
            prefix = code.Substring(0, i);
            number = i < code.Length && int.TryParse(code.Substring(i), out int n) ? n : 1;
            return allowEmpty || code.Length > 0;
        }
    }
}
