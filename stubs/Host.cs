// Stand-in for the host program's project libraries (HostServices, bririzoLib, bririzoMediatorLib, bririzoMsrmntsBase,
// bririzoProject): an in-memory project with one DataSet store, its sheets' drawings, the mediator, undo actions and the
// measurement, tree, calculation and table bases that the module derives from.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using bririzoLib;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using bririzoProject;
using ILVSLib;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace HostServices
{
    public enum DataItem { Msrmnts, MSRMNT, MSRMNTREBARELEMENT, MSRMNTPARAMS, MSRMNTFORMULAE, RebarElmnts, dbRebarElmnts, dbDrawings, WBSRebars }
    public enum ObjectUseMode { Default, UseReadOnlyRuntimeValues, eLockObjects }
    public enum MeasurementTreeNodeType
    {
        sheet = MsrmntTreeNodeTypes.txN_SHEET,
        measurement = MsrmntTreeNodeTypes.txN_REBARSHEETMSRMNT,
        rebar = MsrmntTreeNodeTypes.txN_REBARSHEETMSRMNT_REBAR_ELEMENT
    }
    public class RebarElmntsLoadParams { public Guid SheetId { get; set; } }
    public class MsrmntsLoadParams { }

    /// <summary>The project's data: one store (a DataSet) with the measurement tables, read and written as copies.</summary>
    public class HostDataServices
    {
        readonly Project m_Proj;
        public DataSet Store { get; } = new DataSet("Store");
        public ProjectsHostServices ProjectsHostServices { get; }
        /// <summary>Measurements the module holds in memory; their runtime values answer UseReadOnlyRuntimeValues reads.</summary>
        public List<MsrmntBase> OpenMsrmnts { get; } = new List<MsrmntBase>();

        public HostDataServices(Project proj)
        {
            m_Proj = proj;
            ProjectsHostServices = new ProjectsHostServices(this);
            AddTable(DataItem.MSRMNT, "MSRMNTGID", "MSRMNTGID:g ObjGID:g ObjParentGID:g ObjPos:i MSRMNTProjGID:g MSRMNTDRNGGID:g MSRMNTType:i MSRMNTDescr MSRMNTValue:d MSRMNTColor:i MSRMNTStrcrlElmntLibId");
            AddTable(DataItem.MSRMNTREBARELEMENT, "MREId", "ObjTreeRootGID:g ObjGID:g ObjType ObjParentGID:g ObjTreeModificationCntr:i ObjPos:i MREProjId:g MREMsrmntId:g MREId:g " +
                "MRERebarTypeId:g MRECode MREVisibilityMode:i MREDescr:50 MRERebarSizeCode MRESpacing:d MREAllctnLen:d MREBarsNo:i MREMarkingFig MREMarkingFigSize:d MREElmntsNo:i " +
                "MRELibShapeId:g MRETblLibShapeId:g MREWBSId:g MREShpImage:b MRELength:d MREWeight:d MRETotalBarsNo:i MRERotation:i MRELengthAnalysis:100 MRERebarSizeWeight:d MRETotalLen:d");
            AddTable(DataItem.MSRMNTPARAMS, "MPId MPCode", "MPProjGID:g MPMsrmntGID:g MPId:g MPCode MPValue:d MPType:i");
            AddTable(DataItem.MSRMNTFORMULAE, "MFId MFCode", "MFProjGID:g MFMsrmntGID:g MFId:g MFCode MFDescr MFFormula MFValue:d");
        }

        void AddTable(DataItem item, string key, string columns)
        {
            var t = Store.Tables.Add(item.ToString());
            foreach (string c in columns.Split(' '))
            {
                string[] p = c.Split(':');
                string k = p.Length > 1 ? p[1] : "";
                var col = t.Columns.Add(p[0], k == "g" ? typeof(Guid) : k == "i" ? typeof(int) : k == "d" ? typeof(double) : k == "b" ? typeof(byte[]) : typeof(string));
                if (int.TryParse(k, out int len)) col.MaxLength = len;
            }
            t.PrimaryKey = key.Split(' ').Select(k => t.Columns[k]).ToArray();
        }

        public DataTable Table(DataItem item) => Store.Tables[item.ToString()];

        /// <summary>The tables of a measurement's tree, without keys, ready to be filled.</summary>
        public DataSet NewMsrmntDataset()
        {
            var ds = new DataSet();
            foreach (var item in new[] { DataItem.MSRMNT, DataItem.MSRMNTREBARELEMENT, DataItem.MSRMNTPARAMS, DataItem.MSRMNTFORMULAE })
            {
                var t = Table(item).Clone();
                t.PrimaryKey = new DataColumn[0];
                ds.Tables.Add(t);
            }
            return ds;
        }

        /// <summary>Copies the stored rows of the measurement tree that holds msrmntId (its root and all descendants).</summary>
        public DataSet LoadMsrmntTree(Guid msrmntId)
        {
            var msrmnts = Table(DataItem.MSRMNT);
            Guid root = msrmntId;
            DataRow r;
            while ((r = msrmnts.Rows.Find(root)) != null && msrmnts.Rows.Find(r["ObjParentGID"]) != null)
                root = (Guid)r["ObjParentGID"];
            var ids = new List<Guid> { root };
            for (int i = 0; i < ids.Count; i++)
                ids.AddRange(msrmnts.Select($"ObjParentGID = '{ids[i]}'").Select(x => (Guid)x["MSRMNTGID"]));
            var ds = NewMsrmntDataset();
            Copy(msrmnts, ds.Tables[0], "MSRMNTGID", ids);
            Copy(Table(DataItem.MSRMNTREBARELEMENT), ds.Tables[1], "MREMsrmntId", ids);
            Copy(Table(DataItem.MSRMNTPARAMS), ds.Tables[2], "MPMsrmntGID", ids);
            Copy(Table(DataItem.MSRMNTFORMULAE), ds.Tables[3], "MFMsrmntGID", ids);
            ds.AcceptChanges();
            return ds;
        }

        static void Copy(DataTable from, DataTable to, string col, List<Guid> ids)
        {
            foreach (DataRow row in from.Rows)
                if (ids.Contains((Guid)row[col])) to.ImportRow(row);
        }

        /// <summary>Writes the changes of source into target, matching rows on target's key: deletions first, then the rest
        /// (every live row when all is set).</summary>
        public static void Upsert(DataTable target, DataTable source, bool all = false)
        {
            object[] Key(DataRow row, DataRowVersion v) => target.PrimaryKey.Select(c => row[c.ColumnName, v]).ToArray();
            foreach (DataRow row in source.Rows)
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Modified)
                    target.Rows.Find(Key(row, DataRowVersion.Original))?.Delete();
            target.AcceptChanges();
            foreach (DataRow row in source.Rows)
            {
                if (row.RowState == DataRowState.Deleted || (row.RowState == DataRowState.Unchanged && !all)) continue;
                DataRow t = target.Rows.Find(Key(row, DataRowVersion.Current)) ?? target.NewRow();
                foreach (DataColumn c in target.Columns)
                    if (source.Columns.Contains(c.ColumnName)) t[c] = row[c.ColumnName];
                if (t.RowState == DataRowState.Detached) target.Rows.Add(t);
            }
            target.AcceptChanges();
        }

        /// <summary>Stored elements of a sheet (all sheets when sheetId is empty), optionally overlaid with the runtime rows of open measurements.</summary>
        DataTable SheetElements(Guid sheetId, bool runtime)
        {
            var msrmnts = Table(DataItem.MSRMNT);
            var res = Table(DataItem.MSRMNTREBARELEMENT).Clone();
            foreach (DataRow row in Table(DataItem.MSRMNTREBARELEMENT).Rows)
                if (sheetId == Guid.Empty || msrmnts.Rows.Find(row["MREMsrmntId"])?["MSRMNTDRNGGID"] is Guid s && s == sheetId)
                    res.ImportRow(row);
            if (runtime)
                foreach (var m in OpenMsrmnts)
                    foreach (DataRow row in m.MsrmntDataset.Tables[DataItem.MSRMNTREBARELEMENT.ToString()].Rows)
                    {
                        if (row.RowState == DataRowState.Deleted) continue;
                        var mr = m.TblMsrmnt.Select($"MSRMNTGID = '{row["MREMsrmntId"]}'");
                        if (sheetId != Guid.Empty && (mr.Length == 0 || (Guid)mr[0]["MSRMNTDRNGGID"] != sheetId)) continue;
                        res.Rows.Find(row["MREId"])?.Delete();
                        res.ImportRow(row);
                    }
            res.AcceptChanges();
            return res;
        }

        public DataSet LoadData(Guid opId, DataSet ds, DataItem[] items, string[] keys = null, object[] loadParams = null, ObjectUseMode mode = ObjectUseMode.Default)
        {
            ds = ds ?? new DataSet();
            for (int i = 0; i < items.Length; i++)
            {
                DataTable t;
                Guid sheetId = (loadParams?[i] as RebarElmntsLoadParams)?.SheetId ?? Guid.Empty;
                switch (items[i])
                {
                    case DataItem.Msrmnts: t = MsrmntsView(); break;
                    case DataItem.WBSRebars: t = WBSRebars(); break;
                    case DataItem.MSRMNTREBARELEMENT:
                    case DataItem.RebarElmnts:
                    case DataItem.dbRebarElmnts: t = SheetElements(sheetId, mode == ObjectUseMode.UseReadOnlyRuntimeValues); break;
                    default: t = Table(items[i]).Copy(); break;
                }
                t.TableName = items[i].ToString();
                ds.Tables.Add(t);
            }
            return ds;
        }

        /// <summary>The measurements view: a row per sheet and per measurement, with the node type of each.</summary>
        DataTable MsrmntsView()
        {
            var t = Table(DataItem.MSRMNT).Clone();
            t.PrimaryKey = new DataColumn[0];
            t.Columns.Add("NodeType", typeof(int));
            int pos = 0;
            foreach (var s in m_Proj.Sheets)
                t.Rows.Add(s.Id, s.Id, Guid.Empty, ++pos, m_Proj.ProjGID, s.Id, 0, s.Name, 0.0, 0, "", (int)MeasurementTreeNodeType.sheet);
            foreach (DataRow row in Table(DataItem.MSRMNT).Rows)
                t.Rows.Add(row.ItemArray.Concat(new object[] { (int)MeasurementTreeNodeType.measurement }).ToArray());
            return t;
        }

        /// <summary>Rebar weight per WBS item, summed over the stored elements.</summary>
        DataTable WBSRebars()
        {
            var t = new DataTable { Columns = { { "WBSId", typeof(Guid) }, { "Weight", typeof(double) } } };
            foreach (var g in Table(DataItem.MSRMNTREBARELEMENT).Rows.Cast<DataRow>().GroupBy(r => r["MREWBSId"].o2g()))
                t.Rows.Add(g.Key, g.Sum(r => r["MREWeight"].o2d()));
            return t;
        }

        public delegate void AfterSaveCallback(Dictionary<int, object> activeTransactions, object txn);

        /// <summary>Writes the changed rebar element rows of ds to the store, then runs the callback inside the same transaction.</summary>
        public void SaveData(Guid opId, DataSet ds, object p1, object p2, AfterSaveCallback afterSave, bool b1, bool b2)
        {
            foreach (DataTable t in ds.Tables)
                Upsert(Table(DataItem.MSRMNTREBARELEMENT), t);
            var txns = new Dictionary<int, object> { { (int)DataItem.dbDrawings, new object() } };
            afterSave?.Invoke(txns, null);
            ds.AcceptChanges();
        }

        public object GetTransactionOnDB(DataItem item, Dictionary<int, object> activeTransactions, bool create)
            => activeTransactions != null && activeTransactions.TryGetValue((int)item, out object t) ? t : new object();

        internal DataTable GetSheetRebarElements(Guid sheetId)
        {
            var t = SheetElements(sheetId, false);
            t.PrimaryKey = new DataColumn[0];
            t.Columns.Add("MSRMNTDescr", typeof(string));
            foreach (DataRow row in t.Rows)
                row["MSRMNTDescr"] = Table(DataItem.MSRMNT).Rows.Find(row["MREMsrmntId"])?["MSRMNTDescr"];
            t.AcceptChanges();
            return t;
        }
    }

    public class ProjectsHostServices
    {
        readonly HostDataServices m_Services;
        public ProjectsHostServices(HostDataServices services) { m_Services = services; }

        /// <summary>The highest stored position under a parent (0 when it has no children).</summary>
        public int GetMaxBranchPos(Guid parentId)
            => new[] { DataItem.MSRMNT, DataItem.MSRMNTREBARELEMENT }.SelectMany(i => m_Services.Table(i).Select($"ObjParentGID = '{parentId}'"))
                .Select(r => r["ObjPos"].o2i()).DefaultIfEmpty(0).Max();

        public DataTable GetSheetRebarElements(Guid sheetId) => m_Services.GetSheetRebarElements(sheetId);
    }
}

