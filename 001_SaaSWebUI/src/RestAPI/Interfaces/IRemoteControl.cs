using DataLayer;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IRemoteControl
    {
        /// <summary>
        /// Get DWAS JWT Token 
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="deviceName"></param>
        /// <param name="epmCore"></param>
        /// <returns></returns>
        string GetToken(ISessionContext sessionContext, string deviceName, string epmCore);

        /// <summary>
        /// Get DWAS managed url URL
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="epmCore"></param>
        /// <returns></returns>
        string GetRemoteControlURL(ISessionContext sessionContext, string epmCore);
    }
    
}
