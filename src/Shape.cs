/*
 * Base shape that links a rebar element to its drawing figure and keeps a JPEG image of that
 * figure. The constructor calls the virtual UpdateElement, so a subclass's override already runs
 * while the object is being built. The base UpdateElement copies the current image to the element
 * and sends a notification that the measurement element changed. PrepareImage and
 * UpdateFigureLabel are helpers for subclasses, and GetValues, StoreValues and CalcLength are
 * empty hooks for them to override. Every change to the label freezes the document's modify events
 * and pops them again in a finally block.
 */
using System.Collections.Generic;
using ILVSLib;
using VectorDraw.Professional.vdCollections;
using bririzoLib;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdFigures;
using System.Drawing;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using System.Linq;
using ILStandardLIB;
using System;
using System.Drawing.Imaging;
using System.IO;
using bririzoMsrmntsBase;
using bririzoLibrary;
using FlexCel.Core;
using FlexCel.XlsAdapter;


namespace quabeTro
{
    public class Shape : IShape
    {
        /// <summary>
        /// The element whose image, label, length and rotation the shape keeps up to date.
        /// </summary>
        protected RebarElmnt m_RebarElmnt = null;

        public VectorDraw.Professional.vdPrimaries.vdFigure Figure
        {
            get
            {
                return m_Figure;
            }
        }

        public byte[] ShpImage
        {
            get
            {
                return m_ShpImage;
            }
        }

        protected byte[] m_ShpImage = null;
        private VectorDraw.Professional.vdPrimaries.vdFigure m_Figure = null;

        public Shape(RebarElmnt re, VectorDraw.Professional.vdPrimaries.vdFigure fig)
        {
            this.m_RebarElmnt = re;
            this.m_Figure = fig;
            // A virtual call made in the constructor: an override runs before any body of a
            // derived constructor.
            this.UpdateElement();
        }

        public virtual void UpdateElement()
        {
            // Copies whatever image is current, which is null until PrepareImage has produced one.
            m_RebarElmnt.MREShpImage = ShpImage;

            ILVSLib.Notifications.NotificationsManager.SendNotification(
                new ProjectViewNotificationMessage(
                ProjectViewNotificationCode.MsrmntElmntUpdated,
                ((IMsrmntBase)this.m_RebarElmnt.Msrmnt).MSRMNTProjGID, null));


        }

        public virtual List<ilNameValue> GetValues()
        {
            // The base returns null, not an empty list.
            return null;
        }

        public virtual void StoreValues(List<ilNameValue> prms, bool adjustSides)
        {
        }

        /// <summary>
        /// Moves a label up when an auxiliary figure overlaps it, meaning either bounding box holds
        /// the midpoint of the other. Example: an overlapping figure whose top is 10 and a label 2
        /// high give y = 11. Only the first overlapping figure counts, and the label and the rebar
        /// figure are skipped.
        /// </summary>
        private void AdjustInsertionPoint(vdInsert ins)
        {
            try
            {
                ins.Document.FreezeModifyEvents.Push(true);
                Box bb = ins.BoundingBox;
                List<VectorDraw.Professional.vdPrimaries.vdFigure> auxFigs = m_RebarElmnt.GetAuxiliaryFigs(this.Figure);
                foreach (var auxFig in auxFigs)
                {
                    if (auxFig != ins && auxFig != this.Figure)
                    {
                        if (bb.PointInBox(auxFig.BoundingBox.MidPoint) || (auxFig.BoundingBox.PointInBox(bb.MidPoint)))
                        {
                            double y = auxFig.BoundingBox.Top + bb.Height / 2;
                            ins.InsertionPoint = new gPoint(ins.InsertionPoint.x, y);
                            ins.UpdateEx();
                            break;
                        }
                    }
                }
            }
            finally
            {
                ins.Document.FreezeModifyEvents.Pop();
            }
        }