namespace bririzoLib
{
    using HostServices;

    public interface IProjectDomainExt
    {
        HostDataServices Services { get; }
        Guid OperationId { get; }
        Guid ProjGID { get; }
        DataTable WBS { get; }
        bool EnableNotifications { get; }
        ProjectDrawingsManagement ProjectDrawingsManagement { get; }
        ProjectUI ProjUI { get; }
        object MdtrExec(ProjMdtrActions action, object prms, bool wait = true);
        void UpdateTable(DataTable target, DataRow[] rows, DataTable source);
    }

    public interface IAction { }
    public interface IUndoInfo { }

    public interface IActionsList
    {
        List<IAction> Actions { get; }
    }

    /// <summary>An undo list; actions created for it are appended to it.</summary>
    public class ActionsList : IActionsList
    {
        public ActionsList(IActionsList parentActionsList) { }
        public List<IAction> Actions { get; } = new List<IAction>();

        public static IAction CreateAction(Type actionType, MsrmntActionParams prms)
        {
            var action = (IAction)Activator.CreateInstance(actionType, prms);
            prms.ParentActionsList?.Actions.Add(action);
            return action;
        }

        /// <summary>Undoes the last action of the list.</summary>
        public void Undo()
        {
            if (Actions.Count == 0) return;
            var action = Actions[Actions.Count - 1];
            Actions.RemoveAt(Actions.Count - 1);
            (action as MsrmntAction)?.Undo();
        }
    }

