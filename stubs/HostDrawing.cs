// Stand-in for the host program's drawing helpers (bririzoLib, bririzoLibrary): xproperty and figure
// extensions over the CAD stand-in, sheet settings kept as document xproperties, marking-figure blocks,
// the schedule table figure and the library shapes' text-to-side relationships (format: see VectorDraw.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using bririzoLib;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace bririzoLib
{
    public enum DrawingOperationMode { Undefined, Design, ReadOnly }
    public enum SpecialLayers { slRebarsTable }
    public enum MsrmntXPropsEnum { MREMarkingFigId, LabelFigId, ParentFigId, ParentFigIdV0 }
    public enum HorizontalAlignmentConstants { htLeft, htCenter, htRight }
    public enum CellTypes { ctStandardText, ctFloat, ctCustomBlock }
    public enum RowTypes { rtTitle, rtHeader, rtDetail, rtTotal }
    public struct TableCellID { public int Row, Column; }

    public class SheetDrawingProps { public int DecimalsNo { get; set; } }

    public static class bririzoLibExt
    {
        // Folder of the marking-figure drawings (CountBlocks beside the running program).
        public static string CountBlocksPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CountBlocks");
    }

    public static class vdDocumentExt
    {
        public static string GetXPropStr(this vdPrimary p, string name)
        {
            string v;
            return p != null && p.XProperties.TryGetValue(name, out v) && v != null ? v : "";
        }
        public static void SetXProp(this vdPrimary p, string name, object value) =>
            p.XProperties[name] = value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        public static void DeleteXProp(this vdPrimary p, string name) => p.XProperties.Remove(name);

        // Sheet settings the host keeps as document xprops: DrngUnit (m), DecimalsNo (2), OperationMode.
        public static string DrngUnit(this vdDocument doc, IProjectDomainExt proj)
        {
            var u = doc.GetXPropStr("DrngUnit");
            return u == "" ? "m" : u;
        }
        public static SheetDrawingProps DrawingPropsOfSheet(this vdDocument doc, IProjectDomainExt proj)
        {
            int n;
            return new SheetDrawingProps { DecimalsNo = int.TryParse(doc.GetXPropStr("DecimalsNo"), out n) ? n : 2 };
        }
        public static DrawingOperationMode OperationMode(this vdDocument doc)
        {
            DrawingOperationMode m;
            return Enum.TryParse(doc.GetXPropStr("OperationMode"), true, out m) ? m : DrawingOperationMode.Undefined;
        }
        public static void IsModified(this vdDocument doc, bool modified) => doc.Modified = modified;

        public static vdLayer GetLayerOnXProp(this vdDocument doc, string name, string value) =>
            doc.Layers.FirstOrDefault(l => !l.Deleted && string.Equals(l.GetXPropStr(name), value, StringComparison.OrdinalIgnoreCase));

        public static vdLayer GetLayer(this vdDocument doc, SpecialLayers sl, bool create)
        {
            string name = sl.ToString().Substring(2);
            return doc.Layers.FindName(name) ?? (create ? doc.Layers.Add(name) : null);
        }

        // The marking-figure block (from the document, else CountBlocks/<fig>.dwg) and the scale giving it size `size`.
        public static vdBlock GetBlock4Mark(this vdDocument doc, IProjectDomainExt proj, string fig, double size, out double sx, out double sy)
        {
            sx = sy = size;
            if (string.IsNullOrEmpty(fig)) return null;
            var b = doc.Blocks.FindName(fig) ?? doc.Blocks.AddFromFile(Path.Combine(bririzoLibExt.CountBlocksPath, fig + ".dwg"), true);
            if (b == null) return null;
            var bx = b.Entities.GetBoundingBox(true, true);
            double ext = Math.Max(bx.Width, bx.Height);
            if (ext > 0) sx = sy = size / ext;
            return b;
        }
    }

    public static class vdFigureExt
    {
        public static void UpdateEx(this vdFigure f) => f.Update();
        public static void Delete(this vdFigure f) => f.Delete();
        public static ulong LrFigId(this vdFigure f) => f.Handle.Value;

        // Persistent id key kept as xprop "alcId" (survives clone, blocks and file load); made on first use.
        public static string alcId(this vdFigure f, bool create = true)
        {
            var k = f.GetXPropStr("alcId");
            if (k == "" && create) f.SetXProp("alcId", k = Guid.NewGuid().ToString("N"));
            return k;
        }
        public static vdFigure GetFigureByAlcId(this vdBlock blk, string key) =>
            string.IsNullOrEmpty(key) ? null : blk.Entities.FirstOrDefault(f => !f.Deleted && string.Equals(f.alcId(false), key, StringComparison.OrdinalIgnoreCase));

        public static void AssignAttribute(this vdInsert ins, string tag, string value)
        {
            var a = ins.Attributes.FindName(tag);
            if (a == null) ins.Attributes.Add(a = new vdAttrib { TagString = tag });
            a.ValueString = value;
        }

        // Model figures on the layer, in drawing order (deleted ones too until cleared).
        public static vdEntities GetReferenceObjects(this vdLayer l)
        {
            var r = new vdEntities();
            r.SetUnRegisterDocument(l.Document);
            foreach (var f in l.Document.Model.Entities) if (f.Layer == l) r.AddItem(f);
            return r;
        }
        public static bool IsFrozen(this vdLayer l) => l.Frozen;
        public static void SetFrozen(this vdLayer l, bool frozen, bool b1, bool b2) => l.Frozen = frozen;
        public static bool IsMeasurementLayer(this vdLayer l) => l.GetXPropStr("MSRMNTGID") != "";
        public static void UpdateXProp(this vdLayer l, string name, string value) => l.SetXProp(name, value);

        public static bool IsClockwise(this vdPolyline pl)
        {
            double a = 0;
            var v = pl.VertexList;
            for (int i = 0; i < v.Count; i++) { var p = v[i]; var q = v[(i + 1) % v.Count]; a += p.x * q.y - q.x * p.y; }
            return a < 0;
        }
        public static double SideLength(this vdPolyline pl, Vertex a, Vertex b) => a.Distance2D(b);
        // One length per side between consecutive vertices.
        public static double[] GetSideLengths(this vdPolyline pl) =>
            Enumerable.Range(0, Math.Max(0, pl.VertexList.Count - 1)).Select(i => pl.VertexList[i].Distance2D(pl.VertexList[i + 1])).ToArray();
        public static void ReversePolylineVertexes(this vdPolyline pl) => pl.VertexList.Reverse();
        // Keeps the first vertex and each side's direction, and gives side i the length lens[i].
        public static void SetSideLengths(this vdPolyline pl, double[] lens)
        {
            var v = pl.VertexList;
            var old = v.Select(p => new gPoint(p)).ToList();
            for (int i = 0; i + 1 < v.Count; i++)
            {
                double dx = old[i + 1].x - old[i].x, dy = old[i + 1].y - old[i].y, l = Math.Sqrt(dx * dx + dy * dy);
                double len = i < lens.Length ? lens[i] : l;
                if (l == 0) { dx = 1; dy = 0; l = 1; }
                v[i + 1] = new Vertex(v[i].x + dx / l * len, v[i].y + dy / l * len);
            }
        }
    }

    public static class MsrmntXProps
    {
        // A label depends on the figure it labels (LabelFigId) as a dimension text does on its polyline (ParentFigId).
        public static string GetMsrmntXPropStr(this vdFigure f, MsrmntXPropsEnum e) =>
            e == MsrmntXPropsEnum.ParentFigId && f.GetXPropStr("ParentFigId") == "" ? f.GetXPropStr("LabelFigId") : f.GetXPropStr(e.ToString());
        public static void SetMsrmntXProp(this vdFigure f, MsrmntXPropsEnum e, ulong value, object extra = null) => f.SetXProp(e.ToString(), value);
    }

    public static class alcDrawingExt
    {
        // Middle of the side v1-v2 and the side's direction in radians, kept readable (-90..90 degrees).
        public static double GetMidPosition(Vertex v1, Vertex v2, ref gPoint point, bool b, bool clockwise, Matrix m)
        {
            var a = m.Transform(v1);
            var c = m.Transform(v2);
            point = new gPoint((a.x + c.x) / 2, (a.y + c.y) / 2, 0);
            double ang = Math.Atan2(c.y - a.y, c.x - a.x);
            if (ang > Math.PI / 2 + 1e-9) ang -= Math.PI;
            else if (ang <= -Math.PI / 2 + 1e-9) ang += Math.PI;
            return ang;
        }
    }

    // Schedule table: rows go down from InsertionPoint, column widths from CellWidthsArray, row height CellHeight.
    public class vdAlcTable : vdFigure
    {
        readonly List<vdAlcCell[]> m_Rows = new List<vdAlcCell[]>();
        public vdAlcTable(vdDocument doc) { SetUnRegisterDocument(doc); setDocumentDefaults(); }
        public Color TextColor { get; set; }
        public Color BackGroundColor { get; set; }
        public gPoint InsertionPoint { get; set; } = new gPoint(0, 0);
        public double TextHeight { get; set; } = 1;
        public double CellHeight { get; set; } = 1;
        public double CellMargin { get; set; }
        public DoubleArray CellWidthsArray { get; set; } = new DoubleArray(0);
        public int Columns => CellWidthsArray.Count;
        public int Rows => m_Rows.Count;
        public bool UseDifferentCells { get; set; }
        public bool FillWithBkColor { get; set; }
        public void AddRow(StringArray sr)
        {
            var r = new vdAlcCell[Columns];
            for (int j = 0; j < r.Length; j++)
                r[j] = new vdAlcCell(this, m_Rows.Count, j) { TextString = sr != null && j < sr.Count ? sr[j] : "" };
            m_Rows.Add(r);
        }
        public vdAlcCell GetCell(int row, int col) => m_Rows[row][col];
        public void Merge(vdAlcCell cell, int columns, bool b) => cell.MergedColumns = columns;
        internal double ColumnX(int col) => InsertionPoint.x + CellWidthsArray.Take(Math.Min(col, Columns)).Sum();
        protected override Box GetBox() =>
            new Box(new gPoint(InsertionPoint.x, InsertionPoint.y - Rows * CellHeight), new gPoint(ColumnX(Columns), InsertionPoint.y));
        public override void Transformby(Matrix m) => InsertionPoint = m.Transform(InsertionPoint);
    }

    public class vdAlcCell : vdFigure
    {
        internal vdAlcCell(vdAlcTable t, int row, int col)
        {
            TableOwner = t; CellID = new TableCellID { Row = row, Column = col };
            SetUnRegisterDocument(t.Document);
            Layer = t.Layer;
        }
        public vdAlcTable TableOwner { get; }
        public TableCellID CellID { get; }
        public int MergedColumns { get; set; }
        public vdBlock CustomBlock { get; set; }
        public string TextString { get; set; } = "";
        public HorizontalAlignmentConstants HorAlignment { get; set; }
        public vdTextstyle TxtStyle { get; set; }
        public double TextHeight { get; set; }
        protected override Box GetBox()
        {
            double top = TableOwner.InsertionPoint.y - CellID.Row * TableOwner.CellHeight;
            return new Box(new gPoint(TableOwner.ColumnX(CellID.Column), top - TableOwner.CellHeight),
                new gPoint(TableOwner.ColumnX(CellID.Column + 1 + MergedColumns), top));
        }
    }
}