        protected void UpdateFigureLabel()
        {
            if (this.Figure != null)
            {
                try
                {
                    this.Figure.Document.FreezeModifyEvents.Push(true);
                    // A new label insert is placed at the middle of the figure's bounding box and
                    // tagged by XProps with the element id, the label flag and the figure it
                    // labels.
                    var ins = new vdInsert();
                    ins.SetUnRegisterDocument(this.Figure.Document);
                    ins.setDocumentDefaults();
                    ins.Block = LabelBlock();
                    ins.InsertionPoint = new gPoint(this.Figure.BoundingBox.MidPoint);
                    // Scale = label scale setting × coefficient from metres to the drawing unit,
                    // rounded to 6 decimals. Example: a setting of 0.5 and a coefficient of 1000
                    // give 500.
                    ins.Xscale = System.Math.Round(ilAppSettings.AppSettings.RebarElmntLabelScale*UnitsLIB.UnitToUnitCoef(bririzoServices.BririzoAppServices.Lib.UnitAliases, "m", Figure.Document.DrngUnit(m_RebarElmnt.Proj)), 6); 
                    ins.Yscale = ins.Xscale;
                    ins.Zscale = 1;

                    ins.PenColor.ByLayer = true;
                    ins.Rotation = 0;
                    ins.Layer = this.Figure.Layer;
                    ins.CreateDefaultAttributes();
                    ins.SetXProp("MREId", m_RebarElmnt.MREId);
                    ins.SetXProp("IsLabel", 1);
                    ins.SetMsrmntXProp(MsrmntXPropsEnum.LabelFigId, Figure.LrFigId(), null);
                    ins.AssignAttribute("No", m_RebarElmnt.MRECode);
                    // The label is added to the active layout before AdjustInsertionPoint looks at
                    // its bounding box.
                    this.Figure.Document.ActiveLayOut.Entities.AddItem(ins);
                    AdjustInsertionPoint(ins);
                    ins.UpdateEx();
                }
                finally
                {
                    this.Figure.Document.FreezeModifyEvents.Pop();
                }
            }
        }

        /// <summary>
        /// The FigureLabel block is read from the Shapes folder only when the document doesn't
        /// already hold it; later calls reuse that block.
        /// </summary>
        private vdBlock LabelBlock()
        {
            if (this.Figure == null) return null;
            string blkName = "FigureLabel";
            vdBlock blk = this.Figure.Document.Blocks.FindName(blkName);
            if (blk == null)
                blk = this.Figure.Document.Blocks.AddFromFile(
                    string.Format(ILStandardLIB.ilStandardLIB.ApplicationFolder + "\\Shapes\\{0}.dwg", blkName), true);
            return blk;
        }

        protected void PrepareImage()
        {
            // A GUID in the block name makes each temporary block name unique.
            vdInsert ins = REShapeUtils.GetRebarElmntFigBlock(m_RebarElmnt.Proj, m_RebarElmnt.MREId, Figure,
                m_RebarElmnt.MRELibShapeId, m_RebarElmnt.MRETblLibShapeId,
                "alcTempShape_" + System.Guid.NewGuid().ToString(), m_RebarElmnt.MRERotation) as vdInsert;

            ins = REShapeUtils.MoveToDoc(ins);

            string imgName = "img_" + System.Guid.NewGuid().ToString();
            // It must be like this, do not try to convert it otherwise
            double distBoundBox = ins.BoundingBox.Height * .05;
            Box bb = new Box(new gPoint(ins.BoundingBox.Left - distBoundBox, ins.BoundingBox.Bottom - distBoundBox),
                                new gPoint(ins.BoundingBox.Right + distBoundBox, ins.BoundingBox.Top + distBoundBox));


            vdImageDef imgDef = ins.Document.GetRegionImageDefinitionFromVector(null, imgName, bb, 0, 50);
            // If no image definition comes back, ShpImage keeps its earlier bytes.
            if (imgDef != null)
            {
                MemoryStream ms = new MemoryStream();
                imgDef.Image.Save(ms, ImageFormat.Jpeg);
                ms.Position = 0;
                m_ShpImage = ms.ToArray();

                // The image definition is marked deleted once its bytes are copied.
                imgDef.Deleted = true;
            }
        }

        public virtual void CalcLength()
        {
        }
    }
}