    /// <summary>The host's document control of the active sheet, holding its undo list.</summary>
    public class DocCtrl
    {
        public IActionsList m_ActionsList = new ActionsList(null);
    }

    public interface IProjectModuleMsrmnts2dUI
    {
        DocCtrl CurDocCtrl { get; }
    }

    public class Msrmnts2dUI : IProjectModuleMsrmnts2dUI
    {
        public DocCtrl CurDocCtrl { get; set; } = new DocCtrl();
    }

    public class ProjectUI
    {
        public object ActiveModule { get; set; } = new Msrmnts2dUI();
    }

    public class ProjectDrawingsManagement
    {
        readonly Project m_Proj;
        public ProjectDrawingsManagement(Project proj) { m_Proj = proj; }

        public bool BelongsToOwner2dOrRebars(vdLayer layer)
            => m_Proj.Services.Table(DataItem.MSRMNT).Rows.Find(layer.GetXPropStr("MSRMNTGID").o2g()) != null;

        /// <summary>Writes a sheet's drawing back; Saves counts the writes.</summary>
        public void DocToDB(Guid sheetId, vdDocument doc, object txn)
        {
            var s = m_Proj.Sheet(sheetId);
            s.Doc = doc;
            s.Saves++;
        }

        public vdDocument SheetFromDB(object txn, string sheetId, bool b1, bool b2) => m_Proj.Sheet(new Guid(sheetId)).Doc;
    }

