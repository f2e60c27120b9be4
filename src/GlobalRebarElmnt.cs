/*
 * Keeps a single rebar element that is currently being edited, and keeps it in step with the
 * drawing and the project tree. New and Load first save any element already held, then load the
 * rebars measurement and either add a new element or load an existing one, and send a notification
 * that focuses its tree node. UpdateFig_OnAfterModify works from the figure's MREId back to its
 * measurement through the rebars tree. If a different element is loaded, it reloads. It then
 * updates the element from the figure while modify events are frozen, and saves afterwards.
 */
using System;
using System.Linq;
using bririzoLib;
using bririzoMsrmntsBase;
using quabeTro;
using HostServices;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.ComponentOthers;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdObjects;
using ILVSLib;
using ILVSLib.Notifications;
using System.Data;

namespace quabeTro
{
    public class GlobalRebarElmnt
    {
        RebarElmnt m_RebarElmnt;
        /// <summary>
        /// The element is created on first access, so this property never returns null.
        /// </summary>
        public RebarElmnt RbrElmnt
        {
            get
            {
                if (m_RebarElmnt == null) m_RebarElmnt = new RebarElmnt();
                return m_RebarElmnt;
            }
        }

        public GlobalRebarElmnt()
        {

        }

        /// <summary>
        /// Both outputs are reset to Guid.Empty first, and they stay empty when the figure has no
        /// MREId or no tree node has that id. The measurement id is the parent of the matching
        /// node.
        /// </summary>
        void GetFromFig(IProjectDomainExt proj, vdFigure fig, ref Guid msrmntId, ref Guid reId)
        {
            msrmntId = Guid.Empty;
            reId = Guid.Empty;
                     
            string reIdStr = fig.GetXPropStr("MREId");
            if(string.IsNullOrEmpty(reIdStr)) return;

            // The id string is parsed inside the filter for each node, so a value that is not a
            // GUID throws here.
            var res = MsrmntsRebarsIntfc.RebarsTree(proj).Nodes4View.Where(s => s.Id == new Guid(reIdStr));
            if (res.Count() > 0)
            {
                msrmntId = res.First().ParentId;
                reId = new Guid(reIdStr);
            }
        }

        public Guid New(Guid operationId, IProjectDomainExt proj, Guid msrmntId, VectorDraw.Professional.vdObjects.vdDocument doc)
        {
            // Saves the element held before, without focusing it, before Add takes in the new
            // measurement.
            Save(false);

            // The as cast gives null if the loaded measurement is not a MsrmntRebars.
            MsrmntRebars msrmnt = bririzoMsrmntsBase.MsrmntBase.LoadMeasurement(operationId, proj, msrmntId, MsrmntClassType.MsrmntRebars, doc) as MsrmntRebars;
            Guid nodeId = RbrElmnt.Add(msrmnt);

            ProjectViewNotificationMessage pnm = new ProjectViewNotificationMessage(ProjectViewNotificationCode.FocusTreeNodeTo, RbrElmnt.Msrmnt.MSRMNTProjGID, new pncFocusNodeInfo() { FocusToNodeId = nodeId });
            NotificationsManager.SendNotification(pnm);

            return nodeId;
        }

        public void Load(Guid operationId, IProjectDomainExt proj, Guid msrmntId, Guid reId, VectorDraw.Professional.vdObjects.vdDocument doc, bool focusNode, bool saveExisting)
        {
            if (saveExisting) Save(false);

            //load measurement
            RbrElmnt.Msrmnt = bririzoMsrmntsBase.MsrmntBase.LoadMeasurement(operationId, proj, msrmntId, MsrmntClassType.MsrmntRebars, doc) as MsrmntRebars;
            //Load type
            RbrElmnt.Load(reId);

            if (focusNode)
            {
                ProjectViewNotificationMessage pnm = new ProjectViewNotificationMessage(ProjectViewNotificationCode.FocusTreeNodeTo, RbrElmnt.Msrmnt.MSRMNTProjGID, new pncFocusNodeInfo() { FocusToNodeId = reId });
                NotificationsManager.SendNotification(pnm);
            }
        }

        public void Save(bool focusNode)
        {
            // Save(true) returns whether anything was saved, and focusing happens only in that
            // case.
            if (RbrElmnt.Save(true)) //saved
            {
                if (focusNode && RbrElmnt.Enabled) //element was saved and is fully loaded
                {
                    ProjectViewNotificationMessage pnm = new ProjectViewNotificationMessage(ProjectViewNotificationCode.FocusTreeNodeTo, RbrElmnt.Msrmnt.MSRMNTProjGID, new pncFocusNodeInfo() { FocusToNodeId = RbrElmnt.MREId });
                    NotificationsManager.SendNotification(pnm);
                }        
            }
        }

        public void UpdateFig_OnAfterModify(IProjectDomainExt proj, vdFigure fig, string propertyname, IAction action, ActionsList actionsList, bool createActionIfNull)
        {
            // Figures without an MREId return before the freeze, so the finally block never pops a
            // freeze that was not pushed.
            if (string.IsNullOrEmpty(fig.GetXPropStr("MREId"))) return;

            bool saveNeeded = false;
            try
            {
                // This push is matched by the Pop in finally, which also runs on the early return
                // below.
                fig.Document.FreezeModifyEvents.Push(true);

                Guid msrmntId = Guid.Empty;
                Guid reId = Guid.Empty;
                GetFromFig(proj, fig, ref msrmntId, ref reId);
                if (msrmntId == Guid.Empty) return;

                //check if this measurement is the loaded one
                if (reId != RbrElmnt.MREId || RbrElmnt.Msrmnt == null || RbrElmnt.Msrmnt.MSRMNTLayer == null) Load(proj.OperationId, proj, msrmntId, reId, fig.Document, true, true);

                // A missing or non-numeric MREFigType gives 0, so that figure is neither updated
                // nor saved.
                int figId = ilLIB.ToInt(fig.GetXPropStr("MREFigType"), 0);
                if (figId > 0)
                {
                    saveNeeded = true;
                    // saveNeeded is already true here, so the finally block still saves after this
                    // throw.
                    if (string.Compare(propertyname, "Delete", true) == 0) ilLIB.ThrowExceptionSNH("No deletion allowed");

                    fig.Invalidate();

                    RbrElmnt.UpdateFigure(fig, figId);
                    fig.Update();
                }
            }
            finally
            {
                fig.Document.FreezeModifyEvents.Pop();

                // The save runs after Pop, so it happens with modify events no longer frozen.
                if (saveNeeded) RbrElmnt.Save(true, action, createActionIfNull);
            }
        }
    }
}
