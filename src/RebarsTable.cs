/*
 * Lays out the rebar elements of a sheet as a vdAlcTable. BuildTable fetches the rows, orders them
 * with DoSort and creates the table in PrepareTable. It then adds an optional title row, a header
 * row, one detail row for each element whose measurement layer is not frozen, and an optional
 * totals row. SetValues adds to the two sum fields and SetTotals reads them, so totals must come
 * after all detail rows. Throughout the file, j counts only visible columns, so a cell index
 * always matches a slot in CellWidthsArray.
 */
using bririzoLib;
using bririzoLibrary;
using bririzoMsrmntsBase;
using ILStandardLIB;
using ILVSLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace quabeTro
{
   /// <summary>
   /// Builds the bar-bending schedule as a table on the sheet. The running totals are fields,
   /// reset at the start of each BuildTable call.
   /// </summary>
   public class RebarsTable : MsrmntsTable
   {
      /// <summary>
      /// Sums of the already rounded total-length and weight values from the detail rows. SetTotals
      /// reads them, and BuildTable zeroes them before each build.
      /// </summary>
      double m_SumTotalLen = 0.0;
      double m_SumWeight = 0.0;
      #region Overriden Methods
      public RebarsTable(IProjectDomainExt proj) : base(proj) { }
      #endregion
      #region Private Methods
      /// <summary>
      /// Gives the number of table columns: it sizes CellWidthsArray and matches the highest j plus
      /// one used by the other methods.
      /// </summary>
      int VisibleColumns(List<RebarsTableColumn> clmns)
      {
         int count = 0;
         foreach (RebarsTableColumn clmn in clmns)
         {
            if (clmn.Visible) count++;
         }
         return count;
      }
      /// <summary>
      /// Builds a per-cell name from the table's RebarsTableId and the 1-based column and row. For
      /// example, the cell at 0-based column 2 and row 5 gives RebarTable_&lt;id&gt;_3_6.
      /// </summary>
      string BlockName(vdAlcTable tbl, TableCellID cellId) {
         return string.Format("RebarTable_{0}_{1}_{2}", tbl.GetXPropStr("RebarsTableId"), cellId.Column + 1, cellId.Row + 1);
      }
      /// <summary>
      /// Finds the element's figure by measurement id and element id, and builds a block fitted to
      /// the cell's bounding box, with dimension text height converted from cm. The block becomes
      /// the cell's custom block.
      /// </summary>
      void AddFigure(vdDocument doc, RebarsTableSpec rts, vdAlcCell cl, DataRow dr)
      {
         vdEntities figEntities = new vdEntities();
         figEntities.SetUnRegisterDocument(doc);
            vdFigure fig = REShapeUtils.GetRebarElmntFig(doc, dr["MREMsrmntId"].ToString(), dr["MREId"].ToString());
            // With no figure the cell gets no block, but SetValues still tags it ctCustomBlock.
            if (fig == null) return;

         vdBlock bl = REShapeUtils.GetRebarElmntFigBlock(Proj, 
            new Guid(dr["MREId"].ToString()), fig, new Guid(dr["MRELibShapeId"].ToString()), new Guid(dr["MRETblLibShapeId"].ToString()),
         BlockName(cl.TableOwner, cl.CellID), ilLIB.o2i(dr["MRERotation"], 0), ((vdFigure)cl.TableOwner).Layer,
            true, cmTodu(doc, rts.Params.DimensionsTextHeight), rts.Params.ShowDimensions == 1, true,
            rts.Params.ShapeColor, rts.Params.DimensionsColor, ((vdFigure)cl).BoundingBox)
         as vdBlock;

         cl.CustomBlock = bl;
      }
      /// <summary>
      /// Fills one detail row, walking the columns in sorted order and skipping hidden ones so that
      /// cell j lines up with its width.
      /// </summary>
      void SetValues(vdDocument doc, vdAlcTable tbl, int row, RebarsTableSpec rts, DataRow dr)
      {
         int j = -1;
         foreach (RebarsTableColumn clmn in rts.ColumnsSorted)
         {
            if (!clmn.Visible) continue;
            j++;

            vdAlcCell cl = tbl.GetCell(row, j);
            // Only the first visible cell carries the RowType tag for the whole row.
            if (j == 0) cl.SetXProp("RowType", (int)RowTypes.rtDetail);
            object obj = dr[clmn.FieldName];
            if (obj != null)
            {
               // The shape-image column shows a drawn figure instead of text.
               if (string.Compare(clmn.FieldName, "MREShpImage", true) == 0)
               {
                  AddFigure(doc, rts, cl, dr);
                  cl.SetXProp("CellType", (int)CellTypes.ctCustomBlock);
               }
               else
               {
                  string data = obj.ToString();
                  var enumCol = ILStandardLIB.ilStandardLIB.ObjectToEnum<RebarsTableColumns>(clmn.Clmn);
                  double val = 0.0;
                  if (clmn.IsFloat)
                  {
                     // The value is rounded before it is shown and before it is summed. For
                     // example, two rows of 1.234 with 2 decimals add 1.23 + 1.23 = 2.46 to the
                     // sum, not 2.47.
                     val = Math.Round(ilLIB.o2d(dr[clmn.FieldName]), clmn.DecimalsNo);
                     data = val.ToString(string.Format("F{0}", clmn.DecimalsNo));
                     cl.SetXProp("CellType", (int)CellTypes.ctFloat);
                  }
                  else
                     cl.SetXProp("CellType", (int)CellTypes.ctStandardText);

                  // val stays 0 for a column that is not IsFloat, so a total-length or weight
                  // column that is not marked as float adds nothing to the sums.
                  switch (enumCol)
                  {
                     case RebarsTableColumns.mreTotalLength:
                        m_SumTotalLen += val;
                        break;

                     case RebarsTableColumns.mreWeight:
                        m_SumWeight += val;
                        break;

                     case RebarsTableColumns.mreCount:
                        data = ilLIB.Func2View(data);
                        break;

                     // The description column shows the row's MSRMNTDescr rather than the column's
                     // own field.
                     case RebarsTableColumns.mreDescription:
                        data = dr["MSRMNTDescr"].ToString();
                        break;

                     case RebarsTableColumns.mreShpIdentifier:
                        break;
                  }

                  cl.TextString = data;
               }
            }
            // Alignment and the detail style are applied even when the cell received no value.
            cl.HorAlignment = (HorizontalAlignmentConstants)clmn.HorAlignment;
            cl.TxtStyle = DetailStyle(tbl.Document);
         }
      }
      /// <summary>
      /// Looks up the style by name and creates it only if it is missing, so repeated builds share
      /// one style. Bold and italic are set only at creation, so an existing style keeps whatever
      /// settings it already has.
      /// </summary>
      vdTextstyle HeaderStyle(vdDocument doc)
      {
         string nm = "alcRebarTableHeaderStyle";
         vdTextstyle ts = doc.TextStyles.FindName(nm);
         if (ts == null)
         {
            ts = doc.TextStyles.Add(nm);
            ts.Extra.Bold = true;
            ts.IsItalic = true;
         }
         return ts;
      }
      /// <summary>
      /// Same find-or-create pattern as HeaderStyle, but with default style settings.
      /// </summary>
      vdTextstyle DetailStyle(vdDocument doc)
      {
         string nm = "alcRebarTableDetailStyle";
         vdTextstyle ts = doc.TextStyles.FindName(nm);
         if (ts == null)
         {
            ts = doc.TextStyles.Add(nm);
         }
         return ts;
      }
      /// <summary>
      ///  Set headerRow with column description
      /// </summary>
      void SetHeaders(vdAlcTable tbl, List<RebarsTableColumn> clmns, int row)
      {
         int j = -1;
         int jall = -1;
         foreach (RebarsTableColumn c in clmns)
         {
            jall++;
            if (!c.Visible) continue;

            j++;
            vdAlcCell cl = tbl.GetCell(row, j);
            cl.TextString = c.Description;
            cl.HorAlignment = HorizontalAlignmentConstants.htCenter;
            cl.TextHeight = tbl.TextHeight * 1.1;
            cl.TxtStyle = HeaderStyle(tbl.Document);
            cl.SetXProp("ColCharsNo", clmns[jall].Width);
            if (j == 0) cl.SetXProp("RowType", (int)RowTypes.rtHeader);
         }
      }
      /// <summary>
      /// Only the total-length and weight cells get text, formatted with that column's DecimalsNo;
      /// every other cell in the row stays empty.
      /// </summary>
      void SetTotals(vdAlcTable tbl, List<RebarsTableColumn> clmns, int row)
      {
         int j = -1;
         int jall = -1;
         foreach (RebarsTableColumn c in clmns)
         {
            jall++;
            if (!c.Visible) continue;

            j++;
            vdAlcCell cl = tbl.GetCell(row, j);
            switch ((RebarsTableColumns)ILStandardLIB.ilStandardLIB.ObjectToEnum<RebarsTableColumns>(c.Clmn))
            {
               case RebarsTableColumns.mreTotalLength:
                  cl.TextString = m_SumTotalLen.ToString(string.Format("F{0}", c.DecimalsNo));
                  break;

               case RebarsTableColumns.mreWeight:
                  cl.TextString = m_SumWeight.ToString(string.Format("F{0}", c.DecimalsNo));
                  break;
            }
            if (j == 0) cl.SetXProp("RowType", (int)RowTypes.rtTotal);
         }
      }
      void SetTitle(vdAlcTable tbl, RebarsTableSpec rts, int row)
      {
         vdAlcCell cl = tbl.GetCell(row, 0);
         // Merges the first cell across all columns so the title spans the table; its text is 1.3
         // times the table height.
         tbl.Merge(cl, tbl.Columns - 1, true);
         cl.TextString = rts.Params.Description;
         cl.HorAlignment = HorizontalAlignmentConstants.htCenter;
         cl.TextHeight = tbl.TextHeight * 1.3;
         cl.TxtStyle = HeaderStyle(tbl.Document);
         cl.SetXProp("RowType", (int)RowTypes.rtTitle);
      }
      /// <summary>
      /// Creates an empty table on the rebars-table layer. The layer is unfrozen and made active so
      /// the table lands and shows there. The insertion point is read before unfreezing.
      /// </summary>
      vdAlcTable PrepareTable(vdDocument doc, DataTable sourceDt, RebarsTableSpec rts, ref StringArray sr)
      {
         vdLayer lay = doc.GetLayer(SpecialLayers.slRebarsTable, true);
         gPoint insp = GetInsPoint(doc, lay, false);

         lay.SetFrozen(false, false, false);
         doc.ActiveLayer = lay;

         vdAlcTable tb = new vdAlcTable(doc);
         tb.SetXProp("RebarsTableId", Guid.NewGuid().ToString());
         tb.SetXProp("RebarsTableSpecCode", rts.Params.Code);
         tb.Layer = lay;
         tb.PenColor = new vdColor(rts.Params.FrameColor);
         tb.TextColor = rts.Params.TextColor;
         tb.InsertionPoint = insp;
         tb.LineWeight = VectorDraw.Professional.Constants.VdConstLineWeight.vdLnWt015;

         tb.TextHeight = cmTodu(doc, rts.Params.TextHeight);
         tb.CellHeight = cmTodu(doc, rts.Params.RowHeight);
         tb.CellMargin = ilAppSettings.AppSettings.CellMargin;
         int clmnsno = VisibleColumns(rts.ColumnsSorted);
         tb.CellWidthsArray = new DoubleArray(clmnsno);
         // sr holds one empty string per visible column and is reused as the template for every
         // AddRow call.
         sr = new StringArray();
         for (int i = 0; i < rts.ColumnsSorted.Count; i++)
            if (rts.ColumnsSorted[i].Visible) sr.AddItem("");

         int j = -1;
         int jall = -1;
         string meta = "";
         foreach (RebarsTableColumn c in rts.ColumnsSorted)
         {
            jall++;
            if (!c.Visible) continue;

            j++;
            tb.CellWidthsArray[j] = cmTodu(tb.Document, rts.ColumnsSorted[jall].Width);
            string s = c.AuxFieldName;
            if (string.IsNullOrEmpty(s)) s = c.FieldName;
            // Writes one metadata line per visible column, using AuxFieldName when it is set. For
            // example: "Name=MRECode;Type=System.String;Length=-1". A DataColumn without a length
            // limit reports MaxLength -1.
            meta += (string.IsNullOrEmpty(meta) ? "" : "\n") + string.Format("Name={0};Type={1};Length={2}",s,
               sourceDt.Columns[s].DataType, sourceDt.Columns[s].MaxLength);
         }
         tb.SetXProp("TableClmnFields", meta);

         return tb;
      }
      /// <summary>
      /// Splits each MRECode at its first "." into two sort keys. For example, "12.3" gives "12"
      /// and "3". Each key sorts as an integer only if every row's part passes ilLIB.IsInteger. A
      /// single non-integer value turns that key into a text sort for all rows, so "10" then sorts
      /// before "2". The DataTable rejects a part longer than the 10-character MaxLength.
      /// </summary>
      DataRow[] DoSort(DataTable dt)
      {
         dt.Columns.Add("SortFldstr1", typeof(string)).MaxLength = 10;
         dt.Columns.Add("SortFldstr2", typeof(string)).MaxLength = 10;
         dt.Columns.Add("SortFldint1", typeof(int));
         dt.Columns.Add("SortFldint2", typeof(int));

         bool bSortFldInt1 = true;
         bool bSortFldInt2 = true;
         foreach (DataRow dr in dt.Rows)
         {
            string s1 = dr["MRECode"].ToString();
            string code01 = ILStandardLIB.ilStandardLIB.StrUpToToken(ref s1, ".").Trim();
            string code02 = s1.Trim();
            if (!ilLIB.IsInteger(code01)) bSortFldInt1 = false; else dr["SortFldint1"] = code01;
            if (!ilLIB.IsInteger(code02)) bSortFldInt2 = false; else dr["SortFldint2"] = code02;
            dr["SortFldstr1"] = code01;
            dr["SortFldstr2"] = code02;
         }
         // An empty filter selects every row; only the returned array is ordered, not the table
         // itself.
         DataRow[] drarr = dt.Select("", string.Format("{0} Asc, {1} Asc", (bSortFldInt1 ? "SortFldint1" : "SortFldstr1"),
            (bSortFldInt2 ? "SortFldint2" : "SortFldstr2")));
         return drarr;
      }
      #endregion
      #region Public Methods
      /// <summary>
      /// Shows the wait cursor during the build; the finally block puts the previous cursor back
      /// even if a step throws.
      /// </summary>
      public void BuildTable(vdDocument doc, Guid docId, RebarsTableSpec rts)
      {
         Cursor cl = Cursor.Current;
         try
         {
            Cursor.Current = Cursors.WaitCursor;
            // Resetting the sums keeps the totals of an earlier build out of this one.
            m_SumTotalLen = 0.0;
            m_SumWeight = 0.0;
            DataTable dt = Proj.Services.ProjectsHostServices.GetSheetRebarElements(docId);

            DataRow[] drarr = DoSort(dt);
            StringArray sr = null;
            vdAlcTable tb = PrepareTable(doc, dt, rts, ref sr);

            // row is the index of the most recently added row; it starts at -1 so the first AddRow
            // gives row 0.
            int row = -1;
            if (!string.IsNullOrEmpty(rts.Params.Description))
            {
               row++;
               tb.AddRow(sr);
               SetTitle(tb, rts, row);
            }
            row++;
            tb.AddRow(sr);
            SetHeaders(tb, rts.ColumnsSorted, row);

            foreach (DataRow dr in drarr)
            {
               // Elements whose measurement layer, found by its MSRMNTGID property, is frozen get
               // no row and add nothing to the totals.
               if (doc.GetLayerOnXProp("MSRMNTGID", dr["MREMsrmntId"].ToString()).IsFrozen()) continue;
               row++;
               tb.AddRow(sr);
               SetValues(doc, tb, row, rts, dr);
            }

            if (rts.Params.ShowTotals == 1)
            {
               row++;
               tb.AddRow(sr);
               SetTotals(tb, rts.m_ColumnsSorted, row);
            }

            // Background settings are applied once all rows exist. The table is then added to the
            // active layout and the view is zoomed to the extents and redrawn.
            tb.UseDifferentCells = true;
            tb.BackGroundColor = rts.Params.BackgroundColor;
            tb.FillWithBkColor = rts.Params.BackgroundVisible == 1 ? true : false;
            doc.ActiveLayOut.Entities.Add(tb);
            doc.ZoomExtents();
            doc.Redraw(true);
         }
         finally
         {
            Cursor.Current = cl;
         }
      }
      #endregion
   }
}
