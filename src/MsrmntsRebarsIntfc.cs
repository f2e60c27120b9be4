/*
 * Answers rebars measurement requests that a mediator routes here by action id, and caches the
 * measurements DataTable and the rebars tree built from it. Both caches are filled on first use
 * and then reused. Refresh reloads the table first and then the existing tree, and when the
 * project has notifications enabled it sends a rebars view refresh. The other actions run a
 * calculation, create a measurement or a project module, or change a tree node's description.
 */
using bririzoLib;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using HostServices;
using ILVSLib;
using System.Data;
using VectorDraw.Professional.vdCollections;

namespace quabeTro
{
    public class MsrmntsRebarsIntfc : MsrmntsBaseIntfc
    {
        /// <summary>
        /// Returns the project's instance of the RebarsTree.
        /// </summary>
        public static RebarsTree RebarsTree(IProjectDomainExt proj)
        {
            // Goes through the mediator, so it returns the tree cached by this interface's
            // GetRebarsTree; the as-cast gives null if the result is of another type.
            return proj.MdtrExec(ProjMdtrActions.GetRebarsProjectTreeStruct, null, false) as RebarsTree;
        }

        /// <summary>
        /// Both caches stay null until first requested, and only a call with reload set to true
        /// replaces their contents.
        /// </summary>
        private RebarsTree m_RebarsTree = null;
        private DataTable m_Rebars = null;
        protected override DataTable MsrmntsDt
        {
            get
            {
                GetMsrmntsRebars(false);
                return m_Rebars;
            }
        }

   
        public MsrmntsRebarsIntfc(MediatorBase mediatorBase, IProjectDomainExt proj)
            : base(mediatorBase, proj)
        {
        }

        public override object IntfcExec(ProjMdtrActions actionId, object prms)
        {
            switch (actionId)
            {
                case ProjMdtrActions.CalcMsrmnts:
                    MsrmntsRebarCalculation calcR = new MsrmntsRebarCalculation(m_Proj.OperationId, m_Proj, prms as CalcMsrmntsPrms);
                    // The calculation's result is returned as its string form.
                    return calcR.Execute().ToString();
                case ProjMdtrActions.GetMsrmntsView:
                    return MsrmntsDt;
                case ProjMdtrActions.GetRebarsProjectTreeStruct:
                    return GetRebarsTree(false);
                case ProjMdtrActions.UpdateMsrmntDescr:
                    UpdateDescr(prms as UpdateMsrmntPrms);
                    // Breaking here falls through to the final return, so updating a description
                    // yields null.
                    break;
                case ProjMdtrActions.NewMsrmnt:
                    MsrmntCreatePrms nmp = prms as MsrmntCreatePrms;                    
                        return new MsrmntRebars(nmp.OperationId, nmp.Proj, nmp.MsrmntCallBack as MsrmntBase.MsrmntCallbackFunc);
                case ProjMdtrActions.CreateProjectModule:
                    CreateProjectModulePrms cmp = prms as CreateProjectModulePrms;
                    return new ProjectModuleRebars(cmp.Proj, Activatar.lncModules.Measurements);
            }
            // Any action id without a case also yields null.
            return null;
        }

        protected override void Refresh()
        {
            GetRebarsTree(true);
        }

        /// <summary>
        /// Synchronizes the state of the tree and its corresponding MsrmntRebars instance.
        /// </summary>
        private void UpdateDescr(UpdateMsrmntPrms prms)
        {
            GetRebarsTree(false).UpdateDescr<MsrmntRebarsTreeNode>(
                        GetRebarsTree(false).Nodes4View, 
                            prms.MsrmntId, prms.Descr);          
        }

        /// <summary>
        /// Retrieves a DataTable with all measurement elements.
        /// </summary>
        private void GetMsrmntsRebars(bool reload)
        {
            // The old table is freed before LoadData, so each load fills a new table that is then
            // fetched again by the DataItem name.
            if ((m_Rebars == null) | reload)
            {
                m_DataSet.FreeTable(DataItem.Msrmnts);
                m_Proj.Services.LoadData(m_Proj.OperationId, m_DataSet,
                                     new DataItem[] { DataItem.Msrmnts },
                                         new string[] { m_Proj.ProjGID.ToString() },
                                                 new object[] { new MsrmntsLoadParams() });
                m_Rebars = m_DataSet.Tables[DataItem.Msrmnts.ToString()];
            }
        }

        /// <summary>
        /// Retrieves a Tree containing all rebars loaded for the indicated parent.
        /// </summary>
        private RebarsTree GetRebarsTree(bool reload)
        {
            // On reload the same tree object is kept and reloaded, so code that already holds it
            // sees the new rows; the table is reloaded before the tree reads it.
            if ((m_RebarsTree == null)
                    | reload)
            {
                GetMsrmntsRebars(reload);
                if (m_RebarsTree == null)
                    m_RebarsTree = new RebarsTree(m_Proj);

                // A newly created tree is loaded here too, because creating it and loading it are
                // separate steps.
                m_RebarsTree.Load(0, false);
                if (m_Proj.EnableNotifications)
                    ILVSLib.Notifications.NotificationsManager.SendNotification(
                        new ProjectViewNotificationMessage(
                        ProjectViewNotificationCode.RefreshPrjViews, m_Proj.ProjGID,
                        new pncRefreshViewsInfo() { IsRebars = true }));
            }
            return m_RebarsTree;
        }

        

    }
}
