using System.Collections.Generic;
using System.Drawing;

namespace quabeTro
{
    /// <summary>
    /// The columns of a bar schedule table.
    /// </summary>
    public enum RebarsTableColumns
    {
        mreTotalLength,
        mreWeight,
        mreCount,
        mreDescription,
        mreShpIdentifier
    }

    /// <summary>
    /// One column of a bar schedule: the field it shows, its heading, width in cm and format.
    /// </summary>
    public class RebarsTableColumn
    {
        public RebarsTableColumns Clmn { get; set; }
        public bool Visible { get; set; }
        public bool IsFloat { get; set; }
        public string FieldName { get; set; }
        public string AuxFieldName { get; set; }
        public string Description { get; set; }
        public int DecimalsNo { get; set; }
        public int HorAlignment { get; set; }
        public double Width { get; set; }
    }

    /// <summary>
    /// The look of a bar schedule table; sizes are in cm.
    /// </summary>
    public class RebarsTableParams
    {
        public string Description { get; set; }
        public string Code { get; set; }
        public int ShowDimensions { get; set; }
        public int ShowTotals { get; set; }
        public int BackgroundVisible { get; set; }
        public double DimensionsTextHeight { get; set; }
        public double TextHeight { get; set; }
        public double RowHeight { get; set; }
        public Color ShapeColor { get; set; }
        public Color DimensionsColor { get; set; }
        public Color FrameColor { get; set; }
        public Color TextColor { get; set; }
        public Color BackgroundColor { get; set; }
    }

    /// <summary>
    /// A bar schedule specification: its parameters and its columns in display order.
    /// </summary>
    public class RebarsTableSpec
    {
        public RebarsTableParams Params { get; set; } = new RebarsTableParams();
        public List<RebarsTableColumn> m_ColumnsSorted = new List<RebarsTableColumn>();
        public List<RebarsTableColumn> ColumnsSorted => m_ColumnsSorted;
    }
}
