// Stand-in for the CAD component (VectorDraw): a plain 2D document model (layers, blocks, entities,
// xproperties, attributes) with real 2D geometry (lengths, bounding boxes, move/rotate/scale, explode,
// clone). Images are rendered as plain line drawings on a white bitmap.
//
// Drawing text format (read by vdBlocks.AddFromFile and vdDocument.LoadFromMemory), one item a line:
//   # comment                     blank lines and lines starting with '#' are ignored
//   docx NAME=VALUE               document xproperty
//   layer NAME                    find or add a layer; following entities go on it (default "0")
//   pline [closed] X,Y X,Y ...    polyline
//   rect X,Y X,Y                  rectangle between two corners
//   circle X,Y R                  circle, stored as a closed 32-vertex polyline
//   text X,Y H [rot=DEG] [hj=left|center|right] [vj=bottom|center|top] | TEXT
//   attdef X,Y H TAG [rot=..] [hj=..] [vj=..] | DEFAULT     attribute definition
// Every entity line may also carry id=KEY (the figure's alcId, kept as xproperty "alcId") and any
// number of x:NAME=VALUE xproperties. Numbers use '.', values hold no spaces; TEXT runs to line end.
//
// DocRelationships (document or block xproperty "DocRelationships"; texts tied to polyline sides):
//   POLYKEY,TEXTKEY,SIDE[,VISIBLE];...   alcIds of the polyline and the text, 0-based side index,
//   VISIBLE 1 (default) or 0.  Example: docx DocRelationships=P1,TA,0;P1,TB,1;P1,TC,2,0
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace VectorDraw.Serialize { internal class Placeholder { } }
namespace VectorDraw.Render { internal class Placeholder { } }
namespace VectorDraw.Professional.ComponentOthers { internal class Placeholder { } }
namespace VectorDraw.Professional.vdLSTypes { internal class Placeholder { } }
namespace VectorDraw.Professional.vdValues { internal class Placeholder { } }
namespace VectorDraw.Professional.ActionUtilities { internal class Placeholder { } }
namespace VectorDraw.Professional.PrimaryObjects { internal class Placeholder { } }

namespace VectorDraw.Professional.Constants
{
    public enum VdConstLineWeight { vdLnWt015 }
    public enum VdConstHorJust { vdTextAlignLeft, vdTextAlignCenter, vdTextAlignRight }
    public enum VdConstVerJust { vdTextAlignBottom, vdTextAlignVCenter, vdTextAlignTop }
    public enum VdConstPlineFlag { PlFlagOPEN, PlFlagCLOSE }
}

namespace VectorDraw.Professional.Components
{
    public class vdDocumentComponent : System.ComponentModel.Component
    {
        public vdDocument Document { get; } = new vdDocument();
    }
}

namespace VectorDraw.Geometry
{
    public class gPoint
    {
        public double x, y, z;
        public gPoint() { }
        public gPoint(double x, double y, double z = 0) { this.x = x; this.y = y; this.z = z; }
        public gPoint(gPoint p) : this(p.x, p.y, p.z) { }
        public double Distance2D(gPoint p) => Math.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", x, y);
    }

    public class Vertex : gPoint
    {
        public Vertex(double x, double y) : base(x, y) { }
        public Vertex(gPoint p) : base(p) { }
    }

    public class Box
    {
        public double Left { get; private set; }
        public double Bottom { get; private set; }
        public double Right { get; private set; }
        public double Top { get; private set; }
        public Box(gPoint a, gPoint b)
        {
            Left = Math.Min(a.x, b.x); Right = Math.Max(a.x, b.x);
            Bottom = Math.Min(a.y, b.y); Top = Math.Max(a.y, b.y);
        }
        public Box(Box b) : this(new gPoint(b.Left, b.Bottom), new gPoint(b.Right, b.Top)) { }
        public double Width => Right - Left;
        public double Height => Top - Bottom;
        public gPoint MidPoint => new gPoint((Left + Right) / 2, (Bottom + Top) / 2);
        public bool PointInBox(gPoint p) => p.x >= Left && p.x <= Right && p.y >= Bottom && p.y <= Top;
        // Smallest box around the points (and boxes); an empty box at the origin when there are none.
        public static Box Of(IEnumerable<gPoint> pts)
        {
            Box b = null;
            foreach (var p in pts)
                b = b == null ? new Box(p, p) : new Box(new gPoint(Math.Min(b.Left, p.x), Math.Min(b.Bottom, p.y)),
                    new gPoint(Math.Max(b.Right, p.x), Math.Max(b.Top, p.y)));
            return b ?? new Box(new gPoint(0, 0), new gPoint(0, 0));
        }
        public static Box Of(IEnumerable<Box> boxes) =>
            Of(boxes.SelectMany(b => new[] { new gPoint(b.Left, b.Bottom), new gPoint(b.Right, b.Top) }));
    }

