/*
 * Keeps a flat, bindable list of tree nodes for measurements and rebar elements, with each node
 * linked to its parent through ParentId. Load rebuilds the list from the project's measurements
 * view and its stored rebar elements. Update brings it in line with the tables of one measurement
 * list. UpdateNode carries a change in an element's weight up to the measurement nodes above it.
 * RebuildCodes renumbers rebar codes and rewrites the matching drawing labels. It sets m_SheetId
 * and m_Doc before saving, and AfterSave, passed to SaveData, reads them to store the drawing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;

using ILVSLib;
using HostServices;
using ILStandardLIB;
using bririzoLib;

using DevExpress.XtraTreeList.Nodes;

using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdCollections;

using bririzoMsrmntsBase;

namespace quabeTro
{
    /// <summary>
    /// The Tree of the measurements of a Sheet view
    /// </summary>
    public class RebarsTree : MsrmntsTree, IRebarsTree
    {        
        /// <summary>
        /// Set by RebuildCodes and read by AfterSave, so AfterSave writes the sheet of the most
        /// recent RebuildCodes call.
        /// </summary>
        private vdDocument m_Doc = null;
        private Guid m_SheetId = Guid.Empty;

        /// <summary>
        /// A filtered subset of Nodes to be displayed in each view. 
        /// </summary>
        public BindingList<MsrmntRebarsTreeNode> Nodes4View
        {
            get;
            set;
        }

        public RebarsTree(IProjectDomainExt proj)
            : base(proj)
        {
            // Created empty here, so Update and UpdateNode can run before Load; lookups on the
            // empty list just find nothing.
            Nodes4View = new BindingList<MsrmntRebarsTreeNode>();
        }

        /// <summary>
        /// Loads a node for each sheet and measurement of the measurements view and for each stored
        /// rebar element.
        /// </summary>
        public override void Load(int level, bool expanded)
        {
            base.Load(level, expanded);
            // Cleared after the base load, so calling Load again does not duplicate nodes.
            Nodes4View.Clear();
            foreach (DataRow dr in (Proj.MdtrExec(bririzoMediatorLib.ProjMdtrActions.GetMsrmntsView, null, false) as DataTable).Rows)
            {
                MsrmntRebarsTreeNode node = new MsrmntRebarsTreeNode();
                node.UpdateNode(null, dr);
                Nodes4View.Add(node);
            }
            // Loads the rebar elements of the whole project with default parameters, not those of
            // one sheet.
            DataSet ds = Proj.Services.LoadData(Proj.OperationId, null, new DataItem[] { DataItem.RebarElmnts },
                new string[] { Proj.ProjGID.ToString() }, new object[] { new RebarElmntsLoadParams() });
            foreach (DataRow dr in ds.Tables[0].Rows)
                Nodes4View.Add(CreateRebarElmntNode(dr, null));
        }

        /// <summary>
        /// Update tree for a measurement list
        /// </summary>
        /// <param name="msrmnt">
        /// measurement list
        /// </param>
        public void Update(IMsrmntRebars msrmnt)
        {
            try
            {
                // Delele immediate descendants of the root measurement ("rootMsrmntId") detected
                // in the measurement structure of the Sheet.
                // Applbfor example to deleted measurements, i.e. measurements exist in the old structure but
                // not exist in the new one we need to delete them.

                List<IMsrmntTreeNode> nodes4Delete = GetNodes<MsrmntRebarsTreeNode>(Nodes4View, msrmnt.RootMsrmntId, null);
                // A node is removed only when its id matches neither a measurement row nor a rebar
                // element row in the new tables.
                foreach (MsrmntTreeNode mtn4Delete in nodes4Delete)
                {
                    DataRow[] msrmntRows = msrmnt.TblMsrmnt.Select(String.Format("MSRMNTGID = '{0}'", mtn4Delete.Id));
                    if (msrmntRows.Length == 0)
                    {
                        DataRow[] rebarElements = msrmnt.TblMsrmntRebarElements.Select(String.Format("MREId = '{0}'", mtn4Delete.Id));
                        if (rebarElements.Length == 0)
                        {
                            Nodes4View.Remove(mtn4Delete as MsrmntRebarsTreeNode);
                        }
                    }
                }

                foreach (DataRow dr in msrmnt.TblMsrmnt.Rows)
                {
                    // SingleOrDefault throws if two nodes share an Id. Adding a node only when
                    // none is found keeps ids unique in the list.
                    MsrmntRebarsTreeNode dummy = Nodes4View.SingleOrDefault(x => x.Id == new Guid(dr["MSRMNTGID"].ToString()));
                    if (dummy == null)
                    {
                        dummy = new MsrmntRebarsTreeNode();
                        dummy.UpdateNode(msrmnt, dr);
                        Nodes4View.Add(dummy);
                    }
                    else
                        dummy.UpdateNode(msrmnt, dr);

                }

                foreach (DataRow dr in msrmnt.TblMsrmntRebarElements.Rows)
                {
                    MsrmntRebarsTreeNode dummy = Nodes4View.SingleOrDefault(x => x.Id == new Guid(dr["MREId"].ToString()));
                    bool isNew = dummy == null;

                    // An existing node is refilled in place, so only nodes not found before are
                    // added to the list.
                    dummy = CreateRebarElmntNode(dr, dummy);
                    if (isNew)
                        Nodes4View.Add(dummy);
                }

                // When the deleted measurement was the root itself, the nodes of its original
                // sheet are renumbered.
                if (msrmnt.MsrmntRowStateOriginal == DataRowState.Deleted &&
                    msrmnt.RootMsrmntId == msrmnt.MsrmntIdOriginal)
                    Renumber<MsrmntRebarsTreeNode>(Nodes4View, msrmnt.MsrmntSheetIdOriginal);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Create the tree node that corresponds to a rebar element (including label)
        /// </summary>
        /// <param name="dr">
        /// Rebar element row
        /// </param>
        /// <param name="mtn1">
        /// Existing tree node, or null to create a new one
        /// </param>
        /// <returns>
        /// Tree Node
        /// </returns>
        private MsrmntRebarsTreeNode CreateRebarElmntNode(DataRow dr, MsrmntRebarsTreeNode mtn1)
        {
            // Reusing the given node keeps the same object in Nodes4View instead of replacing it.
            MsrmntRebarsTreeNode mtn = mtn1 == null ? new MsrmntRebarsTreeNode() : mtn1;

            // MREId, MREMsrmntId, MREWeight and ObjPos must hold values here, because Guid and
            // Convert parse their string forms and cannot parse an empty string.
            mtn.Id = new Guid(dr["MREId"].ToString());
            mtn.ParentId = new Guid(dr["MREMsrmntId"].ToString());
            mtn.Descr = dr["MREDescr"].ToString();
            mtn.Code = dr["MRECode"].ToString();
            mtn.NodeType = (int)HostServices.MeasurementTreeNodeType.rebar;
            mtn.Value = Convert.ToDouble(dr["MREWeight"].ToString());
            mtn.Pos = Convert.ToInt32(dr["ObjPos"].ToString());

            mtn.MRECode = mtn.Code;
            mtn.MREDescr = mtn.Descr;
            mtn.MREWeight = dr["MREWeight"].o2d();
            mtn.MRERebarTypeId = new Guid(dr["MRERebarTypeId"].ToString());
            mtn.MRELength = dr["MRELength"].o2d();
            mtn.MREVisibilityMode = dr["MREVisibilityMode"].o2i();
            mtn.MREMarkingFig = dr["MREMarkingFig"].ToString();
            mtn.MRERebarSizeCode = dr["MRERebarSizeCode"].ToString();
            mtn.MREBarsNo = dr["MREBarsNo"].o2i();
            mtn.MREElmntsNo = dr["MREElmntsNo"].o2i();
            mtn.MRESpacing = dr["MRESpacing"].o2d();
            mtn.MREAllctnLen = dr["MREAllctnLen"].o2d();
            // A DBNull image becomes null; any other value is taken as raw bytes.
            mtn.MREShpImage = dr["MREShpImage"] == DBNull.Value ? null : (byte[])dr["MREShpImage"];
            mtn.MREWBSId = dr["MREWBSId"].o2g();
            mtn.MRERotation = dr["MRERotation"].o2i();
            return mtn;
        }

        private void AfterSave(Dictionary<int, object> activeTransactions, object txn)
        {
            // Uses the caller's transaction if one is given, otherwise the drawings transaction
            // from the active set. Either way the drawing is written within the same save.
            object tt = txn == null ? Proj.Services.GetTransactionOnDB(DataItem.dbDrawings, activeTransactions, false) : txn;
            Proj.ProjectDrawingsManagement.DocToDB(m_SheetId, m_Doc, tt);
        }

        public void RebuildCodes(Guid operationId, Guid sheetId, List<TreeListNode> nodes, string lhp, int rhpCntr, bool StrctrlElmntNodes)
        {
            // Loads only this sheet's rebar elements, with locks, so the code changes can be saved
            // back as a single data set.
            DataSet dataSet = Proj.Services.LoadData(operationId, null,
                                              new DataItem[] { DataItem.dbRebarElmnts },
                                              new string[] { Proj.ProjGID.ToString() },
                                              new object[] { new RebarElmntsLoadParams() { SheetId = sheetId } }, ObjectUseMode.eLockObjects);

            DataTable dt = dataSet.Tables[0];

            try
            {
                Cursor.Current = Cursors.WaitCursor;

                m_SheetId = sheetId;
                m_Doc = Proj.ProjectDrawingsManagement.SheetFromDB(null, sheetId.ToString(), false, false);

                foreach (TreeListNode node in nodes)
                    if (node.GetValue("NodeType").ToInt(-1) == (int)MeasurementTreeNodeType.rebar)
                    {
                        object id = node.GetValue("Id");
                        DataRow[] dr = dt.Select(String.Format("MREId = '{0}'", id));
                        if (dr.Length == 1)
                        {
                            // Codes are lhp plus a running counter, assigned in the order of the
                            // nodes. For example, lhp "R" and rhpCntr 5 with three matching rebar
                            // nodes give R5, R6 and R7. The counter is passed by value, so the
                            // caller's counter is unchanged.
                            string code = lhp + rhpCntr.ToString();
                            rhpCntr++;

                            if (StrctrlElmntNodes)
                            {
                                // Single quotes are doubled for the Select filter. Any row holding
                                // the new code whose id is not among the nodes passed in (compared
                                // ignoring case) triggers the CodeExistsEx message.
                                DataRow[] drs = dt.Select(String.Format("MRECode = '{0}'", code.Replace("'", "''")));
                                foreach (DataRow drx in drs)
                                {
                                    var ns = nodes.Where(re => String.Compare(re.GetValue("Id").ToString(),
                                                                             drx["MREId"].ToString(), true) == 0);
                                    if (ns.Count() == 0)
                                        ilLIB.MessageException(String.Format(ILStandardLIB.ilStandardLIB.RsrcMngr.rsrcGetMessage("CodeExistsEx"), code));
                                }
                            }

                            // The parent node's Id is the measurement whose drawing layer is found
                            // through its MSRMNTGID property. Only the first label insert of this
                            // element gets its "No" attribute set, and then the search stops.
                            Guid msrmntId = new Guid(node.ParentNode.GetValue("Id").ToString());
                            vdLayer l = m_Doc.GetLayerOnXProp("MSRMNTGID", msrmntId.ToString());
                            vdEntities ents = l.GetReferenceObjects();
                            foreach (vdFigure fig in ents)
                            {
                                if (fig is vdInsert)
                                {
                                    if (fig.GetXPropStr("IsLabel") == "1" &&
                                        fig.GetXPropStr("MREId") == id.ToString())
                                    {
                                        (fig as vdInsert).AssignAttribute("No", code);
                                        fig.Update();
                                        break;
                                    }

                                }
                            }

                            // The code is changed only in the loaded table; it is stored by the
                            // single SaveData call after the loop.
                            dr[0]["MRECode"] = code;
                        }
                    }

                Proj.Services.SaveData(operationId, dataSet, null, null, AfterSave, false, false);
            }
            finally
            {
                // Restores the cursor even if loading, checking or saving throws.
                Cursor.Current = Cursors.Default;
            }
        }

        public void UpdateNode(IRebarElmnt re)
        {
            MsrmntRebarsTreeNode nrtn = Nodes4View.SingleOrDefault(x => x.Id == re.MREId);
            if (nrtn != null)
            {
                nrtn.MREDescr = re.MREDescr;
                nrtn.MRECode = re.MRECode;
                // The old value is kept so that only the difference is passed up. For example, a
                // weight going from 10 to 12.5 adds 2.5 to each measurement node above it.
                double o = nrtn.Value;
                nrtn.Value = re.MREWeight;
                nrtn.MREWeight = re.MREWeight;

                MsrmntRebarsTreeNode parent = Nodes4View.SingleOrDefault(x => x.Id == nrtn.ParentId);
                // Climbs while the nodes are measurements, stopping at the first ancestor that is
                // not. Every parent id along the chain must be in the list, or parent becomes
                // null.
                while (parent.NodeType == (int)MeasurementTreeNodeType.measurement)
                {
                    parent.Value += nrtn.Value - o;
                    parent = Nodes4View.SingleOrDefault(x => x.Id == parent.ParentId);
                }
            }
        }
    }
}
