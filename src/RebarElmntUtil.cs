/*
 * Holds the rebar settings last used, as static state shared by every caller, so that new rebar
 * element rows start with them. StoreValues records the settings of one element, and GetValues
 * later writes them into a data row. The list of marking figures is read once from the
 * count-blocks folder, sorted and then cached.
 */
using System;
using System.Data;
using System.IO;
using ILVSLib;
using bririzoLib;
using ILStandardLIB;
using Licensing;

namespace quabeTro
{
    public static class RebarElmntUtil
    {
        /// <summary>
        /// Stays null until MarkingFigures is first read. There is no setter, so files added to the
        /// folder after that first read are never seen.
        /// </summary>
        private static string[] m_MarkingFigures = null;
        /// <summary>
        /// These fields are filled by StoreValues and read back, through their properties, by
        /// GetValues.
        /// </summary>
        private static string m_MarkingFigure = string.Empty;
        private static double m_MarkingFigSize = 0;
        private static Guid m_RebarTypeId = Guid.Empty;
        private static Guid m_WBSId = Guid.Empty;
        private static string m_RebarSizeCode = string.Empty;

        public static string[] MarkingFigures
        {
            get
            {
                if (m_MarkingFigures == null)
                {
                    m_MarkingFigures = Directory.GetFiles(bririzoLibExt.CountBlocksPath);
                    for (int i = 0; i < MarkingFigures.Length; i++)
                    {
                        string ext = Path.GetExtension(MarkingFigures[i]);
                        if (String.Compare(MarkingFigures[i], "dwg") == 0)
                        {
                            if (!LicenseController.FeatureSupported(LicenseController.dwg))
                                continue;
                        }
                        MarkingFigures[i] = Path.GetFileNameWithoutExtension(MarkingFigures[i]);
                    }
                    Array.Sort(m_MarkingFigures);
                }
                return m_MarkingFigures;
            }
        }

        public static string MarkingFigure
        {
            get
            {
                // When no figure has been stored, the first sorted figure is the default. If the
                // folder is empty, the value stays empty.
                if (String.IsNullOrEmpty(m_MarkingFigure))
                    if (MarkingFigures.Length > 0)
                        m_MarkingFigure = MarkingFigures[0];
                return m_MarkingFigure;
            }
        }

        public static double MarkingFigSize
        {
            get
            {
                return m_MarkingFigSize;
            }
        }

        public static Guid RebarTypeId
        {
            get
            {
                return m_RebarTypeId;
            }
        }

        public static Guid WBSId
        {
            get
            {
                return m_WBSId;
            }
        }

        public static string RebarSizeCode
        {
            get
            {
                return m_RebarSizeCode;
            }
        }

        /// <summary>
        /// Overwrites all five remembered values, including empty or zero ones, so the next row
        /// copies this element exactly.
        /// </summary>
        public static void StoreValues(RebarElmnt rebarElmnt)
        {
            m_MarkingFigure = rebarElmnt.MREMarkingFig;
            m_MarkingFigSize = rebarElmnt.MREMarkingFigSize;
            m_RebarTypeId = rebarElmnt.MRERebarTypeId;
            m_WBSId = rebarElmnt.MREWBSId;
            m_RebarSizeCode = rebarElmnt.MRERebarSizeCode;
        }

        public static void GetValues(DataRow dr, IMsrmntRebars msrmnt)
        {
            dr["MREMarkingFig"] = MarkingFigure;
            // A stored size greater than zero wins. Otherwise the default comes from the drawing
            // units of the measurement's document. With no document, the column is left as it was.
            if (MarkingFigSize > 0)
                dr["MREMarkingFigSize"] = MarkingFigSize;
            else if (msrmnt != null && msrmnt.Document != null)
                dr["MREMarkingFigSize"] = UnitsLIB.GetDefaultBlockMarkSize(msrmnt.Document.DrngUnit(msrmnt.Proj));

            dr["MRERebarTypeId"] = RebarTypeId;
            // Only fills a WBS id the row lacks, so a value already set on the row is kept.
            if (ilLIB.GetGuid(dr["MREWBSId"]) == Guid.Empty)
                dr["MREWBSId"] = WBSId;
            // Turns a null stored code, which StoreValues can copy from an element, into an empty
            // string.
            dr["MRERebarSizeCode"] = String.IsNullOrEmpty(RebarSizeCode) ? String.Empty : RebarSizeCode;
        }
    }
}
