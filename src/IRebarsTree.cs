namespace quabeTro
{
    /// <summary>
    /// Marks the rebars tree of a project.
    /// </summary>
    public interface IRebarsTree
    {
    }
}
