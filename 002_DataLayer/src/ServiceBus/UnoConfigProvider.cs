/*
 * A process-wide lazy singleton that forwards tenant landscape lookups to a delegate supplied
 * through Initialize.
 */
using ServiceManager.DataLayer.Contract;
using System;

namespace DataLayer.ServiceBus
{
    public class UnoConfigProvider:IUnoConfigProvider
    {
        private Func<string, IUnoLandscape> _func;
        #region Singelton Implemenation
        private static readonly Lazy<IUnoConfigProvider> _instance = new Lazy<IUnoConfigProvider>(() =>
        {
            return new UnoConfigProvider();
        });
        private UnoConfigProvider() { }
        public static IUnoConfigProvider Instance => _instance.Value;
        #endregion
        /// <summary>
        /// Replaces any earlier delegate.
        /// </summary>
        public void Initialize(Func<string, IUnoLandscape> func)
        {
            _func = func;
        }
        public IUnoLandscape GetUnoLandScapeConfigration(string tenantId)
        {
            // Returns null until Initialize has supplied a delegate.
            return _func?.Invoke(tenantId);
        }
    }
}