    // 2D affine transform: x' = a x + b y + c, y' = d x + e y + f (z passes through).
    public class Matrix
    {
        double a = 1, b, c, d, e = 1, f;
        void Then(double na, double nb, double nc, double nd, double ne, double nf)
        {
            double a1 = na * a + nb * d, b1 = na * b + nb * e, c1 = na * c + nb * f + nc;
            double d1 = nd * a + ne * d, e1 = nd * b + ne * e, f1 = nd * c + ne * f + nf;
            a = a1; b = b1; c = c1; d = d1; e = e1; f = f1;
        }
        /// <summary>
        /// Only x and y are shifted here, and z is ignored; the library's TranslateMatrix also
        /// moves points along z.
        /// </summary>
        public void TranslateMatrix(double x, double y, double z) => Then(1, 0, x, 0, 1, y);
        /// <summary>
        /// The z factor is ignored in this stub, while the library's ScaleMatrix scales along z as
        /// well.
        /// </summary>
        public void ScaleMatrix(double sx, double sy, double sz) => Then(sx, 0, 0, 0, sy, 0);
        public void RotateZMatrix(double rad) => Then(Math.Cos(rad), -Math.Sin(rad), 0, Math.Sin(rad), Math.Cos(rad), 0);
        public Matrix GetInvertion()
        {
            double det = a * e - b * d;
            var m = new Matrix { a = e / det, b = -b / det, d = -d / det, e = a / det };
            m.c = -(m.a * c + m.b * f); m.f = -(m.d * c + m.e * f);
            return m;
        }
        public gPoint Transform(gPoint p) => new gPoint(a * p.x + b * p.y + c, d * p.x + e * p.y + f, p.z);
        public double ScaleFactor => Math.Sqrt(Math.Abs(a * e - b * d));
        // The direction given by angle rad, after the transform.
        public double Angle(double rad) => Math.Atan2(d * Math.Cos(rad) + e * Math.Sin(rad), a * Math.Cos(rad) + b * Math.Sin(rad));
        internal static Matrix Rotation(gPoint centre, double rad)
        {
            var m = new Matrix();
            m.TranslateMatrix(-centre.x, -centre.y, 0); m.RotateZMatrix(rad); m.TranslateMatrix(centre.x, centre.y, 0);
            return m;
        }
    }

    public static class Globals
    {
        public static double DegreesToRadians(double deg) => deg * Math.PI / 180.0;
    }

    public class DoubleArray : List<double>
    {
        public DoubleArray(int n) : base(new double[n]) { }
    }

    public class StringArray : List<string>
    {
        public void AddItem(string s) => Add(s);
    }
}

namespace VectorDraw.Professional.vdPrimaries
{
    public class vdHandle { public ulong Value { get; internal set; } }

    public class vdXProperties : Dictionary<string, string>
    {
        public vdXProperties() : base(StringComparer.OrdinalIgnoreCase) { }
        public vdXProperties(vdXProperties src) : base(src, StringComparer.OrdinalIgnoreCase) { }
        public void RemoveAll() => Clear();
    }

    // Base of everything that carries xproperties and gets a handle from its document.
    public class vdPrimary
    {
        public vdHandle Handle { get; private set; } = new vdHandle();
        public vdXProperties XProperties { get; private set; } = new vdXProperties();
        public vdDocument Document { get; protected set; }
        public bool Deleted { get; set; }
        public virtual void SetUnRegisterDocument(vdDocument doc)
        {
            if (doc == null || (doc == Document && Handle.Value != 0)) return;
            Document = doc;
            Handle = new vdHandle { Value = doc.NewHandle() };
        }
        // A copy with its own xproperties and parts, registered (new handle) in doc.
        public object Clone(vdDocument doc)
        {
            var c = (vdPrimary)MemberwiseClone();
            c.XProperties = new vdXProperties(XProperties);
            c.Handle = new vdHandle();
            c.Document = null;
            c.CopyParts();
            c.SetUnRegisterDocument(doc ?? Document);
            return c;
        }
        protected virtual void CopyParts() { }
        public virtual void Delete() => Deleted = true;
        /// <summary>
        /// Does nothing in this stub, because boxes and outlines are worked out on demand; in the
        /// library, Update recalculates a figure's internal drawing data.
        /// </summary>
        public virtual void Update() { }
    }

