/*
 * Project module of the Measurements kind that carries its own GlobalRebarElmnt, created new for
 * each module.
 */
using bririzoLib;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;
using bririzoProject;

namespace quabeTro
{
    public class ProjectModuleRebars : ProjectModule
    {
        public GlobalRebarElmnt GlblRbr { get; set; }
        public ProjectModuleRebars(IProjectDomainExt proj, Activatar.lncModules projectModuleType) : base(proj, projectModuleType)
        {
            this.GlblRbr = new GlobalRebarElmnt();
        }
    }
}
