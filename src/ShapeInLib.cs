/*
 * Library shape: an insert whose block holds polylines, with text labels related to them, and
 * whose size comes from named parameters and formulae. BuildImage writes each parameter's value
 * into its related label, moves that label to the middle of the matching segment, deletes
 * rectangles and then renders the image. StoreValues copies new parameter values, updates the
 * block's side lengths and rotation, and runs UpdateElement. CalcFormulae evaluates every formula
 * against all parameters; the length formula gives the length, and its text with codes replaced by
 * numbers gives the analysis. GetLibShape renders the library block in a separate temporary
 * document.
 */
using System.Collections.Generic;
using ILVSLib;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;
using bririzoLibrary;
using HostServices;
using System.Drawing;
using VectorDraw.Professional.vdObjects;
using bririzoLib;
using VectorDraw.Geometry;
using System.IO;
using System.Drawing.Imaging;
using System;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.Components;
using System.Linq;
using ILStandardLIB;
using VectorDraw.Professional.vdCollections;
using System.Data;
using bririzoMsrmntsBase;
using EvalExp;

namespace quabeTro
{
    public class ShapeInLib : Shape
    {
        public ShapeInLib(RebarElmnt re, vdFigure fig) : base(re, fig) { }

        private void BuildImage()
        {
            // The figure must be an insert; its block's polylines and texts are edited in place.
            vdBlock e = (Figure as vdInsert).Block;
            DocRelationships docRels = DocRelationships.Load(e);
            foreach (vdFigure fig in e.Entities)
                if (fig as vdPolyline != null)
                {
                    vdPolyline poly = fig as vdPolyline;
                    FigRelationships figRels = docRels.FigRelationships(fig.alcId(false));
                    if (figRels != null)
                        foreach (FigRelationship rel in figRels.FigRels)
                        {
                            vdText refFig = e.GetFigureByAlcId(rel.FigHandleId) as vdText;
                            if (refFig != null)
                            {
                                bool Handled = false;

                                // The segment that holds the point closest to the text is the one
                                // the text is placed on; only the first such segment is used.
                                gPoint uPt = poly.getClosestPointTo(refFig.InsertionPoint);
                                for (int i = 0; i < poly.VertexList.Count - 1; i++)
                                {
                                    VectorDraw.Professional.vdFigures.vdCurve c = poly.GetFigureAtSegmentIndex(i);
                                    if (c != null)
                                        if (c.PointOnCurve(uPt, false))
                                        {
                                            Matrix m = poly.ECSMatrix.GetInvertion();

                                            // uPt is cleared so GetMidPosition can fill it through
                                            // ref with the segment's middle; its return value is
                                            // the text's angle.
                                            uPt = null;
                                            double ang = alcDrawingExt.GetMidPosition(poly.VertexList[i], poly.VertexList[i + 1],
                                                ref uPt, true, poly.IsClockwise(), m);

                                            string txt = refFig.TextString;
                                            // The code is the text up to "=". Example: "A=250"
                                            // gives "A".
                                            string pCode = ILStandardLIB.ilStandardLIB.StrUpToToken(ref txt, "=");


                                            foreach (MsrmntParam mP in m_RebarElmnt.ShpInMsrmntParams)
                                                if (mP.Code == pCode)
                                                {
                                                    // The label then shows only the formatted value,
                                                    // centred and sitting on the segment's middle.
                                                    refFig.TextString = string.Format("{0}", ilLIB.Num2View(mP.Value.ToStr()));
                                                    refFig.InsertionPoint = uPt;
                                                    refFig.Rotation = ang;
                                                    refFig.HorJustify = VdConstHorJust.vdTextAlignCenter;
                                                    refFig.VerJustify = VdConstVerJust.vdTextAlignBottom;
                                                    refFig.Update();

                                                    Handled = true;
                                                    break;
                                                }
                                        }
                                    // Stops scanning segments once the text is placed; the loop
                                    // goes on to the next relation.
                                    if (Handled) break;
                                }

                            }
                        }
                }
                else
                    if (fig as vdRect != null)
                        fig.Delete();
            e.Update();
            PrepareImage();
        }

        public override List<ilNameValue> GetValues()
        {
            List<ilNameValue> res = new List<ilNameValue>();
            foreach (MsrmntParam elem in m_RebarElmnt.ShpInMsrmntParams)
                res.Add(new ilNameValue()
                {
                    Name = elem.Code,
                    Value = elem.Value
                });

            // Sorted by code as strings. Example: "10" comes before "2".
            List<ilNameValue> orderedRes = res.OrderBy(o => o.Name).ToList();
            return orderedRes;
        }

        public override void StoreValues(List<ilNameValue> prms, bool adjustSides)
        {
            // Each parameter takes the first value whose name matches its code. Parameters without
            // a match keep their value, and names that match no parameter are ignored.
            foreach (MsrmntParam mP in m_RebarElmnt.ShpInMsrmntParams)
            {
                foreach (ilNameValue prm in prms)
                    if (mP.Code == prm.Name)
                    {
                        mP.Value = prm.Value;
                        break;
                    }
            }

            vdBlock block = (Figure as vdInsert).Block;

            // GetValues is called after the copy, so the side lengths use the new values in sorted
            // order.
            REShapeUtils.UpdateSideLengths(block, GetValues(), adjustSides);
            m_RebarElmnt.SetRotation(Figure);
            UpdateElement();
        }