    public class vdColor
    {
        public vdColor() { ByLayer = true; SystemColor = Color.Black; }
        public vdColor(Color c) { SystemColor = c; }
        public Color SystemColor { get; set; }
        public bool ByLayer { get; set; }
    }

    public class vdFigure : vdPrimary
    {
        public enum VisibilityEnum { Visible, NotVisible }
        public vdLayer Layer { get; set; }
        public vdColor PenColor { get; set; } = new vdColor();
        public VdConstLineWeight LineWeight { get; set; }
        public VisibilityEnum visibility { get; set; }
        public bool ShowGrips { get; set; } = true;
        public Box BoundingBox => GetBox();
        protected virtual Box GetBox() => Box.Of(new gPoint[0]);
        public virtual void Transformby(Matrix m) { }
        // Point chains drawn by the renderer.
        internal virtual IEnumerable<gPoint[]> Outlines() => new gPoint[0][];
        /// <summary>
        /// An empty body here; in the library, Invalidate redraws the figure's area on screen.
        /// </summary>
        public void Invalidate() { }
        public void setDocumentDefaults()
        {
            if (Layer == null && Document != null) Layer = Document.ActiveLayer;
            if (PenColor == null) PenColor = new vdColor();
        }
        public override void SetUnRegisterDocument(vdDocument doc)
        {
            base.SetUnRegisterDocument(doc);
            // A figure brought from another document goes on the layer of the same name there.
            if (doc != null && Layer != null && Layer.Document != doc)
                Layer = doc.Layers.FindName(Layer.Name) ?? doc.Layers.Add(Layer.Name);
        }
        protected override void CopyParts() => PenColor = new vdColor(PenColor.SystemColor) { ByLayer = PenColor.ByLayer };
        internal static gPoint[] Corners(gPoint at, double rot, double x0, double y0, double w, double h)
        {
            var m = Matrix.Rotation(new gPoint(0, 0), rot);
            return new[] { new gPoint(x0, y0), new gPoint(x0 + w, y0), new gPoint(x0 + w, y0 + h), new gPoint(x0, y0 + h) }
                .Select(p => { var q = m.Transform(p); return new gPoint(q.x + at.x, q.y + at.y); }).ToArray();
        }
    }

    public class vdLayer : vdPrimary
    {
        public string Name { get; set; }
        public bool Frozen { get; set; }
    }

    public class vdBlock : vdPrimary
    {
        public string Name { get; set; }
        public vdEntities Entities { get; private set; } = new vdEntities();
        public gPoint Origin { get; set; } = new gPoint(0, 0);
        public override void SetUnRegisterDocument(vdDocument doc)
        {
            base.SetUnRegisterDocument(doc);
            Entities.SetUnRegisterDocument(doc);
        }
    }

    public class vdTextstyle : vdPrimary
    {
        public class ExtraFlags { public bool Bold { get; set; } }
        public string Name { get; set; }
        public ExtraFlags Extra { get; } = new ExtraFlags();
        public bool IsItalic { get; set; }
    }

    public class ImageWrapper
    {
        public Image Image { get; internal set; }
        public void Save(Stream s, ImageFormat f) => Image.Save(s, f);
    }

    public class vdImageDef : vdPrimary
    {
        public string Name { get; set; }
        public ImageWrapper Image { get; } = new ImageWrapper();
    }
}

