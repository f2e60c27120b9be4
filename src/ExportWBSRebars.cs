/*
 * Exports the weight of rebars per WBS item to a one-sheet Excel workbook. Execute loads the
 * WBSRebars table through the project services and writes a header row. For each rebar row it
 * looks up the WBS item in the project's WBS table and writes that item's description and weight.
 * The wait cursor is reset in the finally block, even when loading or saving throws.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using ILStandardLIB.LanguageResources;
using ILVSLib;
using ILStandardLIB;
using bririzoLib;
using bririzoMsrmntsBase;
using HostServices;
using VectorDraw.Serialize;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.ComponentOthers;
using FlexCel.Core;
using FlexCel.XlsAdapter;


namespace quabeTro
{
    public class ExportWBSRebars
    {
        IProjectDomainExt m_Proj;
        public ExportWBSRebars(IProjectDomainExt proj)
        {
            m_Proj = proj;
        }

        DataTable LoadWBSRebars()
        {
            DataSet ds = m_Proj.Services.LoadData(m_Proj.OperationId, null, new DataItem[] { DataItem.WBSRebars });
            return ds.Tables[0];
        }

        public void Execute(string fileName)
        {
            try
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                DataTable dtWBSRebars = LoadWBSRebars();

                //create excel file
                ExcelFile xls = new XlsFile(true);
                xls.NewFile(1);
                xls.SetColWidth(1, 7800);

                int row = 1;
                xls.SetCellValue(row, 1, ilStandardLIB.RsrcMngr.rsrcGetMessage("WBSItem"));
                xls.SetCellValue(row, 2, ilStandardLIB.RsrcMngr.rsrcGetMessage("Weight"));

                foreach (var wbsrebarsrow in dtWBSRebars.Rows)
                {
                    // A DBNull or non-GUID value makes the Guid constructor throw, which ends the
                    // whole export without saving.
                    Guid wbsid = new Guid(((System.Data.DataRow)wbsrebarsrow)["WBSId"].ToString());
                    if (wbsid == Guid.Empty) continue;

                    // Rows with no matching WBS item, or with more than one, are skipped.
                    DataRow[] drwp = m_Proj.WBS.Select("WPGID = '" + wbsid.ToString() + "'");
                    if (drwp.Length != 1) continue;

                    // The row counter advances only when a line is written, so skipped rows leave
                    // no gaps under the header at row 1.
                    row++;
                    xls.SetCellValue(row, 1, drwp[0]["WPDescr"].ToString());
                    xls.SetCellValue(row, 2, Convert.ToDouble(((System.Data.DataRow)wbsrebarsrow)["Weight"].ToString()));
                }

                xls.Save(fileName);
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }
    }
}
