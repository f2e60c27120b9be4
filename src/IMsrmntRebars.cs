/*
 * Declares what a rebars measurement offers on top of IMsrmntBase: its identifiers, the original
 * id, sheet id and row state it is compared against, its four data tables, its drawing layer and
 * document, its project, and a Save that takes save parameters.
 */
using System;
using System.Data;
using bririzoLib;
using bririzoMsrmntsBase;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace quabeTro
{
    /// <summary>
    /// A rebars measurement as its elements and the rebars tree use it.
    /// </summary>
    public interface IMsrmntRebars : IMsrmntBase
    {
        Guid RootMsrmntId { get; }
        Guid MSRMNTGID { get; }
        Guid MSRMNTDRNGGID { get; }
        Guid MsrmntIdOriginal { get; }
        Guid MsrmntSheetIdOriginal { get; }
        DataRowState MsrmntRowStateOriginal { get; }
        DataTable TblMsrmnt { get; }
        DataTable TblMsrmntRebarElements { get; }
        DataTable TblMsrmntParams { get; }
        DataTable TblMsrmntFormulae { get; }
        vdLayer MSRMNTLayer { get; }
        vdDocument Document { get; }
        IProjectDomainExt Proj { get; }
        void Save(MsrmntSaveParams saveParams);
    }
}
