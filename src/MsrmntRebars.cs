/*
 * Keeps a reinforcement-bar measurement in memory and writes it back through the tables of
 * MsrmntDataset: the measurement rows, the rebar element rows, and the parameter and formula rows
 * attached to each element. A measurement may sit under a rebar sheet measurement (its root), and
 * SetMsrmntIds resolves that root from the rebars tree. Each save first recalculates measurement
 * values from element weights and renumbers tree positions, and on success it refreshes the rebars
 * tree. Duplicate builds a second instance from a trimmed copy of the dataset and gives it fresh
 * ids, relinking the drawing figures to the new rows. MsrmntsRebarCalculation and RebarCalculation
 * recalculate and save every element of every rebar layer on a sheet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data.Extensions;
using bririzoLib;
using bririzoLibrary;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using bririzoProject;
using ILVSLib;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdLSTypes;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdValues;
using VectorDraw.Serialize;
using HostServices;

namespace quabeTro
{
	/// <summary>
	/// m_MsrmntId is the measurement being edited and RootMsrmntId is the sheet measurement it
	/// belongs to; the two are equal when the measurement is itself the root.
	/// </summary>
	public class MsrmntRebars: MsrmntBase, IMsrmntRebars
    {
        #region Data

	    /// <summary>
	    /// Set only in SetMsrmntIds, which also resets RootMsrmntId to the same value.
	    /// </summary>
	    private Guid m_MsrmntId;
        #endregion //Data
    
        #region DataProperties

        public override MsrmntClassType MsrmntClassType => MsrmntClassType.MsrmntRebars;
        /// <summary>
        /// Looks the table up by name on every access, so it is null until the dataset holds a
        /// table named after DataItem.MSRMNT.
        /// </summary>
        public override DataTable TblMsrmnt => MsrmntDataset.Tables[DataItem.MSRMNT.ToString()];
		public Guid RootMsrmntId { get; set; }
        public BindingList<IMsrmntParam> BLstMsrmntParams { get; set; }
        public BindingList<IMsrmntFormula> BLstMsrmntFormulae { get; set; }
        public DataTable TblMsrmntRebarElements => MsrmntDataset.Tables[DataItem.MSRMNTREBARELEMENT.ToString()];
        public string MSRMNTStrcrlElmntLibId
        {
            get => MsrmntRow["MSRMNTStrcrlElmntLibId"].ToString();
            // A value that ilLIB.IsGuid rejects is stored as the empty Guid string rather than
            // kept as given.
            set => MsrmntRow["MSRMNTStrcrlElmntLibId"] = ilLIB.IsGuid(value) ? value : Guid.Empty.ToString();
        }

	    /// <summary>
	    /// Filled lazily by MsrmntRow and never cleared in this class, so the row stays fixed after
	    /// the first read.
	    /// </summary>
	    private DataRow m_MsrmntRow;

        /// <summary>
        /// For a child measurement, the root's state is read from the TblMsrmnt row whose ObjGID
        /// equals RootMsrmntId.
        /// </summary>
        public override DataRowState RootMsrmntRowState
        {
            get
            {
                if (RootMsrmntId == m_MsrmntId)
                    return MsrmntRowState;

                DataRow[] rows = TblMsrmnt.Select($"ObjGID = '{RootMsrmntId}'");
                return rows[0].RowState;
            }
        }

        #endregion //DataProperties
        #region Constructors

        /// <summary>
        /// Both lists start as null, so a caller must assign them before LoadChildren adds to them;
        /// UpdateMeasurementChildren writes calculation data only when both are set.
        /// </summary>
        public MsrmntRebars(Guid operationId, IProjectDomainExt proj, MsrmntCallbackFunc msrmntCallBack) : base(operationId, proj, msrmntCallBack)
        {
            BLstMsrmntParams = null;
            BLstMsrmntFormulae = null;
        }
		#endregion //Constructors

        #region Overrides
        /// <summary>
        /// With exactly one row, that row is used whatever its id; with several rows, the row whose
        /// MSRMNTGID matches m_MsrmntId is used; with no rows the property returns null and tries
        /// again on the next read.
        /// </summary>
        public override DataRow MsrmntRow
        {
            get
            {
                if (m_MsrmntRow == null)
                {
                    // A missing table is reported through ilLIB.ThrowExceptionSNH before Rows is
                    // read.
                    if (TblMsrmnt == null)
                        ilLIB.ThrowExceptionSNH("Measurement table not found-1");

                    if (TblMsrmnt.Rows.Count == 1)
                        m_MsrmntRow = TblMsrmnt.Rows[0];
                    else if (TblMsrmnt.Rows.Count > 1)
                        m_MsrmntRow = TblMsrmnt.Select($"MSRMNTGID = '{m_MsrmntId}'")[0];
                }
                return m_MsrmntRow;
            }
        }
        /// <summary>
        /// Fetched again from MsrmntsRebarsIntfc on every use instead of being cached.
        /// </summary>
        private RebarsTree m_RebarsTree => MsrmntsRebarsIntfc.RebarsTree(Proj);

        /// <summary>
        /// Example: for measurement C whose tree parent is rebar sheet measurement S, this leaves
        /// m_MsrmntId = C and RootMsrmntId = S. If search4Root is false, C is not in Nodes4View, or
        /// the parent is some other node type, both ids stay C.
        /// </summary>
        protected override void SetMsrmntIds(Guid msrmntId, bool search4Root)
        {
            m_MsrmntId = msrmntId;
            RootMsrmntId = m_MsrmntId;

            if (!search4Root)
                return;

            int indx = m_RebarsTree.Nodes4View.FindIndex(s => s.Id == m_MsrmntId);

            if (indx < 0) 
                return;

            var node = (MsrmntRebarsTreeNode) m_RebarsTree.Nodes4View[indx];

            if (node == null) 
                return;

            indx = m_RebarsTree.Nodes4View.FindIndex(s => s.Id == node.ParentId);
            var parentNode = (MsrmntRebarsTreeNode) m_RebarsTree.Nodes4View[indx];

            if (parentNode.NodeType == (int) MsrmntTreeNodeTypes.txN_REBARSHEETMSRMNT)
                RootMsrmntId = parentNode.Id;
        }

        /// <summary>
        /// The mediator action returns a table, and only its rows for MsrmntIdOriginal are merged
        /// into TblMsrmnt.
        /// </summary>
        public override void UpdateDBdata()
        {
            DataTable tbl = Proj.MdtrExec(ProjMdtrActions.ProjMdtrActionsMnt_Rebars, null) as DataTable;
            Proj.UpdateTable(tbl, tbl.Select($"MSRMNTGID = '{MsrmntIdOriginal}'"), TblMsrmnt);
        }
        /// <summary>
        /// Only rows whose MFId or MPId text equals MSRMNTGID are taken, and the comparison is
        /// case-sensitive. The data-loaded callback fires once, after both lists have been filled.
        /// </summary>
        private void LoadChildren(DataTable prmsTbl, DataTable formulaeTbl)
        {
            #region Formulae
            foreach (DataRow row in formulaeTbl.Rows)
            {
                if (row["MFId"].ToString() != MSRMNTGID.ToString()) 
                    continue;
                var formula = new MsrmntFormula
                {
                    Code = row["MFCode"].ToString(),
                    Descr = row["MFDescr"] == DBNull.Value ? "" : row["MFDescr"].ToString(),
                    Formula = row["MFFormula"].ToString(),
                    Value = Convert.ToDouble(row["MFValue"])
                };
                BLstMsrmntFormulae.Add(formula);
            }
            #endregion

            #region Parameters
            foreach (DataRow row in prmsTbl.Rows)
            {
                if (row["MPId"].ToString() != MSRMNTGID.ToString())
                    continue;
                var prm = new MsrmntParam
                {
                    Type = Convert.ToInt32(row["MPType"]),
                    Code = row["MPCode"].ToString(),
                    Value =  Convert.ToDouble(row["MPValue"])
                };
                BLstMsrmntParams.Add(prm);
            }
            #endregion
            DoCallBack(MsrmntCallbackType.MsrmntsCallbackDataLoaded);
        }

        /// <summary>
        /// Adds one entry for every rebar element row, deleted ones included. A deleted row gives
        /// Id empty, its original WBS and weight, and Value 0. A modified row gives its current and
        /// original WBS, its current weight and OriginalValue 0. Added and unchanged rows give
        /// OriginalId empty.
        /// </summary>
        protected override void GetWBSItemsAffected()
        {
            WBSItemsAffected = new List<MsrmntWBSItem>();

            foreach (DataRow row in TblMsrmntRebarElements.Rows)
            {
                // A deleted DataRow throws when its current version is read, so deleted rows use
                // only the Original version.
                Guid wbsId = row.RowState == DataRowState.Deleted
                    ? Guid.Empty
                    : ilLIB.o2g(row["MREWBSId"]);

                // Added rows have no Original version, so it is read only for Deleted or Modified
                // rows.
                Guid wbsIdOriginal = row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Modified
                    ? ilLIB.o2g(row["MREWBSId", DataRowVersion.Original])
                    : Guid.Empty;

                var wbsItem = new MsrmntWBSItem
                {
                    OriginalId = wbsIdOriginal,
                    Id = wbsId,
                    OriginalValue = row.RowState == DataRowState.Deleted
                        ? ilLIB.o2d(row["MREWeight", DataRowVersion.Original])
                        : 0,
                    Value = row.RowState != DataRowState.Deleted ? ilLIB.o2d(row["MREWeight"]) : 0,
                    State = row.RowState
                };
                WBSItemsAffected.Add(wbsItem);
            }
        }

        /// <summary>
        /// Looking up the root right after creation makes a measurement that was added under a
        /// sheet measurement total into that sheet.
        /// </summary>
        protected override Guid NewMeasurement(Guid sheetId, Guid parentId, string objType, vdDocument doc, int msrmntType, string msrmntDescr)
        {
            Guid msrmntId = base.NewMeasurement(sheetId, parentId, objType, doc, msrmntType, msrmntDescr);
            SetMsrmntIds(msrmntId, true);
            return msrmntId;
        }
        /// <summary>
        /// Returns without changes when no element row has ObjGID equal to id. Otherwise it removes
        /// the element's figures, its formula and parameter rows (matched to MREId without regard
        /// to case) and its own row, then saves under the undo action when an actions list was
        /// given.
        /// </summary>
        public void DeleteRebarElement(Guid id, IActionsList actionsList)
        {
            IAction action = null;
            if (actionsList != null)
                action = ActionsList.CreateAction(typeof(MsrmntRebarsDeleteRebarElmntAction), new MsrmntActionParams { Info = this, ParentActionsList = actionsList });

            DataRow[] rows = TblMsrmntRebarElements.Select($"ObjGID = '{id}'");
            if (rows.Length == 0)
                return;

            var rebarElmnt = new RebarElmnt(this, id );
            rebarElmnt.DeleteFigures();

            // Matching rows are gathered first because Delete on an Added row removes it from
            // Rows, which would change the collection while foreach is walking it.
            var lstRows = new List<DataRow>();
            foreach (DataRow row in TblMsrmntFormulae.Rows)
                if (string.Compare(row["MFId"].ToString(), rebarElmnt.MREId.ToString(), true) == 0)
                    lstRows.Add(row);
            foreach (DataRow row in lstRows)
                row.Delete();

            lstRows.Clear();
            foreach (DataRow row in TblMsrmntParams.Rows)
                if (string.Compare(row["MPId"].ToString(), rebarElmnt.MREId.ToString(), true) == 0)
                    lstRows.Add(row);
            foreach (DataRow row in lstRows)
                row.Delete();

            rows[0].Delete();
            Save(new MsrmntSaveParams { NotifyAfterSave = true, SaveMeasurementDoc = true, Action = action });
        }

	    /// <summary>
	    /// Sheet renumbering runs only when the measurement being deleted is the root itself, not
	    /// one of its child measurements.
	    /// </summary>
	    protected override void RenumberSheetMsrmnts()
	    {
	        if (MsrmntRowState == DataRowState.Deleted && RootMsrmntId == MsrmntIdOriginal)
                base.RenumberSheetMsrmnts();
	    }

        /// <summary>
        /// The first pass sets each live measurement's MSRMNTValue to the sum of its live element
        /// weights, skipping null weights. The second pass adds every non-root value to the root's
        /// own value. Example: root elements weigh 10 and children A and B sum to 5 and 7, so the
        /// root becomes 10 + 5 + 7 = 22.
        /// </summary>
        private void Calc()
        {
            foreach (DataRow msrmntRow in TblMsrmnt.Rows)
            {
                if (msrmntRow.RowState == DataRowState.Deleted)  
                        continue;

                double msrmntRowNetTotals = 0;
                DataRow[] rebarRows = TblMsrmntRebarElements.Select($"MREMsrmntId = '{msrmntRow["MSRMNTGID"]}'");
                foreach (DataRow rebarRow in rebarRows)
                    if (rebarRow.RowState != DataRowState.Deleted && rebarRow["MREWeight"] != DBNull.Value)
                        msrmntRowNetTotals += Convert.ToDouble(rebarRow["MREWeight"]);
                msrmntRow["MSRMNTValue"] = msrmntRowNetTotals;
            }

            // This pass has to follow the first, because it reads the child values written there.
            var grandTotalValue = 0.0;
            foreach (DataRow row in TblMsrmnt.Rows)
                if (row.RowState != DataRowState.Deleted && ilLIB.o2g(row["MSRMNTGID"]) != RootMsrmntId)
                    grandTotalValue += ilLIB.o2d(row["MSRMNTValue"]);
            var rootRows = TblMsrmnt.Select($"MSRMNTGID = '{RootMsrmntId}'");
            // If no root row is found, the child values are kept but no grand total is written.
            if (rootRows.Length == 0) 
                return;
            grandTotalValue += ilLIB.o2d(rootRows[0]["MSRMNTValue"]);
            rootRows[0]["MSRMNTValue"] = grandTotalValue;
        }

        /// <summary>
        /// Deleting the root clears all four tables, which is the whole sheet tree. Deleting a
        /// child clears only the rows keyed to m_MsrmntId. Otherwise the parameter and formula rows
        /// are rewritten from the bound lists and the value-changed callback fires.
        /// </summary>
        protected override void UpdateMeasurementChildren()
        {
            if (MsrmntRowState == DataRowState.Deleted)
            {
                if (RootMsrmntId == m_MsrmntId)
                {
                    TblMsrmnt.DeleteRows();
                    TblMsrmntRebarElements.DeleteRows();
                    TblMsrmntParams.DeleteRows();
                    TblMsrmntFormulae.DeleteRows();
                }
                else
                {
                    TblMsrmntRebarElements.Select($"MREMsrmntId = '{m_MsrmntId}'").DeleteRows();
                    TblMsrmntParams.Select($"MPMsrmntGID = '{m_MsrmntId}'").DeleteRows();
                    TblMsrmntFormulae.Select($"MFMsrmntGID = '{m_MsrmntId}'").DeleteRows();
                }
            }
            else
            {
                if (BLstMsrmntParams != null && BLstMsrmntFormulae != null)
                    UpdateMeasurementCalculationData(TblMsrmntParams, TblMsrmntFormulae,
                        BLstMsrmntParams.ToList(), BLstMsrmntFormulae.ToList(), MSRMNTGID);


                DoCallBack(MsrmntCallbackType.MsrmntsCallbackValueChanged);
            }
        }
        /// <summary>
        /// Removes the live parameter and formula rows keyed to id, so a rewrite does not leave
        /// duplicates.
        /// </summary>
        private void ClearCalculationData(DataTable prmsTbl, DataTable formulaeTbl, Guid id)
        {
            DataRow[] rows = prmsTbl.Select($"MPId = '{id}'");
            foreach (DataRow row in rows)
                if (row.RowState != DataRowState.Deleted)
                    row.Delete();
            rows = formulaeTbl.Select($"MFId = '{id}'");
            foreach (DataRow row in rows)
                if (row.RowState != DataRowState.Deleted)
                    row.Delete();
        }
        /// <summary>
        /// Replaces the stored data with one new row per list item, each keyed by id and stamped
        /// with the project and measurement ids. A null list leaves that table cleared for id.
        /// </summary>
        private void UpdateMeasurementCalculationData(DataTable prmsTbl, DataTable formulaeTbl, List<IMsrmntParam> prms, List<IMsrmntFormula> formulae, Guid id)
        {
            ClearCalculationData(prmsTbl, formulaeTbl, id);
            if (prms != null)
                foreach (var prm in prms)
                {
                    var row = prmsTbl.NewRow();
                    row["MPProjGID"] = MSRMNTProjGID;
                    row["MPMsrmntGID"] = MSRMNTGID;
                    row["MPId"] = id;
                    row["MPCode"] = prm.Code;
                    row["MPValue"] = prm.Value;
                    row["MPType"] = prm.Type;

                    prmsTbl.Rows.Add(row);
                }

            if (formulae != null)
                foreach (var formula in formulae)
                {
                    var row = formulaeTbl.NewRow();
                    row["MFProjGID"] =  MSRMNTProjGID;
                    row["MFMsrmntGID"] = MSRMNTGID;
                    row["MFId"] = id;
                    row["MFCode"] = formula.Code;
                    row["MFDescr"] = formula.Descr;
                    row["MFFormula"] = formula.Formula;
                    row["MFValue"] = formula.Value;
                    formulaeTbl.Rows.Add(row);
                }
        }
        #region Selection/Copy/Paste/Duplicate/Undo
 
        /// <summary>
        /// Gives the children of parentId positions 1..n in their current Pos order and recurses
        /// into sub-measurements. Example: positions 3, 7 and 9 become 1, 2 and 3. OrderBy buffers
        /// and sorts on the first step, so changing Pos inside the loop does not alter the order.
        /// </summary>
        private void RenumberMsrmntParent(List<MsrmntTreeNode> nodes, Guid parentId)
        {
            IEnumerable<MsrmntTreeNode> qry = nodes.Where(s => s.ParentId == parentId).OrderBy(s => s.Pos);
            int i = 0;
            foreach (MsrmntTreeNode node in qry)
            {
                node.Pos = ++i;
                if (node.NodeType == (int)MsrmntTreeNodeTypes.txN_REBARSHEETMSRMNT)
                    RenumberMsrmntParent(nodes, node.Id);
            }
        }

        /// <summary>
        /// Builds a flat node list from the live measurement rows (root excluded) and the live
        /// element rows, renumbers it from the root down, and writes ObjPos back only where it
        /// differs. Nodes that cannot be reached from the root keep their Pos, so nothing is
        /// written for them.
        /// </summary>
        private void  RenumberMsrmntTree()
        {
            var nodes = new List<MsrmntTreeNode>();

            foreach (DataRow row in TblMsrmnt.Rows)
            {
                if (row.RowState == DataRowState.Deleted || RootMsrmntId == ilLIB.o2g(row["ObjGID"]))
                    continue;

                nodes.Add(new MsrmntTreeNode
                {
                    Id = ilLIB.o2g(row["ObjGID"]),
                    ParentId = ilLIB.o2g(row["ObjParentGID"]),
                    NodeType = (int) MsrmntTreeNodeTypes.txN_REBARSHEETMSRMNT,
                    Pos = ilLIB.o2i(row["ObjPos"], 0)
                });
            }

            foreach (DataRow row in TblMsrmntRebarElements.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                nodes.Add(new MsrmntTreeNode
                {
                    Id = ilLIB.o2g(row["ObjGID"]),
                    ParentId = ilLIB.o2g(row["ObjParentGID"]),
                    NodeType = (int) MsrmntTreeNodeTypes.txN_REBARSHEETMSRMNT_REBAR_ELEMENT,
                    Pos = ilLIB.o2i(row["ObjPos"], 0)
                });
            }

            RenumberMsrmntParent(nodes, RootMsrmntId);

            foreach (MsrmntTreeNode node in nodes)
            {
                // A node's type decides which table holds its row, and rows are matched by ObjGID.
                DataRow[] rows = (node.NodeType == (int) MsrmntTreeNodeTypes.txN_REBARSHEETMSRMNT_REBAR_ELEMENT
                           ? TblMsrmntRebarElements
                           : TblMsrmnt).Select($"ObjGID = '{node.Id}'");

                if (ilLIB.o2i(rows[0]["ObjPos"], 0) != node.Pos)
                    rows[0]["ObjPos"] = node.Pos;
            }
        }

        /// <summary>
        /// Undo re-targets this instance to the measurement in the action state; the root search is
        /// skipped when the action is in LoadData mode.
        /// </summary>
        public override void BeforeUndo(IAction action, IMsrmntActionState actionState)
        {
            if (action is MsrmntAction)
                SetMsrmntIds(actionState.MsrmntId, (action as MsrmntAction).MsrmntActionMode != MsrmntActionMode.LoadData);
        }

        /// <summary>
        /// Figure visibility is applied again for every live element after undo restores the rows.
        /// </summary>
        public override void AfterUndo(IAction action, IMsrmntActionState actionState)
        {
            foreach (DataRow row in TblMsrmntRebarElements.Rows)
            {
                if (row.RowState == DataRowState.Deleted) 
                    continue;
                var rebarElmnt = new RebarElmnt(this, row);
                rebarElmnt.FigureVisibility();
            }
        }

        #endregion Selection/Copy/Paste/Undo
        #region Save Override
        /// <summary>
        /// Totals and positions have to be in the rows before the base save writes them.
        /// </summary>
        protected override bool BeforeSave()
        {
            Calc();
            RenumberMsrmntTree();
            return base.BeforeSave();
        }
        /// <summary>
        /// The rebars tree is updated only after a successful save, and before the base handling
        /// runs.
        /// </summary>
        protected override void AfterSave(bool saveSuccessful)
        {
            if (saveSuccessful)
                m_RebarsTree.Update(this);

            base.AfterSave(saveSuccessful);
        }


        #endregion Save Override

        /// <summary>
        /// Keeps only the source measurement's rows in every table. AcceptChanges removes the
        /// deleted rows and marks the survivors Unchanged, which Duplicate needs before it calls
        /// SetAdded. An empty id leaves everything in place.
        /// </summary>
        private void ClearExtraMsrmnts(Guid sourceMsrmntId)
        {
            if (sourceMsrmntId == Guid.Empty) 
                return;
            TblMsrmnt.Select($"MSRMNTGID <> '{sourceMsrmntId}'").DeleteRows();
            TblMsrmnt.AcceptChanges();

            TblMsrmntFormulae.Select($"MFMsrmntGID <> '{sourceMsrmntId}'").DeleteRows();
            TblMsrmntFormulae.AcceptChanges();

            TblMsrmntParams.Select($"MPMsrmntGID <> '{sourceMsrmntId}'").DeleteRows();
            TblMsrmntParams.AcceptChanges();

            TblMsrmntRebarElements.Select($"MREMsrmntId <> '{sourceMsrmntId}'").DeleteRows();
            TblMsrmntRebarElements.AcceptChanges();
        }

        /// <summary>
        /// Copies the dataset, trims it to the source measurement, marks the remaining row as new,
        /// and gives it a fresh id, a description taken from the layer name and a place in the
        /// tree. It then gives every element a new id and points that element's formulas,
        /// parameters and figures on the new layer at the new id.
        /// </summary>
        public override IMsrmntBase Duplicate(IMsrmntDuplicateInfo msrmntDuplicateInfo)
        {
            #region Delete
            REShapeUtils.ClearFigsV0(msrmntDuplicateInfo.NewLayer);
            #endregion //Delete

            var msrmnt = new MsrmntRebars(OperationId, Proj, m_MsrmntCallBack);
            msrmnt.m_MsrmntDataset = MsrmntDataset.Copy();
            msrmnt.MSRMNTLayer = msrmntDuplicateInfo.NewLayer;
            msrmnt.ClearExtraMsrmnts(msrmntDuplicateInfo.SourceMsrmntId);

            // After trimming, the first row is the source measurement's row; SetAdded makes the
            // save insert it instead of updating the source.
            var row = msrmnt.TblMsrmnt.Rows[0];
            row.SetAdded();

            msrmnt.MSRMNTGID = Guid.NewGuid();
            msrmnt.RootMsrmntId = msrmnt.MSRMNTGID;
            msrmnt.MSRMNTDescr = msrmnt.MSRMNTLayer.Name;
            msrmnt.MSRMNTLayer.UpdateXProp("MSRMNTGID", msrmnt.MSRMNTGID.ToString());
            

            row["ObjGID"] = msrmnt.MSRMNTGID;
            row["ObjParentGID"] = msrmntDuplicateInfo.ParentId;
            // An ObjPos of 0 means append: if the largest position under ParentId is 4, the copy
            // gets 5.
            row["ObjPos"] = msrmntDuplicateInfo.ObjPos == 0
                ? Proj.Services.ProjectsHostServices.GetMaxBranchPos(msrmntDuplicateInfo.ParentId) + 1
                : msrmntDuplicateInfo.ObjPos;

            DuplicateTable(msrmnt.TblMsrmntFormulae, "MFMsrmntGID", msrmnt.MSRMNTGID);
            DuplicateTable(msrmnt.TblMsrmntParams, "MPMsrmntGID", msrmnt.MSRMNTGID);
            DuplicateTable(msrmnt.TblMsrmntRebarElements, "MREMsrmntId", msrmnt.MSRMNTGID);


            VectorDraw.Professional.vdCollections.vdEntities objs = msrmntDuplicateInfo.NewLayer.GetReferenceObjects();
            // The sheet's current element rows are loaded so that GetCode can work out the new
            // codes against existing ones.
            var crrntDataSet = Proj.Services.LoadData(Guid.Empty, null, new[] { DataItem.MSRMNTREBARELEMENT },
               new[] { Proj.ProjGID.ToString() }, new object[] { new RebarElmntsLoadParams { SheetId = msrmnt.MSRMNTDRNGGID } });


            // Gets all current element rows, sorted by code, so that new codes follow the order of
            // the old ones.
            DataRow[] rebarElements = msrmnt.TblMsrmntRebarElements.Select("", "MRECode Asc");
            foreach (DataRow rebarElement in rebarElements)
            {
                // The old id is kept so that formula, parameter and figure references to it can be
                // found after the row is changed.
                string rebarElementOldId = rebarElement["MREId"].ToString();
                Guid rebarElementNewId = Guid.NewGuid();
                rebarElement["ObjGID"] = rebarElementNewId;
                rebarElement["MREId"] = rebarElementNewId;
                foreach (DataRow frmReferencesRow in msrmnt.TblMsrmntFormulae.Rows)
                    if (string.Compare(frmReferencesRow["MFId"].ToString(), rebarElementOldId, true) == 0)
                        frmReferencesRow["MFId"] = rebarElementNewId;

                foreach (DataRow prarmReferencesRow in msrmnt.TblMsrmntParams.Rows)
                    if (string.Compare(prarmReferencesRow["MPId"].ToString(), rebarElementOldId, true) == 0)
                        prarmReferencesRow["MPId"] = rebarElementNewId;

                // Rebar figure is handled first. Keep new labels' Id number to set on label.
                ulong labelMarkingFigFigId = 0;

                // First pass: the first figure with MREFigType 1 and the old id gets the new id
                // and gives its LrFigId to the other figures. If no such figure exists, the id
                // stays 0.
                foreach (vdFigure fig in objs)
                {
                    if (string.Compare(fig.GetXPropStr("MREFigType"), 1.ToString()) != 0 || string.Compare(fig.GetXPropStr("MREId"), rebarElementOldId) != 0)
                        continue;
                    fig.SetXProp("MREId", rebarElementNewId);
                    labelMarkingFigFigId = fig.LrFigId();
                    break;
                }

                // Second pass: every other figure with the old id is moved to the new id, and any
                // figure that has a marking-figure reference is pointed at the id found in the
                // first pass.
                foreach (vdFigure fig in objs)
                {
                    if (fig.LrFigId() == labelMarkingFigFigId || string.Compare(fig.GetXPropStr("MREId"), rebarElementOldId) != 0)
                        continue;
                    fig.SetXProp("MREId", rebarElementNewId);
                    if (!string.IsNullOrEmpty(fig.GetMsrmntXPropStr(MsrmntXPropsEnum.MREMarkingFigId)))
                        fig.SetMsrmntXProp(MsrmntXPropsEnum.MREMarkingFigId, labelMarkingFigFigId);
                }

                #region Set MRECode calc
                // The code is worked out against the sheet's loaded elements and the copy's
                // elements, then stored with Save(false).
                var re = new RebarElmnt(msrmnt, rebarElement)
                {
                    MRECode = RebarElmnt.GetCode(Proj, msrmntDuplicateInfo.NewLayer.Document,
                                  rebarElementNewId,
                                  msrmnt.MSRMNTDRNGGID, crrntDataSet.Tables[0], msrmnt.TblMsrmntRebarElements)
                };
                re.Save(false);
                #endregion //Set MRECode Calc
            }
            return msrmnt;
        }

        #endregion Overrides
	}

    /// <summary>
    /// Setting MRECode or MREDescr also sets the base Code or Descr, so both properties hold the
    /// same value.
    /// </summary>
    public class MsrmntRebarsTreeNode : MsrmntTreeNode, IMsrmntRebarsTreeNode
    {
        public Guid MRERebarTypeId { get; set; }
        private string m_MREDescr;
        private string m_MRECode;

        public string MRECode
        {
            get => m_MRECode; 
            set { m_MRECode = value; Code = value; }
        }

        public double MRELength { get; set; }
        public int MREVisibilityMode { get; set; }
        public string MREMarkingFig { get; set; }

        public string MREDescr
        {
            get => m_MREDescr;
            set { m_MREDescr = value; Descr = value; }
        }

        public string MRERebarSizeCode { get; set; }
        public int MREBarsNo { get; set; }
        public double MRESpacing { get; set; }
        public double MREAllctnLen { get; set; }
        public int MREElmntsNo { get; set; }
        public double MREWeight { get; set; }
        public byte[] MREShpImage { get; set; }
        public Guid MREWBSId { get; set; }
        public int MRERotation { get; set; }
    }

    public class MsrmntsRebarCalculation : MsrmntsCalculation
    {
        public MsrmntsRebarCalculation(Guid operationId, IProjectDomainExt proj, CalcMsrmntsPrms prms) : base(operationId, proj, prms)
        {
        }

        /// <summary>
        /// Returns 0 for drawings that are not in Design mode. Otherwise it recalculates each live
        /// measurement layer owned by the 2D or rebars side without labelling, writes the drawing
        /// to the database once after the loop, and returns the number of layers it calculated. The
        /// finally block restores the cursor even when a calculation throws.
        /// </summary>
        protected override int CalcSheet(Guid sheetId, vdDocument aDoc)
        {
            if (aDoc.OperationMode() != DrawingOperationMode.Design)
                return 0;

            int ret = 0;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                foreach (vdLayer lay  in aDoc.Layers)
                {
                    if (lay.Deleted || !lay.IsMeasurementLayer() || !m_Proj.ProjectDrawingsManagement.BelongsToOwner2dOrRebars(lay))
                        continue;
                    var calcManager = new RebarCalculation(MsrmntBase.GetMeasurement(m_Proj, lay, m_OperationId) as MsrmntRebars);
                    calcManager.Calculate(false,false,true);
                    ret++;
                }
                m_Proj.ProjectDrawingsManagement.DocToDB(sheetId, aDoc, null);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
            return ret;
        }
    }

    /// <summary>
    /// Calculates and saves every element of the measurement, then saves the measurement once using
    /// the caller's notify, document and labelling flags.
    /// </summary>
    public class RebarCalculation
    {
        private MsrmntRebars m_RebarMsrmnt = null;

        public RebarCalculation(MsrmntRebars msrmntRebars)
        {
            m_RebarMsrmnt = msrmntRebars;
        }

        public void Calculate(bool notifyAfterSave, bool saveDoc, bool skipLabelling)
        {
             foreach (DataRow row in m_RebarMsrmnt.TblMsrmntRebarElements.Rows)
             {
                 // Only this measurement's own elements: the tree's other elements lie on other layers.
                 if ((Guid)row["MREMsrmntId"] != m_RebarMsrmnt.MSRMNTGID) continue;
                 // The element is opened by its ObjGID, which is parsed from the row's text.
                 var id = new Guid(row["ObjGID"].ToString());
                 var rebarElmnt = new RebarElmnt(m_RebarMsrmnt, id);
                 rebarElmnt.Calculate();
                 rebarElmnt.Save();    
             }
            m_RebarMsrmnt.Save(new MsrmntSaveParams { NotifyAfterSave = notifyAfterSave, SaveMeasurementDoc = saveDoc, SkipLabelling = skipLabelling});
        }
    }

    public class RebarsUndoInfo: IUndoInfo
    {
        public Guid REId { get; set; }

    }

    /// <summary>
    /// The subclasses add no members and only tell actions apart by type; for example,
    /// DeleteRebarElement passes typeof(MsrmntRebarsDeleteRebarElmntAction) to
    /// ActionsList.CreateAction.
    /// </summary>
    public class MsrmntRebarsAction : MsrmntAction
    {
        public MsrmntRebarsAction(MsrmntActionParams prms) : base(prms)
        {
        }

    }

    public class MsrmntRebarsDeleteFigureActionNU : MsrmntRebarsAction
    {
        public MsrmntRebarsDeleteFigureActionNU(MsrmntActionParams prms) : base(prms)
        {
        }
    }

    public class MsrmntRebarsDeleteRebarElmntAction : MsrmntRebarsAction
    {
        public MsrmntRebarsDeleteRebarElmntAction(MsrmntActionParams prms) : base(prms)
        {
        }
    }

    public class MsrmntRebarsEditFigureAction : MsrmntRebarsAction
    {
        public MsrmntRebarsEditFigureAction(MsrmntActionParams prms) : base(prms)
        {
        }
    }

    public class MsrmntRebarsEditRebarElmntAction : MsrmntRebarsAction
    {
        public MsrmntRebarsEditRebarElmntAction(MsrmntActionParams prms) : base(prms)
        {
        }
    }

    public class MsrmntRebarsEditStrctrlElmntAction : MsrmntRebarsAction
    {
        public MsrmntRebarsEditStrctrlElmntAction(MsrmntActionParams prms) : base(prms)
        {
        }
    }

    public class MsrmntRebarsNewFigureAction : MsrmntRebarsAction
    {
        public MsrmntRebarsNewFigureAction(MsrmntActionParams prms) : base(prms)
        {
        }
    }
}
