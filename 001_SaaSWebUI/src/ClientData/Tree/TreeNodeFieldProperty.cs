namespace SaaS.WebUI.ClientData.Tree
{
    /// <summary>
    /// The property of the client tree node a fetched field fills.
    /// </summary>
    public enum TreeNodeFieldProperty
    {
        None,
        Id,
        ID = Id,
        Text,
        Icon,
        Leaf
    }
}
