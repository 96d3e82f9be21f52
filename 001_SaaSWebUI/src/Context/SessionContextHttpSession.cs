using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DataLayer;
using ServiceManager.HttpContextCore;

namespace SaaS.WebUI.Context
{
    /// <summary>
    /// The program's session (ISessionContext) as the session of a request, for the callers that log or keep values by it:
    /// its id is the session id; values live as long as this object.
    /// </summary>
    public class SessionContextHttpSession : IHttpSessionCore
    {
        private readonly ISessionContext _sessionContext;
        private readonly Dictionary<string, byte[]> _values = new Dictionary<string, byte[]>();

        public SessionContextHttpSession(ISessionContext sessionContext)
        {
            _sessionContext = sessionContext;
        }

        public bool IsAvailable => _sessionContext != null;

        public string Id => _sessionContext?.SessionId();

        public IEnumerable<string> Keys => _values.Keys;

        public void Clear() => _values.Clear();

        public Task CommitAsync(CancellationToken cancellationToken = default(CancellationToken)) => Task.CompletedTask;

        public Task LoadAsync(CancellationToken cancellationToken = default(CancellationToken)) => Task.CompletedTask;

        public void Remove(string key) => _values.Remove(key);

        public void Set(string key, byte[] value) => _values[key] = value;

        public bool TryGetValue(string key, out byte[] value) => _values.TryGetValue(key, out value);
    }
}