    public static class DataExt
    {
        public static void DeleteRows(this DataTable t) => t.Rows.Cast<DataRow>().ToArray().DeleteRows();
        public static void DeleteRows(this DataRow[] rows)
        {
            foreach (var r in rows) if (r.RowState != DataRowState.Deleted) r.Delete();
        }
        public static void FreeTable(this DataSet ds, DataItem item)
        {
            if (ds.Tables.Contains(item.ToString())) ds.Tables.Remove(item.ToString());
        }
    }
}

namespace bririzoMediatorLib
{
    public enum ProjMdtrActions { NewMsrmnt, CreateProjectModule, GetMsrmntsView, GetRebarsProjectTreeStruct, UpdateMsrmntDescr, CalcMsrmnts, ProjMdtrActionsMnt_Rebars }

    /// <summary>Routes each action to the registered module interfaces; the first answer wins.</summary>
    public class MediatorBase
    {
        readonly List<MsrmntsBaseIntfc> m_Intfcs = new List<MsrmntsBaseIntfc>();
        public void Register(MsrmntsBaseIntfc intfc) => m_Intfcs.Add(intfc);
        /// <summary>The project's structure changed: each interface reloads its views.</summary>
        public void Refresh() => m_Intfcs.ForEach(i => i.RefreshViews());
        public object Exec(ProjMdtrActions action, object prms)
        {
            foreach (var intfc in m_Intfcs)
            {
                object res = intfc.IntfcExec(action, prms);
                if (res != null) return res;
            }
            return null;
        }
    }
}

