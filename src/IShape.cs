namespace quabeTro
{
    /// <summary>
    /// A rebar element's shape as the element sees it: its figure, its preview image and the two
    /// updates it runs.
    /// </summary>
    public interface IShape
    {
        VectorDraw.Professional.vdPrimaries.vdFigure Figure { get; }
        byte[] ShpImage { get; }
        void UpdateElement();
        void CalcLength();
    }
}