namespace VectorDraw.Professional.vdCollections
{
    public class vdEntities : IEnumerable<vdFigure>
    {
        readonly List<vdFigure> m_Items = new List<vdFigure>();
        public vdDocument Document { get; private set; }
        public void SetUnRegisterDocument(vdDocument doc) => Document = doc;
        public int Count => m_Items.Count;
        public vdFigure this[int i] => m_Items[i];
        public void AddItem(vdFigure f)
        {
            if (f == null || m_Items.Contains(f)) return;
            if (Document != null && (f.Document == null || f.Handle.Value == 0)) f.SetUnRegisterDocument(Document);
            m_Items.Add(f);
        }
        public void Add(vdFigure f) => AddItem(f);
        public void RemoveItem(vdFigure f) => m_Items.Remove(f);
        internal void RemoveDeleted() => m_Items.RemoveAll(f => f.Deleted);
        internal void Clear() => m_Items.Clear();
        public Box GetBoundingBox(bool b1, bool b2) => Box.Of(m_Items.Where(f => !f.Deleted).Select(f => f.BoundingBox).ToList());
        public void Transformby(Matrix m) { foreach (var f in m_Items) if (!f.Deleted) f.Transformby(m); }
        // Enumerates a snapshot, so callers may add or remove items while looping.
        public IEnumerator<vdFigure> GetEnumerator() => m_Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class vdSelection : IEnumerable<vdFigure>
    {
        readonly List<vdFigure> m_Items = new List<vdFigure>();
        public vdSelection(string name) { Name = name; }
        public string Name { get; }
        public vdDocument Document { get; private set; }
        public void SetUnRegisterDocument(vdDocument doc) => Document = doc;
        public void Add(vdFigure f) => m_Items.Add(f);
        public int Count => m_Items.Count;
        public IEnumerator<vdFigure> GetEnumerator() => m_Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace VectorDraw.Professional.vdFigures
{
    public class vdCurve : vdFigure
    {
        public virtual bool PointOnCurve(gPoint pt, bool extended) => false;
    }

    public class Vertexes : List<Vertex>
    {
        public Vertexes() { }
        public Vertexes(IEnumerable<Vertex> v) : base(v) { }
    }

    public class vdPolyline : vdCurve
    {
        public vdPolyline() { }
        public vdPolyline(vdDocument doc, params gPoint[] points)
        {
            SetUnRegisterDocument(doc);
            setDocumentDefaults();
            foreach (var p in points) VertexList.Add(new Vertex(p));
        }
        public Vertexes VertexList { get; set; } = new Vertexes();
        public VdConstPlineFlag Flag { get; set; }
        public Matrix ECSMatrix => new Matrix();
        // Sides as point pairs; a closed polyline adds the closing side.
        List<gPoint[]> Sides()
        {
            var r = new List<gPoint[]>();
            for (int i = 0; i + 1 < VertexList.Count; i++) r.Add(new gPoint[] { VertexList[i], VertexList[i + 1] });
            if (Flag == VdConstPlineFlag.PlFlagCLOSE && VertexList.Count > 2) r.Add(new gPoint[] { VertexList[VertexList.Count - 1], VertexList[0] });
            return r;
        }
        public double Length() => Sides().Sum(s => s[0].Distance2D(s[1]));
        static gPoint Closest(gPoint a, gPoint b, gPoint p)
        {
            double dx = b.x - a.x, dy = b.y - a.y, l2 = dx * dx + dy * dy;
            double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.x - a.x) * dx + (p.y - a.y) * dy) / l2));
            return new gPoint(a.x + t * dx, a.y + t * dy, a.z);
        }
        public gPoint getClosestPointTo(gPoint p)
        {
            if (VertexList.Count == 1) return new gPoint(VertexList[0]);
            return Sides().Select(s => Closest(s[0], s[1], p)).OrderBy(q => q.Distance2D(p)).FirstOrDefault();
        }
        public vdCurve GetFigureAtSegmentIndex(int i)
        {
            var s = Sides();
            if (i < 0 || i >= s.Count) return null;
            var seg = new vdPolyline();
            seg.VertexList.Add(new Vertex(s[i][0])); seg.VertexList.Add(new Vertex(s[i][1]));
            return seg;
        }
        public override bool PointOnCurve(gPoint pt, bool extended)
        {
            var q = getClosestPointTo(pt);
            return q != null && q.Distance2D(pt) <= 1e-6 * (1 + Length());
        }
        protected override Box GetBox() => Box.Of(VertexList);
        public override void Transformby(Matrix m)
        {
            for (int i = 0; i < VertexList.Count; i++) VertexList[i] = new Vertex(m.Transform(VertexList[i]));
        }
        internal override IEnumerable<gPoint[]> Outlines() => Sides();
        protected override void CopyParts()
        {
            base.CopyParts();
            VertexList = new Vertexes(VertexList.Select(v => new Vertex(v)));
        }
    }

    public class vdRect : vdFigure
    {
        public vdRect() { }
        public vdRect(vdDocument doc, gPoint a, gPoint b)
        {
            SetUnRegisterDocument(doc);
            setDocumentDefaults();
            InsertionPoint = new gPoint(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
            Width = Math.Abs(b.x - a.x); Height = Math.Abs(b.y - a.y);
        }
        public gPoint InsertionPoint { get; set; } = new gPoint(0, 0);
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        gPoint[] Pts() => Corners(InsertionPoint, Rotation, 0, 0, Width, Height);
        protected override Box GetBox() => Box.Of(Pts());
        public override void Transformby(Matrix m)
        {
            InsertionPoint = m.Transform(InsertionPoint); Rotation = m.Angle(Rotation);
            Width *= m.ScaleFactor; Height *= m.ScaleFactor;
        }
        internal override IEnumerable<gPoint[]> Outlines() { var p = Pts(); return new[] { new[] { p[0], p[1], p[2], p[3], p[0] } }; }
        protected override void CopyParts() { base.CopyParts(); InsertionPoint = new gPoint(InsertionPoint); }
    }

    public class vdText : vdFigure
    {
        public vdText() { }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 1;
        public double Rotation { get; set; }
        public gPoint InsertionPoint { get; set; } = new gPoint(0, 0);
        public VdConstHorJust HorJustify { get; set; }
        public VdConstVerJust VerJustify { get; set; }
        // Approximate extent: each character 0.6 * Height wide.
        protected override Box GetBox()
        {
            double w = 0.6 * Height * (TextString ?? "").Length, h = Height;
            double x0 = HorJustify == VdConstHorJust.vdTextAlignCenter ? -w / 2 : HorJustify == VdConstHorJust.vdTextAlignRight ? -w : 0;
            double y0 = VerJustify == VdConstVerJust.vdTextAlignVCenter ? -h / 2 : VerJustify == VdConstVerJust.vdTextAlignTop ? -h : 0;
            return Box.Of(Corners(InsertionPoint, Rotation, x0, y0, w, h));
        }
        public override void Transformby(Matrix m)
        {
            InsertionPoint = m.Transform(InsertionPoint); Rotation = m.Angle(Rotation); Height *= m.ScaleFactor;
        }
        protected override void CopyParts() { base.CopyParts(); InsertionPoint = new gPoint(InsertionPoint); }
    }

    // Attribute definition of a block: TextString is the default value.
    public class vdAttribDef : vdText
    {
        public string TagString { get; set; } = "";
    }

    public class vdAttrib
    {
        public string TagString { get; set; }
        public string ValueString { get; set; }
    }

    public class vdAttributes : List<vdAttrib>
    {
        public vdAttrib FindName(string tag) => this.FirstOrDefault(a => string.Equals(a.TagString, tag, StringComparison.OrdinalIgnoreCase));
    }

    public class vdInsert : vdFigure
    {
        public vdInsert() { }
        public vdInsert(vdDocument doc, vdBlock block, gPoint at, double rot, double sx, double sy, double sz)
        {
            SetUnRegisterDocument(doc);
            setDocumentDefaults();
            Block = block; InsertionPoint = new gPoint(at ?? new gPoint(0, 0));
            Rotation = rot; Xscale = sx; Yscale = sy; Zscale = sz;
        }
        public vdBlock Block { get; set; }
        public gPoint InsertionPoint { get; set; } = new gPoint(0, 0);
        public double Xscale { get; set; } = 1;
        public double Yscale { get; set; } = 1;
        public double Zscale { get; set; } = 1;
        public double Rotation { get; set; }
        public vdAttributes Attributes { get; private set; } = new vdAttributes();
        public void CreateDefaultAttributes()
        {
            Attributes = new vdAttributes();
            if (Block != null)
                foreach (var d in Block.Entities.OfType<vdAttribDef>().Where(d => !d.Deleted))
                    Attributes.Add(new vdAttrib { TagString = d.TagString, ValueString = d.TextString });
        }
        // Block origin -> scale -> rotate -> insertion point.
        Matrix InsMatrix()
        {
            var m = new Matrix();
            var o = Block?.Origin ?? new gPoint(0, 0);
            m.TranslateMatrix(-o.x, -o.y, 0); m.ScaleMatrix(Xscale, Yscale, Zscale);
            m.RotateZMatrix(Rotation); m.TranslateMatrix(InsertionPoint.x, InsertionPoint.y, 0);
            return m;
        }
        // Copies of the block's figures placed by the insert; attribute definitions show the insert's values.
        public vdEntities Explode()
        {
            var r = new vdEntities();
            r.SetUnRegisterDocument(Document);
            if (Block == null) return r;
            var m = InsMatrix();
            foreach (var f in Block.Entities)
            {
                if (f.Deleted) continue;
                var c = (vdFigure)f.Clone(Document);
                var ad = c as vdAttribDef;
                var at = ad == null ? null : Attributes.FindName(ad.TagString);
                if (at != null) ad.TextString = at.ValueString;
                if (c.Layer == null || c.Layer.Name == "0") c.Layer = Layer;
                c.Transformby(m);
                r.AddItem(c);
            }
            return r;
        }
        protected override Box GetBox() => Explode().GetBoundingBox(true, true);
        public override void Transformby(Matrix m)
        {
            InsertionPoint = m.Transform(InsertionPoint); Rotation = m.Angle(Rotation);
            Xscale *= m.ScaleFactor; Yscale *= m.ScaleFactor;
        }
        internal override IEnumerable<gPoint[]> Outlines() => Explode().SelectMany(f => f.Outlines()).ToList();
        protected override void CopyParts()
        {
            base.CopyParts();
            InsertionPoint = new gPoint(InsertionPoint);
            var a = new vdAttributes();
            a.AddRange(Attributes.Select(x => new vdAttrib { TagString = x.TagString, ValueString = x.ValueString }));
            Attributes = a;
        }
        public override void SetUnRegisterDocument(vdDocument doc)
        {
            base.SetUnRegisterDocument(doc);
            // An insert copied into another document takes its block along.
            if (doc != null && Block != null && Block.Document != null && Block.Document != doc) Block = doc.Blocks.Import(Block);
        }
    }
}

