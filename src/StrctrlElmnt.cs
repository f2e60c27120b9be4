/*
 * Form model for a rebars measurement: it copies the description and colour to the measurement,
 * and the description, colour and layer back from it. The layer can only be set by FromMsrmnt and
 * is shown as a handle. A new instance starts with an empty description, red as its ARGB colour
 * and no layer.
 */
using bririzoLib;
using ILVSLib;
using System.Drawing;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;


namespace quabeTro
{
    /// <summary>
    /// The StrctrlElmnt class holds the editable properties of a rebars measurement and copies them to and from it.
    /// </summary>
    public class StrctrlElmnt
    {
        [LocalizedDescriptionAttribute(typeof(StrctrlElmnt), "Descr")]
        public string Descr { get; set; }

        [LocalizedDescriptionAttribute(typeof(StrctrlElmnt), "Clr")]
        public int Clr { get; set; }

        private vdLayer Layer { get; set; }
        public ulong LayerHandle
        {
            get
            {
                // Without a layer the handle is 0.
                return (ulong)(Layer != null ? Layer.Handle.Value : 0);
            }
        }

        public StrctrlElmnt()
        {
            DefaultValues();
        }

        private void DefaultValues()
        {
            Descr = "";
            Clr = Color.Red.ToArgb();
            Layer = null;
        }

        public MsrmntRebars ToMsrmnt(MsrmntRebars msrmnt)
        {
            // Only Descr and Clr are written back; the layer is not, and the same measurement
            // instance is returned.
            msrmnt.MSRMNTDescr = Descr;
            msrmnt.MSRMNTColor = Clr;
            return msrmnt;
        }

        public void FromMsrmnt(MsrmntRebars msrmnt)
        {
            Descr = msrmnt.MSRMNTDescr;
            Clr = msrmnt.MSRMNTColor;
            Layer = msrmnt.MSRMNTLayer;
        }
    }
}
