namespace SaaS.WebUI.RestAPI.Model
{
    /// <summary>
    /// The node of the integration landscape an external channel configuration is registered on.
    /// </summary>
    public class Node
    {
        public IntegratedTowerSettings IntegratedTowerSettings { get; set; } = new IntegratedTowerSettings();
    }
}
