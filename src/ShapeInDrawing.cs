/*
 * Shape drawn straight into the drawing as a polyline, or as an insert whose block holds a
 * polyline. Its length is the sum of its segment lengths. When a polyline has to be taken from a
 * block, it is deleted after it is measured. StoreValues writes new side lengths, sets the
 * element's rotation and then runs UpdateElement, which redraws the dimensions and rebuilds the
 * image, label and length.
 */
using System.Collections.Generic;
using VectorDraw.Professional.vdFigures;
using bririzoLib;
using ILVSLib;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdPrimaries;
using System.Drawing;
using ILStandardLIB;
using System.Linq;
using bririzoMsrmntsBase;
using HostServices;

namespace quabeTro
{
    public class ShapeInDrawing : Shape
    {
        public ShapeInDrawing(RebarElmnt re, vdFigure fig) : base(re, fig) { }

        public override void CalcLength()
        {
            // Reset first, so the early return below leaves a length of 0 and an empty analysis.
            m_RebarElmnt.MRELength = 0;
            m_RebarElmnt.MRELengthAnalysis = "";
            string lenAnalysis = "";

            vdPolyline pl = Figure as vdPolyline;
            if (pl == null)
                pl = REShapeUtils.GetPolylineFromBlock(Figure as vdInsert);
            if (pl == null) return;

            double length = 0;
            // Example: segments of 1.2, 0.8 and 1.2 give a length of 3.2, and an analysis of the
            // three Num2Calc texts joined by "+".
            double[] lens = REShapeUtils.GetSegmentLengths(pl, m_RebarElmnt.DecimalsNo);
            if (lens != null)
            {
                for (int i = 0; i < lens.Length; i++)
                {
                    length += lens[i];
                    lenAnalysis += (lenAnalysis == "" ? "" : "+") + string.Format("{0}", ilLIB.Num2Calc(lens[i].ToString()));
                }
            }

            // The polyline taken from a block is a temporary one
            if (Figure is vdInsert)
            {
                pl.Delete();
                Figure.Document.ClearEraseItems();
            }

            // Rounding is done once, on the sum.
            m_RebarElmnt.MRELength = System.Math.Round(length, m_RebarElmnt.DecimalsNo);
            m_RebarElmnt.MRELengthAnalysis = lenAnalysis;
        }

        public override void UpdateElement()
        {
            if (Figure == null) return;

            // Dimensions (of a polyline figure; a block's figures are only cleared) and the image are
            // refreshed before the label and length; base.UpdateElement then sends the image that was
            // just built.
            if (Figure is vdPolyline) REShapeUtils.DrawFigureDimensions(null, m_RebarElmnt.Proj, m_RebarElmnt.MREId, Figure as vdPolyline,
                REShapeUtils.GetSegmentLengths(Figure as vdPolyline, m_RebarElmnt.DecimalsNo), 0, false, Color.Red);
            else REShapeUtils.ClearFigure(Figure, false);
            PrepareImage();
            UpdateFigureLabel();
            CalcLength();
            base.UpdateElement();
        }

        public override List<ilNameValue> GetValues()
        {
            List<ilNameValue> res = new List<ilNameValue>();
            
                // A block's polyline is a temporary one, deleted once it is measured, as in CalcLength.
                vdPolyline pl = Figure as vdPolyline ?? REShapeUtils.GetPolylineFromBlock(Figure as vdInsert);
                double[] vals = REShapeUtils.GetSegmentLengths(pl, m_RebarElmnt.DecimalsNo);
                if (Figure is vdInsert && pl != null)
                {
                    pl.Delete();
                    Figure.Document.ClearEraseItems();
                }
                // Names are 1-based segment positions: "1", "2" and so on.
                if (vals != null)
                for (int i = 0; i < vals.Length; i++)
                    res.Add(new ilNameValue()
                    {
                        Name = (i + 1).ToString(),
                        Value = vals[i]
                    });
            
            return res;
        }

        public override void StoreValues(List<ilNameValue> vals, bool adjustSides)
        {
            // Only a polyline figure takes new values; for an insert figure nothing is stored or
            // updated.
            vdPolyline pl = Figure as vdPolyline;            
                
            if (pl != null)
            {
                double[] vv = new double[vals.Count];
                string lens = "";
                for (int i = 0; i < vals.Count; i++)
                {
                    vv[i] = vals[i].Value;
                    // The lengths are joined by ";" for the XProp text.
                    lens += (lens == "" ? "" : ";") + ilLIB.Num2Calc(vv[i].ToString());
                }
                if (adjustSides)
                {
                    pl.DeleteXProp("SideLengths");
                    pl.SetSideLengths(vv);
                }
                else
                    pl.SetXProp("SideLengths", lens); // Setting up the lenght of the sides of the polyline

                // The rotation is set before UpdateElement so the redraw uses it.
                m_RebarElmnt.SetRotation(pl);
                UpdateElement();
            }
        }
    }
}