        public override void CalcLength()
        {
            string lenFormula = "";
            m_RebarElmnt.MRELength = CalcFormulae(true, ref lenFormula, m_RebarElmnt.DecimalsNo);
            m_RebarElmnt.MRELengthAnalysis = lenFormula; 
        }

        public override void UpdateElement()
        {
            if (Figure == null) return;

            REShapeUtils.ClearFigure(Figure, false);
            BuildImage();
            UpdateFigureLabel();
            CalcLength();
            base.UpdateElement();
        }

        private double CalcFormulae(bool calcAnalysis, ref string lenFormula, int decimalsNo)
        {
            // With no formulae the length is 0 and lenFormula is left as the caller passed it.
            if (m_RebarElmnt.ShpInMsrmntFormulae.Count == 0) return 0.0;

            double Length = 0.0;


            List<string> scriptCode = new List<string>();
            // One assignment line per parameter, "Code:=value".
            foreach (MsrmntParam mP in m_RebarElmnt.ShpInMsrmntParams)
                scriptCode.Add(string.Format("{0}:={1}", mP.Code, ilLIB.Num2Calc(mP.Value.ToString())));



            lenFormula = "";
            // The last slot is replaced by each formula in turn, and the whole script is run again
            // each time, so the result of its last line is the formula's value. Example: A=2, B=3
            // and "A+B" give 5.
            scriptCode.Add("");

            foreach (MsrmntFormula formula in m_RebarElmnt.ShpInMsrmntFormulae)
            {
                scriptCode[scriptCode.Count - 1] = ilLIB.Func2Calc(formula.Formula);
                Expression mXpr = null;
                object rslt = null;
                for (int i = 0; i < scriptCode.Count; i++)
                {
                    mXpr = new Expression(scriptCode[i], i == 0, false); // We can use an expression without variables

                    // A failing line leaves no result, so the formula gets 0 and not the value
                    // of an earlier assignment.
                    if (mXpr.Errors.Count > 0)
                    {
                        rslt = null;
                        break;
                    }

                    rslt = mXpr.Eval();
                    if (mXpr.Errors.Count > 0)
                    {
                        rslt = null;
                        break;
                    }

                }
                if (rslt != null)
                {
                    formula.Value = Convert.ToDouble(rslt);
                    // An infinite result is stored as -9999.
                    if (double.IsInfinity(formula.Value)) formula.Value = -9999;
                }
                else
                    formula.Value = 0;
                // The formula with the length code sets Length and the analysis text; if several
                // have that code, the last one wins.
                if (formula.Code == LibData.ShapeFormulaLenCode)
                {
                    Length = formula.Value;
                    lenFormula = ilLIB.Func2Calc(formula.Formula);
                }
            }

            // We take away the parameters that form part of the lengths and we replace them by their number
            var ordPsb = m_RebarElmnt.ShpInMsrmntParams.OrderByDescending(o => o.Code.Length);

            // Longer codes are replaced first, so with codes "A" and "AB" the text "AB" isn't
            // partly changed by "A".
            foreach (MsrmntParam mP in ordPsb)
                if (lenFormula.IndexOf(mP.Code, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    string v = ilLIB.Num2Calc(mP.Value.ToString());
                    lenFormula = lenFormula.Replace(mP.Code, v);
                }
            

            // Only the returned length is rounded; the formula values keep full precision.
            return System.Math.Round(Length, decimalsNo);            
        }

        public Image GetLibShape() // For the visualization
        {
            // The block name is the library prefix followed by the shape id; if no such block is
            // in the figure's document, the result is null.
            string blkName = LibShape.LibShpLeading + m_RebarElmnt.MRELibShapeId.ToString();
            vdBlock blk = Figure.Document.Blocks.FindName(blkName);
            if (blk == null) return null;
            const double scaleFactor = 1;
            // A temporary insert at the origin with scale 1; it is deleted in finally even when
            // rendering throws.
            vdInsert insert = new vdInsert(
                                 Figure.Document,
                                 blk,
                                 new gPoint(0, 0, 0),
                                 0,
                                 scaleFactor,
                                 scaleFactor,
                                 scaleFactor);

            try
            {
                // A new document with a white background receives the insert through
                // MergeSelection, so the image doesn't show the drawing's own content.
                vdDocument TempDoc = new vdDocumentComponent().Document;
                TempDoc.Palette.Background = Color.White;

                vdSelection slt =
                    new vdSelection("temp");
                slt.SetUnRegisterDocument(TempDoc);
                slt.Add(insert);
                TempDoc.MergeSelection(slt);

                vdBlock block = TempDoc.Blocks.FindName(blk.Name);

                // We draw all entities in black
                foreach (vdFigure vdf in block.Entities)
                    vdf.PenColor = new vdColor(Color.Black);

                // We create an image
                Box bx = new Box(TempDoc.ActiveLayOut.Entities.GetBoundingBox(true, true));
                string imgName = "img_" + System.Guid.NewGuid().ToString();
                // It must be like this, do not try to convert it otherwise
                vdImageDef imgDef = TempDoc.GetRegionImageDefinitionFromVector(null, imgName, bx, 0, 200);
                MemoryStream ms = new MemoryStream();
                imgDef.Image.Save(ms, ImageFormat.Jpeg);
                ms.Position = 0;
                // Returns the image object of the definition and not the saved stream.
                return imgDef.Image.Image;
            }
            finally
            {
                insert.Delete();
                Figure.Document.ClearEraseItems();
            }
        }
    }
}