namespace bririzoProject
{
    using HostServices;

    public class Sheet
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public vdDocument Doc { get; set; }
        public int Saves { get; set; }
    }

    /// <summary>The host's project: its store, sheets, WBS, mediator and UI state.</summary>
    public class Project : IProjectDomainExt
    {
        public Project()
        {
            Services = new HostDataServices(this);
            ProjectDrawingsManagement = new ProjectDrawingsManagement(this);
        }

        public HostDataServices Services { get; }
        public Guid OperationId { get; } = Guid.NewGuid();
        public Guid ProjGID { get; } = Guid.NewGuid();
        public DataTable WBS { get; } = new DataTable("WBS") { Columns = { { "WPGID", typeof(Guid) }, { "WPDescr", typeof(string) } } };
        public bool EnableNotifications { get; set; } = true;
        public ProjectDrawingsManagement ProjectDrawingsManagement { get; }
        public ProjectUI ProjUI { get; } = new ProjectUI();
        public MediatorBase Mediator { get; } = new MediatorBase();
        public List<Sheet> Sheets { get; } = new List<Sheet>();

        public Sheet Sheet(Guid id) => Sheets.First(s => s.Id == id);

        /// <summary>Adds a sheet with its drawing, drawing unit, decimals and operation mode.</summary>
        public Sheet AddSheet(string name, string drngUnit, int decimalsNo, DrawingOperationMode mode)
        {
            var s = new Sheet { Id = Guid.NewGuid(), Name = name, Doc = new vdDocument() };
            vdDocumentExt.SetXProp(s.Doc, "DrngUnit", drngUnit);
            vdDocumentExt.SetXProp(s.Doc, "DecimalsNo", decimalsNo.ToString());
            vdDocumentExt.SetXProp(s.Doc, "OperationMode", mode.ToString());
            Sheets.Add(s);
            Mediator.Refresh();
            return s;
        }

        public object MdtrExec(ProjMdtrActions action, object prms, bool wait = true)
            => action == ProjMdtrActions.ProjMdtrActionsMnt_Rebars ? Services.Table(DataItem.MSRMNT) : Mediator.Exec(action, prms);

        /// <summary>Replaces the given rows of target by the rows of source (matched on target's key).</summary>
        public void UpdateTable(DataTable target, DataRow[] rows, DataTable source)
        {
            rows.DeleteRows();
            target.AcceptChanges();
            HostDataServices.Upsert(target, source, true);
        }
    }

    public class ProjectModule
    {
        public ProjectModule(IProjectDomainExt proj, Activatar.lncModules projectModuleType) { }
    }
}
