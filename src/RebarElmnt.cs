/*
 * Holds one rebar element of a rebars measurement: its values are read from and written back to a
 * row of the measurement's rebar-elements table, and its drawing figures are found by tagging them
 * with the element id and a figure type in XProps. Setters for the inputs (length, size code,
 * spacing, allotment length, bar count, element count) rerun DoCalcs, which derives the total
 * bars, total length and weight. Figures also drive values the other way: UpdateFigure and
 * Calculate read the shape and the allotment polyline and push lengths into the setters, with two
 * flags stopping those setters from deleting the very figures they read. Property changes mark the
 * element modified, and Save writes the fields, shape parameters and formulae to the tables and,
 * on request, saves the whole measurement. New codes come from GetCode, which starts from a code
 * stored on the drawing and skips codes already used on the sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using ILVSLib;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.ActionUtilities;
using VectorDraw.Professional.vdObjects;
using ILStandardLIB;
using VectorDraw.Serialize;
using VectorDraw.Professional.PrimaryObjects;
using VectorDraw.Geometry;
using VectorDraw.Render;
using bririzoLib;
using bririzoLibrary;
using bririzoMsrmntsBase;
using VectorDraw.Professional.vdPrimaries;
using System.ComponentModel;


namespace quabeTro
{
    //==============================================================
    #region Rebar_Classes ****
    //==============================================================
    public class RebarElmnt : INotifyPropertyChanged, IRebarElmnt
    {
        //==============================================================
        #region RebarElmnt - Constants, Variables & Properties ****
        //==============================================================


        public const string xpropMREId = "MREId";
        /// <summary>
        /// Keys of XProps set on drawing figures: MREId ties a figure to its element, MREFigType
        /// holds one of the FigType values as text, and IsLabel is "1" on the label insert.
        /// </summary>
        public const string xpropMREFigType = "MREFigType";
        public const string xpropIsLabel = "IsLabel";
        public const string xpropSideLengths = "SideLengths";
        /// <summary>
        /// Document-level XProp holding the code written by Save when it saves the measurement;
        /// GetCode starts numbering from it.
        /// </summary>
        private const string xpropRECode = "RECode";
        /// <summary>
        /// Figure kinds; GetFigs compares them with the MREFigType XProp as strings, e.g. "2" for
        /// allotment-length figures.
        /// </summary>
        public const int FigTypeShp = 1,
                         FigTypeAllctnLen = 2,
                         FigTypeMarkingFigure = 3;

        private double m_MRELength = 0;
        private string m_MRELengthAnalysis = "";
        private double m_MREWeight = 0;
        private int m_MRETotalBarsNo = 0;
        private String m_MRERebarSizeCode = "";
        private double m_MRERebarSizeWeight = 0;
        private String m_MREMarkingFig = "";
        private double m_MREMarkingFigSize = 0;
        private double m_MREAllctnLen = 0;
        private double m_MRETotalLen = 0;

        /// <summary>
        /// Both flags are switched off only inside try/finally blocks that switch them back on, so
        /// a failing setter can't leave clearing disabled.
        /// </summary>
        private bool m_ClearAllctnLenFigs = true;   // Used to turn off the clearing of the alloc lenght when we need to changr the allotment length without regeneration
        private bool m_ClearMarkingFigures = true;   // Used to turn off the clearing of the marking figures when we need to changr the marking figures without regeneration

        private Guid m_MREWBSId;
        private Guid m_MRERebarTypeId;
        private Guid m_MRELibShapeId;
        private Guid m_MRETblLibShapeId;

        private double m_MRESpacing = 0;

        /// <summary>
        /// m_MREVisibilityMode 1 shows the figures; FigureVisibility hides them for any other
        /// value.
        /// </summary>
        private int m_MREObjPos = 0,
                    m_MREBarsNo = 0,
                    m_MREElmntsNo = 0,
                    m_MREVisibilityMode = 1;

        /// <summary>
        /// m_MRECodeExisting keeps the code as last loaded by SetValues; Save compares it with
        /// MRECode to decide whether the drawing's code XProp is rewritten.
        /// </summary>
        private string m_MRECode = "",
                        m_MRECodeExisting = "",
                        m_MREDescr = "";

        private byte[] m_MREShpImage = null;

        /// <summary>
        /// All table and drawing access goes through this; while it is null, m_Doc and Proj are
        /// null and Enabled is false.
        /// </summary>
        public IMsrmntRebars Msrmnt { get; set; }

        private int m_MRERotation = 0;


        #region Properties ---------------------------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shape parameters and formulae, kept in step with the measurement's params and formulae
        /// tables by ParamsFromMsrmnt and ParamsToMsrmnt.
        /// </summary>
        public List<IMsrmntParam> ShpInMsrmntParams { get; set; }
        public List<IMsrmntFormula> ShpInMsrmntFormulae { get; set; }

        public bool Modified { get { return m_Modified; } }

        public bool Enabled
        {
            // Returns true if attached to a msrmnt
            get { return (this.Msrmnt != null); }
        }

        public Guid MREProjId
        {
            get { return (this.Msrmnt != null) ? this.Msrmnt.MSRMNTProjGID : Guid.Empty; }
        }

        public Guid MREMsrmntId
        {
            get { return (this.Msrmnt != null) ? this.Msrmnt.MSRMNTGID : Guid.Empty; }
        }

        public Guid MREId { get; set; }

        public int MREObjPos
        {
            get { return m_MREObjPos; }
            set
            {
                m_MREObjPos = value;
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRERebarTypeId")]
        public Guid MRERebarTypeId
        {
            get { return m_MRERebarTypeId; }
            set
            {
                m_MRERebarTypeId = value;
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRECode")]
        public String MRECode
        {
            get { return m_MRECode; }
            set
            {
                // The check loads the sheet's saved rebar elements and matches the new code
                // against every row whose MREId differs from this one; ilLIB.MessageExceptionRsrc
                // is called before the assignment. Msrmnt must be set, as its sheet id is read
                // here.
                if (CodeExists(Proj, this.MREId, value, null, this.Msrmnt.MSRMNTDRNGGID)) ilLIB.MessageExceptionRsrc("CodeExists");
                m_MRECode = value;
                // The label insert next to the shape shows the code as its "No" attribute.
                UpdateFigureLabel();
                NotifyPropertyChanged("MRECode");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRELength")]
        public double MRELength
        {
            get { return m_MRELength; }
            set
            {
                m_MRELength = value;
                // DoCalcs runs before the analysis text is cleared, so total length and weight
                // follow the new length, e.g. a length of 0 gives total length 0 and weight 0.
                this.DoCalcs();
                if (ilLIB.IsZero(value)) m_MRELengthAnalysis = ""; // Reset if sth has been deleted
                NotifyPropertyChanged();
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRELengthAnalysis")]
        public string MRELengthAnalysis
        {
            get { return m_MRELengthAnalysis; }
            set
            {
                m_MRELengthAnalysis = value;
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MREVisibilityMode")]
        public int MREVisibilityMode
        {
            get { return m_MREVisibilityMode; }
            set
            {
                m_MREVisibilityMode = value;
                this.FigureVisibility();
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MREDescr")]
        public string MREDescr
        {
            get { return m_MREDescr; }
            set
            {
                m_MREDescr = value;
                NotifyPropertyChanged("MREDescr");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRERebarSizeCode")]
        public string MRERebarSizeCode
        {
            get { return m_MRERebarSizeCode; }
            set
            {
                m_MRERebarSizeCode = value;
                // The static field is shared by all elements and holds the size code last set on
                // any of them.
                m_LastRebarSizeId = value;
                this.DoCalcs();
                NotifyPropertyChanged("");
            }
        }
        private static string m_LastRebarSizeId = "";

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRERebarSizeWeight")]
        public double MRERebarSizeWeight
        {
            get { return m_MRERebarSizeWeight; }
            set
            {
                m_MRERebarSizeWeight = value;
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRESpacing")]
        public double MRESpacing
        {
            get { return m_MRESpacing; }
            set
            {
                // Negative values are ignored without notice. A positive spacing clears MREBarsNo,
                // since DoCalcs treats a fixed bar count and spacing with allotment as
                // alternatives; setting MREBarsNo to 0 doesn't cascade back, because that setter
                // clears the others only for values above 0.
                if (value >= 0)
                {
                    if (value > 0) MREBarsNo = 0;
                    m_MRESpacing = value;
                    this.DoCalcs();
                    NotifyPropertyChanged("");
                }
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MREAllctnLen")]
        public double MREAllctnLen
        {
            get { return m_MREAllctnLen; }
            set
            {
                if (value >= 0)
                {
                    // Same exclusion as MRESpacing. Unless an allotment figure is the source of
                    // this value (flag off), the existing allotment figures are cleared, since
                    // they no longer match the length.
                    if (value > 0) MREBarsNo = 0;
                    m_MREAllctnLen = value;
                    if (m_ClearAllctnLenFigs) DeleteFigsOfType(FigTypeAllctnLen);
                    this.DoCalcs();
                    NotifyPropertyChanged("");
                }
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MREBarsNo")]
        public int MREBarsNo
        {
            get { return m_MREBarsNo; }
            set
            {
                if (value >= 0)
                {
                    // A positive count zeroes spacing and allotment length; both setters then
                    // receive 0, so neither sets MREBarsNo again and nothing recurses. Zeroing the
                    // allotment also clears its figures, and DoCalcs runs three times on this
                    // path, the last time with the final values.
                    if (value > 0)
                    {
                        MRESpacing = 0;
                        MREAllctnLen = 0;
                    }
                    m_MREBarsNo = value;
                    this.DoCalcs();
                    NotifyPropertyChanged("");
                }
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRETotalLen")]
        public double MRETotalLen
        {
            get { return m_MRETotalLen; }
            set
            {
                m_MRETotalLen = value;
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MREMarkingFig")]
        public string MREMarkingFig
        {
            get { return m_MREMarkingFig; }
            set
            {
                m_MREMarkingFig = value;
                // Assign a block 
                this.ReplaceMarkingFigures();
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MREMarkingFigSize")]
        public double MREMarkingFigSize
        {
            get { return m_MREMarkingFigSize; }
            set
            {
                m_MREMarkingFigSize = value;
                // Reassign the block 
                this.ReplaceMarkingFigures();
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MREElmntsNo")]
        public int MREElmntsNo
        {
            get { return m_MREElmntsNo; }
            set
            {
                // Setting the count by hand discards the placed marking figures, as they no longer
                // match it; SetMarkingFigures and DeleteFigure switch this off when the marks
                // themselves set the count.
                if (m_ClearMarkingFigures) DeleteMarkingFigures();
                m_MREElmntsNo = value;
                DoCalcs();
                NotifyPropertyChanged();
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MREWeight")]
        public double MREWeight
        {
            get { return m_MREWeight; }
            set
            {
                // Besides MRECode and MREDescr, this is the only setter that passes its own name,
                // so each DoCalcs run refreshes the element's node in the rebars tree through it.
                m_MREWeight = value;
                NotifyPropertyChanged("MREWeight");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRETotalBarsNo")]
        public int MRETotalBarsNo
        {
            get { return m_MRETotalBarsNo; }
            set
            {
                m_MRETotalBarsNo = value;
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRELibShapeId")]
        public Guid MRELibShapeId
        {
            get { return m_MRELibShapeId; }
            set
            {
                m_MRELibShapeId = value;
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRETblLibShapeId")]
        public Guid MRETblLibShapeId
        {
            get { return m_MRETblLibShapeId; }
            set
            {
                m_MRETblLibShapeId = value;
                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MREWBSId")]
        public Guid MREWBSId
        {
            get { return m_MREWBSId; }
            set
            {
                m_MREWBSId = value;

                NotifyPropertyChanged("");
            }
        }

        [LocalizedDescriptionAttribute(typeof(RebarElmnt), "MRERotation")]
        public int MRERotation
        {
            get { return m_MRERotation; }
            set
            {
                m_MRERotation = value;
                // Passes the rotation on through the shape's UpdateElement when the element has a
                // shape figure.
                UpdateFigure();
                NotifyPropertyChanged("");
            }
        }

        public byte[] MREShpImage
        {
            get { return m_MREShpImage; }
            set
            {
                m_MREShpImage = value;
                NotifyPropertyChanged("");
            }
        }

        #endregion

        #region Properties for runtime info  ---------------------------------------
        public int DecimalsNo
        {
            // Used in calcs, returns the decimals in rustime
            get
            {
                // Falls back to 2 decimals when no drawing or project is attached, e.g. for an
                // element built with the default constructor.
                if (m_Doc == null || Proj == null)
                    return 2;
                else
                    return vdDocumentExt.DrawingPropsOfSheet(m_Doc, Proj).DecimalsNo;
            }
        }

        public Image ShpImage
        {
            get
            {
                if (MREShpImage == null) return null;
                // The stream isn't disposed here; an Image made by Image.FromStream needs its
                // stream kept open for the Image's lifetime.
                MemoryStream ms = new MemoryStream(MREShpImage);
                ms.Position = 0;

                Image iProj = Image.FromStream(ms);
                return iProj;
            }
        }

        

        private vdDocument m_Doc
        {
            // Null unless the element is attached to a measurement that has a layer; GetFigs and
            // GetAuxiliaryFigs return null in that case.
            get { return (Msrmnt == null || Msrmnt.MSRMNTLayer == null) ? null : Msrmnt.MSRMNTLayer.Document; }
        }

        public IProjectDomainExt Proj
        {
            get { return (this.Msrmnt != null) ? this.Msrmnt.Proj : null; }
        }

        #endregion

        // Private
        private bool m_Modified = false;

        #endregion

        //==============================================================
        public RebarElmnt()
        {
                // Subscribing this empty handler keeps PropertyChanged non-null, so
                // NotifyPropertyChanged marks the element modified even when no outside listener
                // exists.
                PropertyChanged += RebarElmnt_PropertyChanged;
        }

        //==============================================================
        public RebarElmnt(MsrmntBase msrmnt, Guid reId)
        {
            this.Msrmnt = msrmnt as MsrmntRebars;
            // Fields are loaded before the handler is attached, and SetValues assigns fields
            // directly, so a freshly loaded element starts unmodified. The as cast gives null for
            // a measurement that isn't a MsrmntRebars.
            Load(reId);
            PropertyChanged += RebarElmnt_PropertyChanged;
        }

        //==============================================================
        public RebarElmnt(MsrmntBase msrmnt, DataRow dr)
        {
            this.Msrmnt = msrmnt as MsrmntRebars;
            // Same as above, but from a row already in hand, without the table lookup.
            SetValues(dr);
            PropertyChanged += RebarElmnt_PropertyChanged;
        }

        //==============================================================
        private void RebarElmnt_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        //==============================================================
        private void NotifyPropertyChanged(string propertyName = "")
        {
                // Only a non-empty name refreshes the element's rebars-tree node; most setters
                // pass "", which raises the event for all properties without touching the tree.
                if (PropertyChanged != null)
                {
                    SetModified(true);
                    if (this.Msrmnt != null && !string.IsNullOrEmpty(propertyName)) MsrmntsRebarsIntfc.RebarsTree(this.Msrmnt.Proj).UpdateNode(this);
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }


        //==============================================================
        public void SetModified(bool isModified)
        {
            m_Modified = isModified;
        }

        // Returns the shape of this element, or null if not defined
        public IShape GetShape()
        {
            // Only the first tagged shape figure is used; AssignFigure clears older shape figures
            // before it tags a new one.
            List<vdFigure> figs = GetFigs(FigTypeShp);
            if ((figs == null) || (figs.Count == 0)) return null;
            Shape sh;
            // MRELibShapeId is set by AssignFigure for shape figures, and ShapeFromLib passes the
            // library shape's id to it.
            if (this.MRELibShapeId != Guid.Empty) sh = new ShapeInLib(this, figs[0]);    // From lib
            else sh = new ShapeInDrawing(this, figs[0]);          // From applic tables
            return sh;
        }

        // Retrieves the rebar element from db
        public void Load(Guid reId)
        {
            // Looks in the measurement's in-memory table, so the row must already be loaded there.
            DataRow dr = this.GetMsrmntRebarElmnt(reId);
            // ilLIB.ThrowExceptionSNH reports the missing row, with its id in the message.
            if (dr == null) ilLIB.ThrowExceptionSNH(string.Format("Rebar element row not found ({0})", reId));
            SetValues(dr);
        }

        // Creates a new element
        public Guid Add(IMsrmntRebars msrmnt)
        {
            // Attaches the element first, because GetCode below needs Proj and m_Doc, which are
            // derived from it.
            this.Msrmnt = msrmnt;
            Guid id = Guid.NewGuid();

            DataRow dr = null;
            dr = Msrmnt.TblMsrmntRebarElements.NewRow();

            // Object-tree columns place the row under the project root and this measurement.
            dr["ObjTreeRootGID"] = Msrmnt.MSRMNTProjGID;
            dr["ObjGID"] = id;
            dr["ObjType"] = "B041";
            dr["ObjParentGID"] = Msrmnt.MSRMNTGID;
            dr["ObjTreeModificationCntr"] = 1;
            dr["ObjPos"] = 999999;

            dr["MREProjId"] = Msrmnt.MSRMNTProjGID;
            dr["MREMsrmntId"] = Msrmnt.MSRMNTGID;
            dr[xpropMREId] = id;
            dr["MRERebarTypeId"] = Guid.Empty;
            // GetCode picks the next free code for the measurement's sheet, starting from the code
            // stored on the drawing.
            dr["MRECode"] = GetCode(Proj, m_Doc, id, this.Msrmnt.MSRMNTDRNGGID);
            dr["MREVisibilityMode"] = 1;
            dr["MREDescr"] = "";
            dr["MRERebarSizeCode"] = "";
            dr["MRESpacing"] = 0;
            dr["MREAllctnLen"] = 0;
            dr["MREBarsNo"] = 0;
            dr["MREMarkingFig"] = ""; ;
            dr["MREMarkingFigSize"] = 0;
            // With MREElmntsNo at 1, the total bars equal the bars of one element.
            dr["MREElmntsNo"] = 1;
            dr["MRELibShapeId"] = Guid.Empty;
            dr["MRETblLibShapeId"] = Guid.Empty;
            dr["MREWBSId"] = MainOps.MainFrmOperations.RebarElmntNewWBSId;
            dr["MREShpImage"] = null;

            dr["MRELength"] = 0;
            dr["MREWeight"] = 0;
            dr["MRETotalBarsNo"] = 0;
            dr["MRERotation"] = 0;
            dr["MRELengthAnalysis"] = "";
            dr["MRERebarSizeWeight"] = 0;
            dr["MRETotalLen"] = 0;

            // RebarElmntUtil.GetValues gets the finished row and the measurement before the row is
            // added; Save calls RebarElmntUtil.StoreValues with the element after a measurement
            // save.
            RebarElmntUtil.GetValues(dr, Msrmnt);
            // Add the DataRow to the table
            Msrmnt.TblMsrmntRebarElements.Rows.Add(dr);

            // Reading the row back fills the fields through SetValues, which also loads params and
            // formulae and leaves the element unmodified.
            SetValues(dr);
            return id;
        }

        static public string GetCode(IProjectDomainExt proj, vdDocument doc, Guid reId, Guid sheetId, DataTable dbREDt = null, DataTable memREDt = null)
        {
            // v0 is the code last saved on the drawing. IsRebarCodeFormatValid fills v1 and v2
            // from it, and each candidate code is v1 followed by the number v2, which is raised
            // while codes are taken. With no stored code, v1 falls back to the settings'
            // RebarCodeFormat.
            string v0 = "";
            if (doc != null) v0 = vdDocumentExt.GetXPropStr(doc, xpropRECode);
            string v1 = "";
            int v2 = 1;
            MeasurementSettings.IsRebarCodeFormatValid(v0, true, out v1, out v2);
            if (String.IsNullOrEmpty(v0)) v1 = MeasurementSettings.MsrmntSettings.RebarCodeFormat;

            DataTable[] dts = new DataTable[] { dbREDt, memREDt };
            // Without a table passed in, the sheet's saved elements are loaded from the project
            // services; memREDt, when given, is searched as well.
            if (dts[0] == null)
            {
                DataSet ds = new DataSet();
                proj.Services.LoadData(Guid.Empty, ds,
                           new HostServices.DataItem[] { HostServices.DataItem.RebarElmnts },
                           new string[] { proj.ProjGID.ToString() },
                           new object[] { new HostServices.RebarElmntsLoadParams { SheetId = sheetId } },
                           HostServices.ObjectUseMode.UseReadOnlyRuntimeValues);
                dts[0] = ds.Tables[0];  // There is only one table here
            }
            // Both tables are checked in turn with the same counter, and again while a pass moves
            // it, so the result is unused in each. A null table is skipped.
            int v2Checked;
            // Example: start R5, with R5 in the first table and R6 in the second. Pass one moves
            // to R6 in the first table's check, then to R7 in the second's. Pass two finds R7 in
            // neither table, so v2 is unchanged and R7 is returned.
            do
            {
                v2Checked = v2;
                foreach (DataTable dt in dts) if (dt != null) while (true)
                    {
                        DataRow[] drs = dt.Select(string.Format("MRECode = '{0}'", v1 + v2.ToString()));
                        // Guid.Empty as reId makes any matching row count as taken.
                        if (!CodeExists(proj, Guid.Empty, null, drs, sheetId)) break;
                        v2++;
                        // The counter is bounded: once it passes 9999, ilLIB.ThrowExceptionSNH is
                        // called.
                        if (v2 > 9999) ilLIB.ThrowExceptionSNH("Smoke test failed");
                    }
            } while (v2 != v2Checked);
            return v1 + v2.ToString();
        }
                
        static private bool CodeExists(IProjectDomainExt proj, Guid reId, string code, DataRow[] drs, Guid sheetId)
        {
            // Given rows are checked as they are; otherwise the sheet's saved elements are loaded
            // and filtered by code, with single quotes doubled for the DataTable filter syntax.
            if (drs == null)
            {
                DataSet ds = new DataSet();
                proj.Services.LoadData(Guid.Empty, ds,
                           new HostServices.DataItem[] { HostServices.DataItem.RebarElmnts },
                           new string[] { proj.ProjGID.ToString() },
                           new object[] { new HostServices.RebarElmntsLoadParams { SheetId = sheetId } },
                           HostServices.ObjectUseMode.UseReadOnlyRuntimeValues);
                drs = ds.Tables[0].Select(string.Format("MRECode = '{0}'", (code ?? "").Replace("'", "''")));
            }

            // A row belonging to the element itself doesn't count, so re-setting an element's own
            // code passes the check; a null code is matched as the empty string.
            foreach (DataRow dr in drs) if (reId != new Guid(dr[RebarElmnt.xpropMREId].ToString()))
                            return true;
            return false;
        }

        void SetValues(DataRow dr)
        {
            // Fields are set directly rather than through the setters, so no DoCalcs, figure
            // deletion, code check or notification happens while loading; derived values come from
            // the row as stored.
            this.MREId = new Guid(dr[xpropMREId].ToString());

            m_MREObjPos = ilLIB.o2i(dr["ObjPos"], 0);
            m_MRERebarTypeId = new Guid(dr["MRERebarTypeId"].ToString());
            m_MRECode = dr["MRECode"].ToString();
            m_MRECodeExisting = m_MRECode;
            m_MRELength = ilLIB.o2d(dr["MRELength"]);
            m_MRELengthAnalysis = dr["MRELengthAnalysis"].ToString();
            m_MREVisibilityMode = ilLIB.o2i(dr["MREVisibilityMode"], 0);
            m_MREDescr = dr["MREDescr"].ToString();
            m_MRERebarSizeCode = dr["MRERebarSizeCode"].ToString();
            m_MRESpacing = ilLIB.o2d(dr["MRESpacing"]);
            m_MREAllctnLen = ilLIB.o2d(dr["MREAllctnLen"]);
            m_MREBarsNo = ilLIB.o2i(dr["MREBarsNo"], 0);
            m_MREMarkingFig = dr["MREMarkingFig"].ToString();
            m_MREMarkingFigSize = ilLIB.o2d(dr["MREMarkingFigSize"]);
            m_MREElmntsNo = ilLIB.o2i(dr["MREElmntsNo"], 0);
            m_MREWeight = ilLIB.o2d(dr["MREWeight"]);
            m_MRETotalBarsNo = ilLIB.o2i(dr["MRETotalBarsNo"], 0);
            m_MRELibShapeId = new Guid(dr["MRELibShapeId"].ToString());
            m_MRETblLibShapeId = new Guid(dr["MRETblLibShapeId"].ToString());
            m_MREWBSId = new Guid(dr["MREWBSId"].ToString());
            m_MRERotation = ilLIB.o2i(dr["MRERotation"], 0);
            // DBNull stands for no image and becomes null.
            m_MREShpImage = (dr["MREShpImage"] == DBNull.Value) ? null : ((byte[])dr["MREShpImage"]);

            // A zero marking size gets the default for the drawing's units, and only when a
            // drawing is attached.
            if (ilLIB.IsZero(m_MREMarkingFigSize) && m_Doc != null && this.Msrmnt != null)  // Let's define a default here initially
                m_MREMarkingFigSize = UnitsLIB.GetDefaultBlockMarkSize(vdDocumentExt.DrngUnit(m_Doc, this.Msrmnt.Proj));

            ParamsFromMsrmnt();
            // Loading ends with the element and the drawing both unmodified, since the fields now
            // equal the row.
            this.SetModified(false);
            if (m_Doc != null) vdDocumentExt.IsModified(m_Doc, false);
        }

        DataRow GetMsrmntRebarElmnt(Guid reId)
        {
            // The first row with this id is used; null when there is none.
            DataRow[] drs = Msrmnt.TblMsrmntRebarElements.Select(string.Format("MREId = '{0}'", reId));
            if (drs.Length == 0) return null;
            return drs[0];
        }

        // Save the element to db
        public bool Save(bool saveMsrmnt = false, IAction action = null, bool createActionIfNull = true)
        {
            // An unmodified element writes nothing and returns false, as does one whose row is
            // gone from the table.
            if (!this.Modified) return false;

            // If we'll be saving the meas and we don't have an action instance, let's create one
            if (saveMsrmnt && action == null && createActionIfNull && ((this.Proj.ProjUI.ActiveModule as IProjectModuleMsrmnts2dUI).CurDocCtrl != null))
            {
                // The new action is a MsrmntRebarsEditRebarElmntAction under the current document
                // control's action list, and is handed to the measurement save below.
                Type actionType = typeof(MsrmntRebarsEditRebarElmntAction);
                MsrmntActionParams mActionParams = new MsrmntActionParams();
                mActionParams.Info = this.Msrmnt;
                mActionParams.ParentActionsList = (this.Proj.ProjUI.ActiveModule as IProjectModuleMsrmnts2dUI).CurDocCtrl.m_ActionsList;
                action = ActionsList.CreateAction(actionType, mActionParams);
            }

            // Update the shape element (the lenght and other fiels e.c.
            IShape sh = this.GetShape();
            if (sh != null) sh.UpdateElement();
            DataRow dr = null;
            if ((dr = GetMsrmntRebarElmnt(this.MREId)) == null)
                return false;

            dr["ObjPos"] = m_MREObjPos;
            dr["MRERebarTypeId"] = m_MRERebarTypeId;
            dr["MRECode"] = MRECode;
            dr["MREVisibilityMode"] = MREVisibilityMode;
            // The description is cut to its first 50 characters and, below, the length analysis to
            // 100, e.g. a 60-character description keeps characters 0 to 49.
            dr["MREDescr"] = (MREDescr.Length <= 50) ? this.MREDescr : this.MREDescr.Substring(0, 50);
            dr["MRERebarSizeCode"] = MRERebarSizeCode;
            dr["MRESpacing"] = MRESpacing;
            dr["MREAllctnLen"] = MREAllctnLen;
            dr["MREBarsNo"] = MREBarsNo;
            dr["MREMarkingFig"] = MREMarkingFig;
            dr["MREMarkingFigSize"] = MREMarkingFigSize;
            dr["MREElmntsNo"] = MREElmntsNo;
            dr["MRELibShapeId"] = MRELibShapeId;
            dr["MRETblLibShapeId"] = MRETblLibShapeId;
            dr["MREWBSId"] = MREWBSId;
            // The image is taken from the shape on each save; without a shape the stored image is
            // cleared.
            dr["MREShpImage"] = (sh != null) ? sh.ShpImage : null;

            dr["MRELength"] = MRELength;
            dr["MRELengthAnalysis"] = (MRELengthAnalysis.Length <= 100) ? this.MRELengthAnalysis : this.MRELengthAnalysis.Substring(0, 100);
            dr["MREWeight"] = MREWeight;
            dr["MRETotalLen"] = MRETotalLen;
            dr["MRERebarSizeWeight"] = this.MRERebarSizeWeight;
            dr["MRETotalBarsNo"] = this.MRETotalBarsNo;
            dr["MRERotation"] = m_MRERotation;

            // Parameters and formulae go to their measurement tables even when the measurement
            // itself isn't saved.
            ParamsToMsrmnt();
            // The code XProp is written only when the measurement is saved, and only if the code
            // differs from the loaded one (ignoring case) or the drawing has no stored code yet.
            if (saveMsrmnt)
            {
                // Store the rebar element code as an xprop too
                if (m_Doc != null) if (String.Compare(m_MRECodeExisting, MRECode, true) != 0 || String.IsNullOrEmpty(vdDocumentExt.GetXPropStr(m_Doc, xpropRECode)))
                        vdDocumentExt.SetXProp(m_Doc, xpropRECode, MRECode);

                // The save skips measurement value calculation and passes this element's id as
                // FocusToNodeId.
                MsrmntSaveParams mparams = new MsrmntSaveParams() { NotifyAfterSave = true, SaveMeasurementDoc = true, SkipMeasurementValuesCalculation = true, Action = action, FocusToNodeId = this.MREId };
                try
                {
                    // Modified is cleared before the measurement save and set again if that save
                    // throws, so a failed save leaves the element marked modified; the exception
                    // is rethrown.
                    this.SetModified(false);
                    this.Msrmnt.Save(mparams);
                } catch
                {
                    this.SetModified(true);
                    throw;
                }
                // RebarElmntUtil.StoreValues runs only after a successful measurement save.
                RebarElmntUtil.StoreValues(this);
            }
            return true;
        }

        // Sets the rotation according to the height-to-width of the bounding box of the shape
        // Scheme:  horizontal -> m_MRERotation = 0, vertical: m_MRERotation = 90
        // Note: vertical means height >= 3 * width
        public void SetRotation(vdFigure fig)
        {
            if (fig == null)
                this.MRERotation = 0;
            else
            {
                Box b = fig.BoundingBox;
                // Example: a box 10 wide and 30 high gives 90, and a box 10 by 29 gives 0; a null
                // figure gives 0. Each result goes through the MRERotation setter, which updates
                // the shape.
                if (b.Height >= 3 * b.Width)
                    this.MRERotation = 90;
                else
                    this.MRERotation = 0;
            }
        }

        /// <summary>
        /// Total bars = fixed count, or else truncate(allotment / spacing) + 1, or else 1, then
        /// times the element count; the quotient is rounded to 9 decimals first, so that 2.4 / 0.2
        /// counts as 12 and not 11.999999999999998. Example: allotment 300, spacing 20, 3 elements
        /// gives (15 + 1) * 3 = 48. Total length = length * 48. Weight = total length * size
        /// weight, rounded to DecimalsNo. An unknown size code gives weight 0.
        /// </summary>
        void DoCalcs()
        {
            DataRow[] drs = bririzoServices.BririzoAppServices.Lib.RebarSizes.Select(string.Format("RSCode = '{0}'", this.MRERebarSizeCode));
            // The default of 1 covers the case with neither a fixed count nor both allotment and
            // spacing, e.g. spacing 20 with allotment 0.
            this.m_MRETotalBarsNo = 1;
            if (MREBarsNo > 0) m_MRETotalBarsNo = MREBarsNo;
            else if (MREAllctnLen > 0 && MRESpacing > 0)
                m_MRETotalBarsNo = ((int)Math.Truncate(Math.Round(MREAllctnLen / MRESpacing, 9))) + 1;
            // An element count of 0 or less leaves the bar total unmultiplied, e.g. 5 bars with 0
            // elements stay 5.
            if (MREElmntsNo > 0) m_MRETotalBarsNo = m_MRETotalBarsNo * MREElmntsNo;
            // These three values go through their setters, so each raises PropertyChanged;
            // MREWeight's named notification refreshes the tree node.
            MRETotalLen = this.MRELength * m_MRETotalBarsNo;
            MRERebarSizeWeight = (drs.Length == 0) ? 0 : ilLIB.s2d(drs[0]["RSWeight"].ToString());
            MREWeight = Math.Round(MRETotalLen * this.MRERebarSizeWeight, DecimalsNo);
        }


        // Note: The line MUST be already added to the drawing
        public void AssignFigure(vdFigure fig, int figType, Guid lbShpId)
        {
            // An attached drawing is needed, since the figure is moved to its active layer.
            if (fig == null) return;
            fig.Layer = m_Doc.ActiveLayer;
            fig.PenColor.ByLayer = true;
            vdFigureExt.UpdateEx(fig);

            // Make sure there is only one of this type el in the document
            this.DeleteFigsOfType(figType);

            // Older figures of this type are cleared before the new one is tagged; in the other
            // order the new figure would match GetFigs and be cleared too.
            fig.SetXProp(xpropMREId, this.MREId);
            fig.SetXProp(xpropMREFigType, figType);
            // Only shape figures set the library shape id, which GetShape uses to choose
            // ShapeInLib; Guid.Empty selects ShapeInDrawing.
            if (figType == FigTypeShp) this.MRELibShapeId = lbShpId;

            // This also applies length
            this.UpdateFigure(fig, figType);
            vdDocumentExt.IsModified(m_Doc, true);
        }

        public void SetMarkingFigures(List<vdInsert> marks)
        {
            // The count is set to marks.Count, replacing the old count rather than adding to it,
            // e.g. 4 marks make MREElmntsNo 4 and DoCalcs multiplies the bars by 4.
            if (marks == null) return;
            
            try {
                // Clearing is switched off so the setter doesn't delete marking figures already on
                // the drawing.
                m_ClearMarkingFigures = false;
                MREElmntsNo = marks.Count;
            } finally {
                m_ClearMarkingFigures = true;
            }
            
            // Each insert is tagged so that GetFigs finds it as a marking figure of this element.
            foreach (vdInsert fig in marks)
            {
                fig.SetXProp(xpropMREId, this.MREId);
                fig.SetXProp(xpropMREFigType, FigTypeMarkingFigure);
            }

            // An empty list still sets the count to 0, but leaves the drawing's modified flag
            // alone.
            if (marks.Count > 0) vdDocumentExt.IsModified(m_Doc, true);
        }

        public void DeleteMarkingFigures()
        {
            // Nothing happens without a drawing or marks; otherwise every tagged mark, including
            // ones already flagged deleted, goes to vdFigureExt.Delete before the erase list is
            // cleared.
            List<vdFigure> figs = GetFigs(FigTypeMarkingFigure);
            if (figs != null && figs.Count > 0)
            {
                foreach (vdFigure fig in figs) vdFigureExt.Delete(fig);
                m_Doc.ClearEraseItems();
                m_Doc.Redraw(true);
                vdDocumentExt.IsModified(m_Doc, true);
            }
        }

        private void ReplaceMarkingFigures()
        {
            // Modify events are frozen for the swap and unfrozen in finally, which also runs on
            // the early return when no block is found.
            try
            {
                // We'll replace the block associated with the marking figures with a new one, according to latest marking figure size and marking figure type
                m_Doc.FreezeModifyEvents.Push(true);
                double sx = 0, sy = 0;
                // sx and sy are the scales GetBlock4Mark returns for the requested mark and size;
                // they are passed to the constructor and also set on Xscale and Yscale.
                vdBlock b = vdDocumentExt.GetBlock4Mark(m_Doc, this.Msrmnt.Proj, MREMarkingFig, MREMarkingFigSize, out sx, out sy);
                if (b == null) return;
                List<vdFigure> figs = GetFigs(FigTypeMarkingFigure);
                if (figs != null && figs.Count > 0)
                {
                    // Only inserts are swapped: a new insert of the new block is placed at the old
                    // insertion point, on the measurement layer and tagged like the old one, and
                    // is added before the old one is deleted; other figure kinds stay as they are.
                    foreach (vdFigure fig in figs) if (fig is vdInsert)
                        {
                            vdInsert ins = new vdInsert(m_Doc, b, (fig as vdInsert).InsertionPoint, 0, sx, sy, 1);
                            ins.Layer = Msrmnt.MSRMNTLayer;
                            ins.Xscale = sx; ins.Yscale = sy;
                            ins.PenColor.ByLayer = true;
                            ins.SetXProp(xpropMREId, this.MREId);
                            ins.SetXProp(xpropMREFigType, FigTypeMarkingFigure);
                            m_Doc.Model.Entities.AddItem(ins);
                            vdFigureExt.Delete(fig);
                        }
                    m_Doc.ClearEraseItems();
                    m_Doc.Redraw(true);
                    vdDocumentExt.IsModified(m_Doc, true);
                }
            }
            finally
            {
                m_Doc.FreezeModifyEvents.Pop();
            }
        }

        void UpdateFigure()
        {
            // Used by the MRERotation setter; without a shape figure nothing happens.
            IShape sh = GetShape();
            if (sh != null) sh.UpdateElement();
        }

        public void DeleteFigure(vdFigure fig, int figType, IActionsList actionsList)
        {
            if (fig == null) return;
            // The delete action is created under the caller's action list and handed to Save,
            // which saves the measurement through it.
            IAction action = ActionsList.CreateAction(typeof(MsrmntDeleteFiguresAction), new MsrmntActionParams() { ParentActionsList = actionsList, Info = this.Msrmnt });
            switch (figType)
            {
                case FigTypeShp:
                    // Deleting the shape zeroes the length, which through its setter also clears
                    // the length analysis and reruns DoCalcs; the stored image is dropped too.
                    MRELength = 0;
                    MREShpImage = null;
                    DeleteFigsOfType(FigTypeShp);
                    ILVSLib.Notifications.NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.EditReQuantityElmnt_ShapeDeletedByUser, this.Msrmnt.MSRMNTProjGID, null));
                    break;
                case FigTypeAllctnLen:
                    // An allotment length of 0 makes DoCalcs fall back to MREBarsNo or to a single
                    // bar.
                    MREAllctnLen = 0;
                    DeleteFigsOfType(FigTypeAllctnLen);
                    break;
                case FigTypeMarkingFigure:
                    try
                    {
                        // Clearing is off so the other marking figures survive; the count drops by
                        // one, e.g. 3 marks become 2 and the bars are then multiplied by 2.
                        m_ClearMarkingFigures = false;
                        MREElmntsNo--;
                    } finally
                    {
                        m_ClearMarkingFigures = true;
                    }
                    break;
            }
            // The figure itself loses its grips and is flagged deleted before the measurement
            // save.
            fig.ShowGrips = false;
            fig.Deleted = true;
            Save(true, action, true);
        }

        /// <summary>
        /// Generic function called when a fig is added to a rebar element; updates the element values from the figure
        /// </summary>
        public void UpdateFigure(vdFigure fig, int figType)
        {
            // Marking figures and other types change nothing here.
            switch (figType)
            {
                case FigTypeShp:
                    // A null shape figure zeroes the length; otherwise values come from GetShape,
                    // that is, the shape figure tagged with this element, and the rotation comes
                    // from this figure's bounding box.
                    if (fig == null)
                    {
                        MRELength = 0;
                    }
                    else
                    {
                        IShape sh = this.GetShape();
                        if (sh != null) sh.UpdateElement();
                    }
                    SetRotation(fig);
                    break;
                case FigTypeAllctnLen:
                    if (fig == null)
                    {
                        MREAllctnLen = 0;
                    } else if (fig is vdPolyline)
                    {
                        vdPolyline pl = fig as vdPolyline;
                        try
                        {
                            // Clearing is off because the polyline being measured is itself an
                            // allotment figure that the setter would otherwise delete.
                            m_ClearAllctnLenFigs = false;
                            // Example: a polyline 299.996 long with 2 decimals gives 300.
                            MREAllctnLen = Math.Round(pl.Length(), this.DecimalsNo);
                        } finally
                        {
                            m_ClearAllctnLenFigs = true;
                        }
                        // Segment lengths, rounded to DecimalsNo, are drawn as red dimensions on
                        // the polyline.
                        REShapeUtils.DrawFigureDimensions(null, Proj, MREId, pl, REShapeUtils.GetSegmentLengths(pl, DecimalsNo), 0, false, System.Drawing.Color.Red);
                    }
                    break;
            }
        }


        private List<vdFigure> GetFigs(int figType)
        {
            // Null without a drawing, and an empty list when nothing matches. Ids are compared
            // ignoring case and types as exact text; figures already flagged deleted are included,
            // so callers such as DeleteFigsOfType skip them.
            if (m_Doc == null) return null;
            List<vdFigure> marks = new List<vdFigure>();
            vdEntities ents = this.Msrmnt.MSRMNTLayer.GetReferenceObjects();
            // Enum all entities in the existing doc
            foreach (vdFigure fig in ents)
                if (String.Compare(this.MREId.ToString(), fig.GetXPropStr(RebarElmnt.xpropMREId), true) == 0 && fig.GetXPropStr(RebarElmnt.xpropMREFigType) == figType.ToString())
                    marks.Add(fig);
            return marks;
        }

        public List<vdFigure> GetAuxiliaryFigs(vdFigure fig)
        {
            // Returns every non-deleted figure carrying this element's id, of any type, including
            // the shape itself, its label and its marking figures.
            if (m_Doc == null) return null;
            List<vdFigure> figs = new List<vdFigure>();
            vdEntities ents = this.Msrmnt.MSRMNTLayer.GetReferenceObjects();
            // Enum all entities in the existing doc
            foreach (vdFigure f in ents)
                if ((!f.Deleted)
                       && String.Compare(f.GetXPropStr(RebarElmnt.xpropMREId), this.MREId.ToString(), true) == 0)
                    figs.Add(f);
            return figs;
        }

        private void DeleteFigsOfType(int figsType)
        {
            List<vdFigure> figs = this.GetFigs(figsType);
            if (figs != null)
            {
                bool hasf = false;  // Refresh flag
                foreach (vdFigure fig in figs)
                {
                    if (fig.Deleted) continue;  // Don't bother with deleted ones
                    hasf = true;
                    // ClearFigure is called with true for each live figure; the drawing is
                    // refreshed once afterwards, and only when something was cleared.
                    REShapeUtils.ClearFigure(fig, true);
                }
            
                if (hasf)
                {
                    m_Doc.ClearEraseItems();
                    m_Doc.Redraw(true);
                }
            }
        }

        public void FigureVisibility()
        {
            // Only shape figures and their companions change; the label and the marking figures
            // keep their visibility.
            if (this.Msrmnt == null || (this.Msrmnt.MSRMNTLayer == null)) return;
            List<vdFigure> figs = GetFigs(FigTypeShp);
            if (figs != null)
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    foreach (vdFigure fig in figs)
                    {
                        if (fig.Deleted) continue;
                        // Mode 1 shows; any other value hides.
                        if (m_MREVisibilityMode == 1) fig.visibility = vdFigure.VisibilityEnum.Visible; else fig.visibility = vdFigure.VisibilityEnum.NotVisible;
                        // The companions are looked up once per shape figure, so several shape
                        // figures repeat the same pass.
                        List<vdFigure> auxFigs = GetAuxiliaryFigs(fig);
                        foreach (vdFigure f in auxFigs)
                        {
                            if (f.Deleted) continue;
                            if (f.GetXPropStr(RebarElmnt.xpropIsLabel) == "1") // Don't affect the label
                                continue;
                            if (f.GetXPropStr(RebarElmnt.xpropMREFigType) == FigTypeMarkingFigure.ToString())  // Don't affect marking figures
                                continue;
                            if (m_MREVisibilityMode == 1) f.visibility = vdFigure.VisibilityEnum.Visible; else f.visibility = vdFigure.VisibilityEnum.NotVisible;
                        }
                    }
                    // The drawing is marked modified and redrawn even when no shape figure exists,
                    // as long as a drawing is attached.
                    vdDocumentExt.IsModified(m_Doc, true);
                    m_Doc.Redraw(true);
                }
                finally { Cursor.Current = Cursors.Default; }
            }
        }

        public void ShapeFromLib(ILibShape libShape, vdFigure fig)
        {
            if (libShape == null) return;
            // Replaces any earlier parameters and formulae with fresh copies of the library
            // shape's, with formula values starting at 0; Save later writes them to the
            // measurement tables through ParamsToMsrmnt.
            ShpInMsrmntParams = new List<IMsrmntParam>();
            ShpInMsrmntFormulae = new List<IMsrmntFormula>();

            foreach (ILibShapeParameter par in libShape.Parameters)
            {
                // Each parameter must be a LibShapeParameter, and each formula below a
                // LibShapeFormula, or the cast throws InvalidCastException.
                LibShapeParameter p = (LibShapeParameter)par;
                MsrmntParam mP = new MsrmntParam();
                mP.Type = p.Type;
                mP.Code = p.Code;
                mP.Value = p.Value;
                this.ShpInMsrmntParams.Add(mP);
            }
            foreach (ILibShapeFormula frm in libShape.Formulae)
            {
                LibShapeFormula lF = (LibShapeFormula)frm;
                MsrmntFormula mF = new MsrmntFormula();
                mF.Code = lF.Code;
                mF.Descr = lF.Descr;
                mF.Formula = lF.Formula;
                mF.Value = 0;
                this.ShpInMsrmntFormulae.Add(mF);
            }
            // Assigning the figure records libShape.ShpId, so GetShape then builds a ShapeInLib.
            this.AssignFigure(fig, FigTypeShp, libShape.ShpId);
        }

        private void ParamsFromMsrmnt()
        {
            // Rebuilds both lists from the measurement's tables, keeping rows whose MPId or MFId
            // equals this element's id as text; SetValues calls this, so every loaded element has
            // non-null lists.
            ShpInMsrmntParams = new List<IMsrmntParam>();
            ShpInMsrmntFormulae = new List<IMsrmntFormula>();
            foreach (DataRow dr in Msrmnt.TblMsrmntParams.Rows) if (dr["MPId"].ToString() == this.MREId.ToString())
                {
                    MsrmntParam mP = new MsrmntParam();
                    mP.Type = Convert.ToInt32(dr["MPType"]);
                    mP.Code = dr["MPCode"].ToString();
                    mP.Value = Convert.ToDouble(dr["MPValue"]);
                    this.ShpInMsrmntParams.Add(mP);
                }
            foreach (DataRow dr in Msrmnt.TblMsrmntFormulae.Rows) if (dr["MFId"].ToString() == this.MREId.ToString())
                {
                    MsrmntFormula mF = new MsrmntFormula();
                    mF.Code = dr["MFCode"].ToString();
                    // A missing formula description becomes an empty string.
                    mF.Descr = (dr["MFDescr"] == DBNull.Value) ? "" : dr["MFDescr"].ToString();
                    mF.Formula = dr["MFFormula"].ToString();
                    mF.Value = Convert.ToDouble(dr["MFValue"]);
                    this.ShpInMsrmntFormulae.Add(mF);
                }
        }

        private void ParamsToMsrmnt()
        {
            // Both lists must be set, as SetValues and ShapeFromLib do. Rows are keyed by element
            // id and code: a missing row is added, and an existing one has its type and value
            // updated; rows whose code is no longer in the list stay in the table.
            foreach (MsrmntParam p in this.ShpInMsrmntParams)
            {
                DataRow[] drs = Msrmnt.TblMsrmntParams.Select(string.Format("(MPId = '{0}') and (MPCode = '{1}')", this.MREId, p.Code));
                if (drs.Length == 0)
                {
                    DataRow dr = Msrmnt.TblMsrmntParams.NewRow();
                    dr["MPProjGID"] = this.MREProjId;
                    dr["MPMsrmntGID"] = this.Msrmnt.MSRMNTGID;
                    dr["MPId"] = this.MREId;
                    dr["MPCode"] = p.Code;
                    dr["MPType"] = p.Type;
                    dr["MPValue"] = p.Value;
                    Msrmnt.TblMsrmntParams.Rows.Add(dr);
                }
                else
                {
                    drs[0]["MPType"] = p.Type;
                    drs[0]["MPValue"] = p.Value;
                }
            }

            foreach (MsrmntFormula f in this.ShpInMsrmntFormulae)
            {
                // Formulae follow the same add-or-update rule by element id and code, updating the
                // description, formula and value.
                DataRow[] drs = Msrmnt.TblMsrmntFormulae.Select(string.Format("(MFId = '{0}') and (MFCode = '{1}')", this.MREId, f.Code));
                if (drs.Length == 0)
                {
                    DataRow dr = Msrmnt.TblMsrmntFormulae.NewRow();
                    dr["MFProjGID"] = this.MREProjId;
                    dr["MFMsrmntGID"] = this.Msrmnt.MSRMNTGID;
                    dr["MFId"] = this.MREId;
                    dr["MFCode"] = f.Code;
                    dr["MFDescr"] = f.Descr;
                    dr["MFFormula"] = f.Formula;
                    dr["MFValue"] = f.Value;
                    Msrmnt.TblMsrmntFormulae.Rows.Add(dr);
                }
                else
                {
                    drs[0]["MFDescr"] = f.Descr;
                    drs[0]["MFFormula"] = f.Formula;
                    drs[0]["MFValue"] = f.Value;
                }
            }
        }


        public void DeleteFigures()
        {
            // Clears shape and allotment figures through DeleteFigsOfType and marks through
            // DeleteMarkingFigures; the element's values aren't touched.
            DeleteFigsOfType(FigTypeShp);
            DeleteFigsOfType(FigTypeAllctnLen);
            DeleteMarkingFigures();
        }


        #region Figure Label / Code ----------------------------------------------------------------

        private vdInsert GetLabelFigure()
        {
            // The label is found among the shape's companions by its IsLabel XProp; no shape, no
            // companions or no label gives null, as does a label that isn't a vdInsert.
            IShape sh = this.GetShape();
            if (sh == null) return null;
            List<vdFigure> figs = GetAuxiliaryFigs(sh.Figure);
            if (figs == null || figs.Count == 0) return null;
            foreach (vdFigure fig in figs) if (fig.GetXPropStr(xpropIsLabel) == "1")
                    return fig as vdInsert;
            return null;
        }

        private void UpdateFigureLabel()
        {
            vdInsert ins = this.GetLabelFigure();
            if (ins != null)
            {
                // The code is shown in the label's "No" attribute.
                ins.AssignAttribute("No", this.MRECode);
                ins.UpdateEx();
                vdDocumentExt.IsModified(m_Doc, true);
            }
        }
        #endregion


        #region Mros ----------------------------------------------------------------------

        // Recalculates the length from the shape and the allotment length from its figure
        public void Calculate()
        {
            // The shape recalculates the length itself; without a shape, length and analysis are
            // reset, which reruns DoCalcs.
            IShape sh = this.GetShape();
            if (sh != null) sh.CalcLength();
            else
            {
                MRELength = 0;
                MRELengthAnalysis = "";
            }

            List<vdFigure> figs = this.GetFigs(FigTypeAllctnLen);
            // Only the first allotment figure counts, and only if it is a polyline; otherwise the
            // allotment length keeps its value.
            if (figs != null && figs.Count > 0 && figs[0] is vdPolyline)
                try
                {
                    // The length comes from the figure, so that figure is not deleted.
                    m_ClearAllctnLenFigs = false;
                    MREAllctnLen = Math.Round((figs[0] as vdPolyline).Length(), this.DecimalsNo);
                } finally { m_ClearAllctnLenFigs = true; }
            // The element is marked modified even if no value changed, so the next Save writes the
            // row.
            this.SetModified(true);
        }
        #endregion
    }
    #endregion
    //==============================================================
}