namespace bririzoLibrary
{
    // Texts of a library shape tied to sides of its polyline, read from the block xprop "DocRelationships".
    public class DocRelationships
    {
        public static string XpropDocRelationships = "DocRelationships";
        readonly List<string[]> m_Rels = new List<string[]>();

        public static DocRelationships Load(vdBlock blk)
        {
            var d = new DocRelationships();
            foreach (var e in blk.GetXPropStr(XpropDocRelationships).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = e.Split(',').Select(s => s.Trim()).ToArray();
                if (p.Length >= 3) d.m_Rels.Add(p);
            }
            return d;
        }

        public FigRelationships FigRelationships(string key)
        {
            var r = new FigRelationships();
            foreach (var p in m_Rels.Where(p => string.Equals(p[0], key, StringComparison.OrdinalIgnoreCase)))
                r.FigRels.Add(new FigRelationship { FigHandleId = p[1], PolylineVertexNo = int.Parse(p[2], CultureInfo.InvariantCulture), IsVisible = p.Length < 4 || p[3] != "0" });
            return r.FigRels.Count == 0 ? null : r;
        }
    }

    public class FigRelationships
    {
        public List<FigRelationship> FigRels { get; } = new List<FigRelationship>();

        // Puts each related text at the middle of its side, along the side.
        public void MoveDependants(vdBlock blk, vdFigure fig)
        {
            var pl = fig as vdPolyline;
            if (pl == null) return;
            foreach (var r in FigRels)
            {
                var t = blk.GetFigureByAlcId(r.FigHandleId) as vdText;
                if (t == null || r.PolylineVertexNo < 0 || r.PolylineVertexNo + 1 >= pl.VertexList.Count) continue;
                gPoint p = null;
                t.Rotation = alcDrawingExt.GetMidPosition(pl.VertexList[r.PolylineVertexNo], pl.VertexList[r.PolylineVertexNo + 1],
                    ref p, true, pl.IsClockwise(), pl.ECSMatrix.GetInvertion());
                t.InsertionPoint = p;
                t.HorJustify = VdConstHorJust.vdTextAlignCenter;
                t.VerJustify = VdConstVerJust.vdTextAlignBottom;
            }
        }
    }

    public class FigRelationship
    {
        public string FigHandleId { get; set; }
        public int PolylineVertexNo { get; set; }
        public bool IsVisible { get; set; } = true;
    }
}
