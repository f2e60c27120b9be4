using System;

namespace quabeTro
{
    /// <summary>
    /// The fields of a rebar element that its tree node shows.
    /// </summary>
    public interface IRebarElmnt
    {
        Guid MREId { get; }
        string MREDescr { get; }
        string MRECode { get; }
        double MREWeight { get; }
    }
}