namespace VectorDraw.Professional.vdObjects
{
    public class vdLayout { public vdEntities Entities { get; } = new vdEntities(); }

    public class vdLayers : List<vdLayer>
    {
        readonly vdDocument m_Doc;
        internal vdLayers(vdDocument doc) { m_Doc = doc; }
        public vdLayer FindName(string name) => this.FirstOrDefault(l => !l.Deleted && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        public vdLayer Add(string name)
        {
            var l = FindName(name);
            if (l != null) return l;
            l = new vdLayer { Name = name };
            l.SetUnRegisterDocument(m_Doc);
            base.Add(l);
            return l;
        }
    }

    public class vdBlocks : List<vdBlock>
    {
        readonly vdDocument m_Doc;
        internal vdBlocks(vdDocument doc) { m_Doc = doc; }
        public vdBlock FindName(string name) => this.FirstOrDefault(b => !b.Deleted && string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
        // A new empty block; one of the same name is replaced.
        public vdBlock Add(string name)
        {
            RemoveAll(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            var b = new vdBlock { Name = name };
            b.SetUnRegisterDocument(m_Doc);
            base.Add(b);
            return b;
        }
        public void RemoveItem(vdBlock b) => Remove(b);
        // A block holding copies of the document's model figures (xprops and alcIds kept) and its xprops.
        public vdBlock AddFromDocument(string name, vdDocument src, bool b1)
        {
            var blk = Add(name);
            foreach (var f in src.Model.Entities)
                if (!f.Deleted) blk.Entities.AddItem((vdFigure)f.Clone(m_Doc));
            foreach (var x in src.XProperties) blk.XProperties[x.Key] = x.Value;
            return blk;
        }
        // A block named after the file, read from the text format; an existing block of that name is reused.
        public vdBlock AddFromFile(string path, bool b1)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            var name = Path.GetFileNameWithoutExtension(path);
            var blk = FindName(name);
            if (blk != null) return blk;
            if (!File.Exists(path)) return null;
            var d = new vdDocument();
            d.ReadText(File.ReadAllText(path));
            return AddFromDocument(name, d, b1);
        }
        // The block of another document, copied here by name unless one already exists.
        internal vdBlock Import(vdBlock src)
        {
            var blk = FindName(src.Name);
            if (blk != null) return blk;
            blk = Add(src.Name);
            blk.Origin = new gPoint(src.Origin);
            foreach (var f in src.Entities) if (!f.Deleted) blk.Entities.AddItem((vdFigure)f.Clone(m_Doc));
            foreach (var x in src.XProperties) blk.XProperties[x.Key] = x.Value;
            return blk;
        }
    }

