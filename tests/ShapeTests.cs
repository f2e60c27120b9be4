/*
 * Drives rebar elements through TestHost the way the host would, then checks what the module
 * produced. Each test draws polylines, builds library inserts or places marks, and assigns them to
 * the element as shape, allotment or marking figures. It then reads the element's length,
 * analysis, rotation and image, along with the sheet's dimension texts, labels and marks and the
 * rows saved to the store. The helpers pick the sheet's live figures by the extended properties
 * the module writes (ParentFigId, IsLabel, MREFigType). Each test builds a fresh TestHost and
 * calls h.New() before assigning any figure, because assignments go to the current element.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using bririzoLib;
using bririzoLibrary;
using bririzoServices;
using HostServices;
using ILVSLib;
using ILVSLib.Notifications;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace quabeTro.Tests
{
    /// <summary>Shapes and figures of a rebar element (jobs 4 to 9), called as the host calls them.</summary>
    public class ShapeTests
    {
        // A U-bar in the library's drawing format: texts A, B, A tied to the polyline's three sides.
        const string LibFigure = "docx DocRelationships=P1,TA,0;P1,TB,1;P1,TC,2\n" +
            "pline id=P1 0,0.3 0,0 1,0 1,0.3\n" +
            "text id=TA 0,0.15 0.1 x:ShapeParam=A | A=10\n" +
            "text id=TB 0.5,0 0.1 x:ShapeParam=B | B=10\n" +
            "text id=TC 1,0.15 0.1 x:ShapeParam=A | A=10\n";

        /// <summary>
        /// Deleted figures stay in the entity list, so every helper below starts from this filter
        /// to count only live ones.
        /// </summary>
        static List<vdFigure> Figs(TestHost h) => h.Sheet.Doc.Model.Entities.Where(f => !f.Deleted).ToList();

        /// <summary>
        /// Dimension texts of one figure: texts whose ParentFigId matches the figure's id and that
        /// lie on the measurement's layer. They are returned in entity order, which the tests
        /// compare against side order.
        /// </summary>
        static List<string> Dims(TestHost h, vdFigure parent) => Figs(h).OfType<vdText>()
            .Where(t => t.GetXPropStr("ParentFigId") == parent.LrFigId().ToString() && t.Layer == h.Msrmnt.MSRMNTLayer)
            .Select(t => t.TextString).ToList();

        /// <summary>
        /// Labels are told apart from other inserts only by their IsLabel property being "1".
        /// </summary>
        static List<vdInsert> Labels(TestHost h) => Figs(h).OfType<vdInsert>().Where(i => i.GetXPropStr("IsLabel") == "1").ToList();

        /// <summary>
        /// Marking figures carry MREFigType "3"; shapes are "1" in TreeTests.
        /// </summary>
        static List<vdInsert> Marks(TestHost h) => Figs(h).OfType<vdInsert>().Where(i => i.GetXPropStr("MREFigType") == "3").ToList();

        /// <summary>
        /// Reads the saved row rather than the element, so assertions on it prove a save happened;
        /// with no saved row the [0] index throws.
        /// </summary>
        static DataRow Stored(TestHost h, Guid reId) => h.Proj.Services.Table(DataItem.MSRMNTREBARELEMENT).Select("MREId = '" + reId + "'")[0];

        /// <summary>
        /// Takes alternating name and value arguments, e.g. Vals("A", 0.5) gives one pair A = 0.5,
        /// with the value converted to double.
        /// </summary>
        static List<ilNameValue> Vals(params object[] nv)
        {
            var r = new List<ilNameValue>();
            for (int i = 0; i < nv.Length; i += 2) r.Add(new ilNameValue { Name = (string)nv[i], Value = Convert.ToDouble(nv[i + 1]) });
            return r;
        }

        // The library shape (row and LibShape) and an insert of its own block on the sheet, as the host places it.
        static vdInsert LibInsert(TestHost h, out LibShape ls, string lenFormula = "2*A+B+AB", string figure = LibFigure)
        {
            // Parameters A=0.3, B=1 and AB=2 make the default length formula 2*0.3+1+2 = 3.6.
            // Formula X = A*3 gives 0.9.
            ls = new LibShape { ShpId = Guid.NewGuid() };
            ls.Parameters.Add(new LibShapeParameter { Code = "A", Value = 0.3 });
            ls.Parameters.Add(new LibShapeParameter { Code = "B", Value = 1 });
            ls.Parameters.Add(new LibShapeParameter { Code = "AB", Value = 2 });
            ls.Formulae.Add(new LibShapeFormula { Code = "X", Formula = "A*3" });
            ls.Formulae.Add(new LibShapeFormula { Code = LibData.ShapeFormulaLenCode, Formula = lenFormula });
            // The library row holds the figure text as UTF-8 bytes, the form GetLibShapeBlock
            // reads a shape's drawing from.
            DataRow row = BririzoAppServices.Lib.Shapes.Rows.Add(ls.ShpId, Encoding.UTF8.GetBytes(figure));
            // The block gets a fresh Shp_ name on each call, so it differs from the library block
            // named LibShpLeading plus ShpId that ShapeFromLib later looks for.
            var blk = REShapeUtils.GetLibShapeBlock(h.Sheet.Doc, null, "Shp_" + Guid.NewGuid(), row, true);
            // Inserted at (5,5), unrotated, at scale 1, so the block's side lengths are also the
            // measured ones.
            var ins = new vdInsert(h.Sheet.Doc, blk, new gPoint(5, 5), 0, 1, 1, 1);
            h.Sheet.Doc.Model.Entities.AddItem(ins);
            return ins;
        }

        // Marks placed by the user: inserts of a marking-figure block on the measurement's layer.
        static List<vdInsert> PlaceMarks(TestHost h, int n)
        {
            var marks = new List<vdInsert>();
            for (int i = 0; i < n; i++)
            {
                // GetBlock4Mark returns the Cross block for size 0.1 and hands back the x and y
                // scale the insert must use to reach that size.
                var b = h.Sheet.Doc.GetBlock4Mark(h.Proj, "Cross", 0.1, out double sx, out double sy);
                // Marks sit one unit apart along y = 2 and go on the measurement's layer, which is
                // where SetMarkingFigures is given them from.
                var m = new vdInsert(h.Sheet.Doc, b, new gPoint(i, 2), 0, sx, sy, 1) { Layer = h.Msrmnt.MSRMNTLayer };
                h.Sheet.Doc.Model.Entities.AddItem(m);
                marks.Add(m);
            }
            return marks;
        }

        [Fact]
        public void DrawnShapeGivesLengthDimensionsLabelImageAndRotation()
        {
            var h = new TestHost();
            var re = h.New();
            // Tall U-bar, 1.2 high and 0.35 wide, with sides 1.2, 0.35 and 1.2.
            var pl = h.Draw(0, 0, 0, 1.2, 0.35, 1.2, 0.35, 0);
            re.AssignFigure(pl, RebarElmnt.FigTypeShp, Guid.Empty);
            h.Glbl.Save(true);

            // Sum of the rounded sides: 1.2 + 0.35 + 1.2 = 2.75. Rotation 90 is expected because
            // the shape is far taller than wide.
            Assert.Equal(2.75, re.MRELength, 9);
            Assert.Equal("1.2+0.35+1.2", re.MRELengthAnalysis);
            Assert.Equal(90, re.MRERotation);
            // Only the image's first two bytes are compared, enough to show an image was written
            // without fixing its content.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, re.MREShpImage.Take(2));
            // Each update replaces the texts and the label instead of adding more.
            Assert.Equal(new[] { "1.2", "0.35", "1.2" }, Dims(h, pl));
            // The first element of the sheet gets code R1, and its label shows it in the No
            // attribute.
            Assert.Equal("R1", Assert.Single(Labels(h)).Attributes.FindName("No").ValueString);
            Assert.Equal(2.75, (double)Stored(h, re.MREId)["MRELength"], 9);
        }

        [Theory]
        [InlineData(1, new double[] { 0, 0, 1.244, 0, 1.244, 1.244 }, 2.4, "1.2+1.2", 0)]
        [InlineData(2, new double[] { 0, 0, 1.244, 0, 1.244, 1.244 }, 2.48, "1.24+1.24", 0)]
        [InlineData(2, new double[] { 0, 0, 0, 3, 1, 3 }, 4, "3+1", 90)]
        [InlineData(2, new double[] { 0, 0, 0, 2.9, 1, 2.9 }, 3.9, "2.9+1", 0)]
        public void DrawnShapeRoundsEachSideAndTurnsTallShapes(int decimals, double[] xy, double len, string analysis, int rotation)
        {
            // decimalsNo sets the sheet's precision. Each side is rounded before summing: with 1
            // decimal, 1.244 becomes 1.2 and the length is 2.4; with 2 decimals it is 1.24 and
            // 2.48.
            var h = new TestHost(decimals);
            var re = h.New();
            re.AssignFigure(h.Draw(xy), RebarElmnt.FigTypeShp, Guid.Empty);
            Assert.Equal(len, re.MRELength, 9);
            Assert.Equal(analysis, re.MRELengthAnalysis);
            // By the data, a shape 3 high and 1 wide is turned 90 degrees, while one 2.9 high and
            // 1 wide is not.
            Assert.Equal(rotation, re.MRERotation);
        }

        [Fact]
        public void LabelMovesClearOfAnOverlappedFigureAndFollowsTheCode()
        {
            var h = new TestHost();
            var re = h.New();
            // A single straight bar 2 long gives exactly one side text, which Single() relies on.
            var pl = h.Draw(0, 0, 2, 0);
            re.AssignFigure(pl, RebarElmnt.FigTypeShp, Guid.Empty);
            var text = Figs(h).OfType<vdText>().Single();
            var label = Assert.Single(Labels(h));
            // Placed at the bar's middle it would cover the side's text; it sits above it instead.
            Assert.False(label.BoundingBox.PointInBox(text.BoundingBox.MidPoint));
            Assert.True(label.InsertionPoint.y > text.BoundingBox.Top);
            // Setting the code alone rewrites the existing label; Single() shows no second label
            // was added.
            re.MRECode = "B7";
            Assert.Equal("B7", Assert.Single(Labels(h)).Attributes.FindName("No").ValueString);
        }

        [Fact]
        public void SideLengthsSetByHandWinOrReshapeThePolyline()
        {
            var h = new TestHost();
            var re = h.New();
            var pl = h.Draw(0, 0, 0, 1.2, 0.35, 1.2, 0.35, 0);
            re.AssignFigure(pl, RebarElmnt.FigTypeShp, Guid.Empty);
            var sh = (Shape)re.GetShape();
            // A drawn shape offers one value per side, named by its position from "1".
            Assert.Equal(new[] { "1", "2", "3" }, sh.GetValues().Select(v => v.Name));

            // With false the typed lengths win but the polyline keeps its geometry: sides stay
            // 1.2, 0.35, 1.2 while length and texts use 1.5 + 0.4 + 1.5 = 3.4.
            sh.StoreValues(Vals("1", 1.5, "2", 0.4, "3", 1.5), false);
            Assert.Equal(new[] { 1.2, 0.35, 1.2 }, pl.GetSideLengths().Select(l => Math.Round(l, 9)));
            Assert.Equal(3.4, re.MRELength, 9);
            Assert.Equal("1.5+0.4+1.5", re.MRELengthAnalysis);
            Assert.Equal(new[] { "1.5", "0.4", "1.5" }, Dims(h, pl));

            // With true the polyline itself is reshaped to the typed sides, and the length 1 + 0.5
            // + 1 = 2.5 again comes from geometry.
            sh.StoreValues(Vals("1", 1, "2", 0.5, "3", 1), true);
            Assert.Equal(new[] { 1, 0.5, 1 }, pl.GetSideLengths().Select(l => Math.Round(l, 9)));
            // After a reshape the SideLengths property is empty, so no typed value is kept beside
            // the geometry.
            Assert.Equal("", pl.GetXPropStr("SideLengths"));
            Assert.Equal(2.5, re.MRELength, 9);
            Assert.Equal(new[] { "1", "0.5", "1" }, Dims(h, pl));
        }

        [Fact]
        public void LibraryShapeTakesItsLengthFromTheFormulaeAndFollowsItsParameters()
        {
            var h = new TestHost();
            var re = h.New();
            var ins = LibInsert(h, out LibShape ls);
            // ShapeFromLib binds the library shape to the element and takes its parameters and
            // formulae into the measurement.
            re.ShapeFromLib(ls, ins);

            Assert.Equal(ls.ShpId, re.MRELibShapeId);
            Assert.IsType<ShapeInLib>(re.GetShape());
            Assert.Equal(3.6, re.MRELength, 9);
            Assert.Equal("2*0.3+1+2", re.MRELengthAnalysis);   // AB replaced before A
            Assert.Equal(0.9, re.ShpInMsrmntFormulae.Single(f => f.Code == "X").Value, 9);
            // The library block the drawing lacked was built from the library's row.
            Assert.NotNull(h.Sheet.Doc.Blocks.FindName(LibShape.LibShpLeading + ls.ShpId));

            var sh = (ShapeInLib)re.GetShape();
            // Only A is changed; the length becomes 2*0.5 + 1 + 2 = 4, and the block's polyline
            // and texts are redrawn to match.
            sh.StoreValues(Vals("A", 0.5), true);
            Assert.Equal(4, re.MRELength, 9);
            // The values are listed sorted by name, so A comes first and index 0 holds the 0.5
            // just stored.
            Assert.Equal(new[] { "A", "AB", "B" }, sh.GetValues().Select(v => v.Name));
            Assert.Equal(0.5, sh.GetValues()[0].Value);
            var pl = ins.Block.Entities.OfType<vdPolyline>().Single();
            Assert.Equal(new[] { 0.5, 1, 0.5 }, pl.GetSideLengths().Select(l => Math.Round(l, 9)));
            // A is tied to both legs, so both show 0.5 and B shows 1 on the bottom.
            Assert.Equal(new[] { "0.5", "1", "0.5" }, ins.Block.Entities.OfType<vdText>().Select(t => t.TextString));

            Assert.NotNull(sh.GetLibShape());
            // GetLibShape finds the library block by name each time, so once that block is deleted
            // it returns null.
            h.Sheet.Doc.Blocks.FindName(LibShape.LibShpLeading + ls.ShpId).Delete();
            Assert.Null(sh.GetLibShape());
        }

        [Theory]
        [InlineData("A/0", -9999, "0.3/0")]
        [InlineData("A+*B", 0, "0.3+*1")]
        [InlineData("", 0, "")]
        public void LibraryLengthOfAnInfiniteOrFailingFormula(string formula, double len, string analysis)
        {
            // The test data expects A/0 to give -9999, while a formula that cannot be evaluated,
            // or an empty one, gives 0. Either way the analysis still shows the formula with each
            // parameter replaced by its value.
            var h = new TestHost();
            var re = h.New();
            var ins = LibInsert(h, out LibShape ls, formula);
            re.ShapeFromLib(ls, ins);
            Assert.Equal(len, re.MRELength, 9);
            Assert.Equal(analysis, re.MRELengthAnalysis);
        }

        [Fact]
        public void LibraryShapeDrawnRightToLeftLabelsItsParameterSides()
        {
            var h = new TestHost();
            var re = h.New();
            // Stored from its right end: A on the 0.5 right side, B on the bottom, the 0.3 left side has no parameter.
            var ins = LibInsert(h, out LibShape ls, figure: "docx DocRelationships=P1,TA,0;P1,TB,1\n" +
                "pline id=P1 1,0.5 1,0 0,0 0,0.3\n" +
                "text id=TA 1,0.25 0.1 x:ShapeParam=A | A=10\n" +
                "text id=TB 0.5,0 0.1 x:ShapeParam=B | B=10\n");
            re.ShapeFromLib(ls, ins);
            // The element's figure block is rebuilt from the insert. Its texts come only from the
            // two parameter sides, so there is no text for the left side.
            var blk = (vdBlock)REShapeUtils.GetRebarElmntFigBlock(h.Proj, re.MREId, ins, re.MRELibShapeId, re.MRETblLibShapeId, "Fig", 0, null, true);
            Assert.Equal(new[] { "1", "0.5" }, blk.Entities.OfType<vdText>().Select(t => t.TextString));
        }

        [Fact]
        public void BlockDrawnAsAShapeIsMeasuredAndListsItsSides()
        {
            var h = new TestHost();
            var re = h.New();
            var ins = LibInsert(h, out _);
            // A library block assigned as a plain shape is measured from its polyline, 0.3 + 1 +
            // 0.3 = 1.6, not from the library's length formula.
            re.AssignFigure(ins, RebarElmnt.FigTypeShp, Guid.Empty);
            // Counted after assignment, so the check below proves that reading the shape and its
            // values adds no figures.
            int figs = Figs(h).Count;
            Assert.Equal(1.6, re.MRELength, 9);
            var sh = (Shape)re.GetShape();
            Assert.Equal(new[] { 0.3, 1, 0.3 }, sh.GetValues().Select(v => v.Value));
            Assert.Equal(figs, Figs(h).Count);
        }

        [Fact]
        public void AllotmentFigureSetsTheLengthUntilTypedOver()
        {
            var h = new TestHost();
            var re = h.New();
            // Sides 3 and 1.234; with 2 decimals the second rounds to 1.23, giving 4.23.
            var al = h.Draw(0, 0, 3, 0, 3, 1.234);
            re.AssignFigure(al, RebarElmnt.FigTypeAllctnLen, Guid.Empty);
            Assert.Equal(4.23, re.MREAllctnLen, 9);
            Assert.Equal(new[] { "3", "1.23" }, Dims(h, al));

            // Typing an allotment length over a figure drops that figure and its texts and keeps
            // the typed value.
            re.MREAllctnLen = 5;
            Assert.True(al.Deleted);
            Assert.Empty(Dims(h, al));
            Assert.Equal(5, re.MREAllctnLen, 9);
        }

        [Fact]
        public void MarkingFiguresCountTheElementsAndTakeTheChosenFigure()
        {
            var h = new TestHost();
            var re = h.New();
            var marks = PlaceMarks(h, 3);
            // The element count follows the number of marks, and each mark is tagged with the
            // element's id.
            re.SetMarkingFigures(marks);
            Assert.Equal(3, re.MREElmntsNo);
            Assert.All(marks, m => Assert.Equal(re.MREId.ToString(), m.GetXPropStr("MREId")));

            // Changing figure or size replaces every mark with a new insert of that block at the
            // same insertion point.
            re.MREMarkingFig = "Square";
            re.MREMarkingFigSize = 0.3;
            var now = Marks(h);
            Assert.Equal(new[] { "Square", "Square", "Square" }, now.Select(m => m.Block.Name));
            Assert.Equal(marks.Select(m => m.InsertionPoint.ToString()), now.Select(m => m.InsertionPoint.ToString()));
            Assert.All(now, m => Assert.Equal(0.3, m.BoundingBox.Width, 9));

            // Typing an element count different from the marks removes all the marks.
            re.MREElmntsNo = 2;
            Assert.Empty(Marks(h));

            Assert.Equal(new[] { "Circle", "Cross", "Square" }, RebarElmntUtil.MarkingFigures);
            re.MREMarkingFig = "";
            // An empty figure is remembered, so a new element falls back to the first entry of
            // MarkingFigures.
            RebarElmntUtil.StoreValues(re);   // nothing remembered: new elements take the first figure
            Assert.Equal("Circle", h.New().MREMarkingFig);
        }

        [Fact]
        public void VisibilityHidesAllButLabelAndMarks()
        {
            var h = new TestHost();
            var re = h.New();
            re.AssignFigure(h.Draw(0, 0, 0, 1.2, 0.35, 1.2, 0.35, 0), RebarElmnt.FigTypeShp, Guid.Empty);
            re.AssignFigure(h.Draw(0, 0, 3, 0), RebarElmnt.FigTypeAllctnLen, Guid.Empty);
            re.SetMarkingFigures(PlaceMarks(h, 2));
            // Labels and marks stay visible in every mode; all other live figures are the ones the
            // mode may hide.
            var keep = Labels(h).Concat(Marks(h)).Cast<vdFigure>().ToList();
            var hide = Figs(h).Except(keep).ToList();
            Assert.Equal(6, hide.Count);   // the shape and its 3 texts, the allotment figure and its text

            // Mode 0 hides the shape, the allotment figure and their texts; mode 1 shows them
            // again.
            re.MREVisibilityMode = 0;
            Assert.All(hide, f => Assert.Equal(vdFigure.VisibilityEnum.NotVisible, f.visibility));
            Assert.All(keep, f => Assert.Equal(vdFigure.VisibilityEnum.Visible, f.visibility));
            re.MREVisibilityMode = 1;
            Assert.All(hide, f => Assert.Equal(vdFigure.VisibilityEnum.Visible, f.visibility));
        }

        [Fact]
        public void DeletingEachFigureTypeUpdatesAndSavesTheElement()
        {
            var h = new TestHost();
            var re = h.New();
            var pl = h.Draw(0, 0, 0, 1.2, 0.35, 1.2, 0.35, 0);
            re.AssignFigure(pl, RebarElmnt.FigTypeShp, Guid.Empty);
            var al = h.Draw(0, 0, 3, 0);
            re.AssignFigure(al, RebarElmnt.FigTypeAllctnLen, Guid.Empty);
            var marks = PlaceMarks(h, 3);
            re.SetMarkingFigures(marks);
            h.Glbl.Save(true);

            // Each deletion saves the element at once, so the stored row already reflects it
            // without calling Save.
            re.DeleteFigure(marks[1], RebarElmnt.FigTypeMarkingFigure, null);
            Assert.Equal(2, (int)Stored(h, re.MREId)["MREElmntsNo"]);
            Assert.Equal(new[] { marks[0], marks[2] }, Marks(h));

            re.DeleteFigure(al, RebarElmnt.FigTypeAllctnLen, null);
            Assert.Equal(0, (double)Stored(h, re.MREId)["MREAllctnLen"]);
            Assert.Empty(Dims(h, al));

            var sent = new List<ProjectViewNotificationCode>();
            Action<ProjectViewNotificationMessage> spy = m => sent.Add(m.Code);
            // Notified is a shared static event, so the spy is removed in finally to keep it from
            // seeing other tests' messages.
            NotificationsManager.Notified += spy;
            try { re.DeleteFigure(pl, RebarElmnt.FigTypeShp, null); }
            finally { NotificationsManager.Notified -= spy; }
            Assert.Contains(ProjectViewNotificationCode.EditReQuantityElmnt_ShapeDeletedByUser, sent);
            Assert.Equal(0, (double)Stored(h, re.MREId)["MRELength"]);
            Assert.Equal(DBNull.Value, Stored(h, re.MREId)["MREShpImage"]);
            Assert.Null(re.MREShpImage);
            // The label goes with the shape, so only the two marks remain.
            Assert.Equal(2, Figs(h).Count);   // only the two marks are left
        }

        [Fact]
        public void EditedFigureLoadsUpdatesAndSavesItsElement()
        {
            var h = new TestHost();
            var a = h.New();
            var pl = h.Draw(0, 0, 0, 1.2, 0.35, 1.2, 0.35, 0);
            a.AssignFigure(pl, RebarElmnt.FigTypeShp, Guid.Empty);
            h.Glbl.Save(true);
            Guid aId = a.MREId;
            // Another element becomes current, so the edit below must find and load the figure's
            // own element.
            h.New();
            pl.VertexList[2] = new Vertex(0.5, 1.2);
            pl.VertexList[3] = new Vertex(0.5, 0);
            // The vertices are moved to x = 0.5; the host's modify hook then reloads element a and
            // saves it as 1.2 + 0.5 + 1.2 = 2.9.
            h.Glbl.UpdateFig_OnAfterModify(h.Proj, pl, "VertexList", null, null, true);
            Assert.Equal(aId, h.Re.MREId);
            Assert.Equal(2.9, (double)Stored(h, aId)["MRELength"], 9);
            Assert.Equal("1.2+0.5+1.2", Stored(h, aId)["MRELengthAnalysis"]);
        }

        [Fact]
        public void EditedFigureRefusesDeletionStillSavingAndIgnoresFiguresOfNoElement()
        {
            var h = new TestHost();
            var a = h.New();
            var pl = h.Draw(0, 0, 2, 0);
            a.AssignFigure(pl, RebarElmnt.FigTypeShp, Guid.Empty);
            h.Glbl.Save(true);
            a.MREDescr = "kept";
            // A Delete change to an element's figure is refused with an exception, yet the unsaved
            // description is still written first.
            Assert.Throws<InvalidOperationException>(() => h.Glbl.UpdateFig_OnAfterModify(h.Proj, pl, "Delete", null, null, true));
            Assert.Equal("kept", Stored(h, a.MREId)["MREDescr"]);

            var b = h.New().MREId;
            // A polyline that belongs to no element changes nothing, and the current element stays
            // b.
            h.Glbl.UpdateFig_OnAfterModify(h.Proj, h.Draw(0, 0, 1, 1), "VertexList", null, null, true);
            Assert.Equal(b, h.Re.MREId);
        }

        [Fact]
        public void EditedLibraryShapeIsReloadedWithItsStoredParameters()
        {
            var h = new TestHost();
            var a = h.New();
            var ins = LibInsert(h, out LibShape ls);
            a.ShapeFromLib(ls, ins);
            ((Shape)a.GetShape()).StoreValues(Vals("A", 0.5), true);
            h.Glbl.Save(true);
            Guid aId = a.MREId;
            h.New();
            ins.InsertionPoint = new gPoint(7, 7);
            // Moving the insert reloads element a from the store, including its stored parameter A
            // = 0.5 and length 4.
            h.Glbl.UpdateFig_OnAfterModify(h.Proj, ins, "InsertionPoint", null, null, true);
            Assert.Equal(aId, h.Re.MREId);
            Assert.Equal(0.5, h.Re.ShpInMsrmntParams.Single(p => p.Code == "A").Value);
            Assert.Equal(4, (double)Stored(h, aId)["MRELength"], 9);
        }
    }
}
