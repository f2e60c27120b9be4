namespace quabeTro
{
    /// <summary>
    /// Marks a node of the rebars tree.
    /// </summary>
    public interface IMsrmntRebarsTreeNode
    {
    }
}