    public class vdTextStyles : List<vdTextstyle>
    {
        public vdTextstyle FindName(string name) => this.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public vdTextstyle Add(string name) { var t = FindName(name) ?? new vdTextstyle { Name = name }; if (!Contains(t)) base.Add(t); return t; }
    }

    public class vdPalette { public Color Background { get; set; } = Color.White; }

    public class vdFlagStack
    {
        readonly Stack<bool> m_Stack = new Stack<bool>();
        public void Push(bool v) => m_Stack.Push(v);
        public void Pop() { if (m_Stack.Count > 0) m_Stack.Pop(); }
        public bool Value => m_Stack.Count > 0 && m_Stack.Peek();
        public int Count => m_Stack.Count;
    }

    public class vdUndoHistory
    {
        public vdFlagStack Enabled { get; } = new vdFlagStack();
        public void PushEnable(bool v) => Enabled.Push(v);
        public void PopEnable() => Enabled.Pop();
    }

    public class vdCommandAction
    {
        public void CmdRotate(vdFigure f, gPoint centre, double rad) => f.Transformby(Matrix.Rotation(centre, rad));
        public void CmdMove(vdFigure f, gPoint from, gPoint to)
        {
            var m = new Matrix();
            m.TranslateMatrix(to.x - from.x, to.y - from.y, 0);
            f.Transformby(m);
        }
    }

