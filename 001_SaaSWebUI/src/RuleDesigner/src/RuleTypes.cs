namespace SaaS.WebUI.RuleDesigner.src
{
    /// <summary>
    /// Contains the types of rules supported by the rules subsystem.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public enum RuleTypes
    {
        /// <summary>
        /// Contains the types of rules associated as Read Only.
        /// </summary>
        ReadOnly = 1,
        
        /// <summary>
        /// Contains the types of rules associated as Required.
        /// </summary>
        Required =  2
    }
}