    public class vdDocument : vdPrimary
    {
        ulong m_LastHandle;
        internal ulong NewHandle() => ++m_LastHandle;
        public vdDocument()
        {
            Document = this;
            Layers = new vdLayers(this);
            Blocks = new vdBlocks(this);
            Model.Entities.SetUnRegisterDocument(this);
            ActiveLayer = Layers.Add("0");
        }
        public vdLayout Model { get; } = new vdLayout();
        public vdLayout ActiveLayOut => Model;
        public vdLayers Layers { get; }
        public vdLayer ActiveLayer { get; set; }
        public vdBlocks Blocks { get; }
        public vdTextStyles TextStyles { get; } = new vdTextStyles();
        public vdPalette Palette { get; } = new vdPalette();
        public vdCommandAction CommandAction { get; } = new vdCommandAction();
        public vdUndoHistory UndoHistory { get; } = new vdUndoHistory();
        public vdFlagStack FreezeModifyEvents { get; } = new vdFlagStack();
        public bool FreezeActions { get; set; }
        // Set through bririzoLib.vdDocumentExt.IsModified(doc, bool).
        public bool Modified { get; set; }
        /// <summary>
        /// An empty body here; in the library, Redraw repaints the document's display.
        /// </summary>
        public void Redraw(bool b) { }
        /// <summary>
        /// An empty body here; in the library, ZoomExtents changes the view so that all the
        /// drawing's figures fit.
        /// </summary>
        public void ZoomExtents() { }
        public void EnsureDefaults() { if (ActiveLayer == null) ActiveLayer = Layers.Add("0"); }
        public void ClearAll()
        {
            Model.Entities.Clear(); Blocks.Clear(); XProperties.Clear();
            Layers.RemoveAll(l => l.Name != "0");
            ActiveLayer = Layers.Add("0");
        }
        // Drops deleted figures from the model and the blocks, and deleted blocks.
        public void ClearEraseItems()
        {
            Model.Entities.RemoveDeleted();
            Blocks.RemoveAll(b => b.Deleted);
            foreach (var b in Blocks) b.Entities.RemoveDeleted();
        }
        public void AllEntitiesToGray(Color c1, Color c2, bool b)
        {
            foreach (var f in Model.Entities) f.PenColor = new vdColor(Color.Gray);
        }
        public vdInsert AddInsert(string blockName, gPoint at)
        {
            var ins = new vdInsert(this, Blocks.FindName(blockName), at, 0, 1, 1, 1);
            Model.Entities.AddItem(ins);
            return ins;
        }
        // Copies of the selection's figures (inserts take their blocks along) are added to the model.
        public void MergeSelection(vdSelection sel)
        {
            foreach (var f in sel) Model.Entities.AddItem((vdFigure)f.Clone(this));
        }
        public bool LoadFromMemory(MemoryStream ms, bool b)
        {
            ReadText(Encoding.UTF8.GetString(ms.ToArray()));
            return true;
        }
        // The visible model figures drawn as lines on a white bitmap of the box's proportions (longest side 200 px).
        public vdImageDef GetRegionImageDefinitionFromVector(object o, string name, Box bx, int i1, int i2)
        {
            double w = bx?.Width ?? 0, h = bx?.Height ?? 0, m = Math.Max(w, h);
            if (m <= 0) { w = h = m = 1; }
            double s = 200 / m;
            var bmp = new Bitmap(Math.Max(1, (int)Math.Round(w * s)), Math.Max(1, (int)Math.Round(h * s)));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Palette.Background);
                if (bx != null)
                    foreach (var f in Model.Entities.Where(f => !f.Deleted && f.visibility == vdFigure.VisibilityEnum.Visible))
                        foreach (var c in f.Outlines())
                            if (c.Length > 1)
                                g.DrawLines(Pens.Black, c.Select(p => new PointF((float)((p.x - bx.Left) * s), (float)((bx.Top - p.y) * s))).ToArray());
            }
            var def = new vdImageDef { Name = name };
            def.SetUnRegisterDocument(this);
            def.Image.Image = bmp;
            return def;
        }

        // Reads the text drawing format described at the top of this file into this document.
        internal void ReadText(string text)
        {
            var inv = CultureInfo.InvariantCulture;
            vdLayer lay = ActiveLayer;
            foreach (var raw in text.TrimStart('\uFEFF').Split('\n'))
            {
                string line = raw.Trim(), str = null;
                if (line == "" || line[0] == '#') continue;
                int bar = line.IndexOf(" | ");
                if (bar >= 0) { str = line.Substring(bar + 3); line = line.Substring(0, bar); }
                else if (line.EndsWith(" |")) { str = ""; line = line.Substring(0, line.Length - 2); }
                var tk = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string kind = tk[0].ToLowerInvariant();
                if (kind == "layer") { lay = Layers.Add(tk[1]); continue; }
                var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var pts = new List<gPoint>();
                var nums = new List<double>();
                var words = new List<string>();
                foreach (var t in tk.Skip(1))
                {
                    int eq = t.IndexOf('=');
                    double d;
                    if (eq > 0) opt[t.Substring(0, eq)] = t.Substring(eq + 1);
                    else if (t.Contains(','))
                    {
                        var xy = t.Split(',');
                        pts.Add(new gPoint(double.Parse(xy[0], inv), double.Parse(xy[1], inv)));
                    }
                    else if (double.TryParse(t, NumberStyles.Float, inv, out d)) nums.Add(d);
                    else words.Add(t);
                }
                if (kind == "docx") { foreach (var o in opt) XProperties[o.Key] = o.Value; continue; }
                vdFigure f;
                switch (kind)
                {
                    case "pline":
                        f = new vdPolyline(this, pts.ToArray()) { Flag = words.Contains("closed") ? VdConstPlineFlag.PlFlagCLOSE : VdConstPlineFlag.PlFlagOPEN };
                        break;
                    case "circle":
                        f = new vdPolyline(this, Enumerable.Range(0, 32).Select(i => new gPoint(pts[0].x + nums[0] * Math.Cos(i * Math.PI / 16),
                            pts[0].y + nums[0] * Math.Sin(i * Math.PI / 16))).ToArray()) { Flag = VdConstPlineFlag.PlFlagCLOSE };
                        break;
                    case "rect":
                        f = new vdRect(this, pts[0], pts[1]);
                        break;
                    case "text":
                    case "attdef":
                        var tx = kind == "text" ? new vdText() : new vdAttribDef { TagString = words.FirstOrDefault() ?? "" };
                        tx.SetUnRegisterDocument(this);
                        tx.TextString = str ?? ""; tx.InsertionPoint = pts[0]; tx.Height = nums.Count > 0 ? nums[0] : 1;
                        string v;
                        if (opt.TryGetValue("rot", out v)) tx.Rotation = Globals.DegreesToRadians(double.Parse(v, inv));
                        if (opt.TryGetValue("hj", out v)) tx.HorJustify = v == "center" ? VdConstHorJust.vdTextAlignCenter : v == "right" ? VdConstHorJust.vdTextAlignRight : VdConstHorJust.vdTextAlignLeft;
                        if (opt.TryGetValue("vj", out v)) tx.VerJustify = v == "center" ? VdConstVerJust.vdTextAlignVCenter : v == "top" ? VdConstVerJust.vdTextAlignTop : VdConstVerJust.vdTextAlignBottom;
                        f = tx;
                        break;
                    default:
                        throw new FormatException("Unknown drawing line: " + raw);
                }
                f.Layer = lay;
                foreach (var o in opt)
                    if (o.Key == "id") f.XProperties["alcId"] = o.Value;
                    else if (o.Key.StartsWith("x:")) f.XProperties[o.Key.Substring(2)] = o.Value;
                Model.Entities.AddItem(f);
            }
        }
    }
}
