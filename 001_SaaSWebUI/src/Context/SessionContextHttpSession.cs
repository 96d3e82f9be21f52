using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DataLayer;
using ServiceManager.HttpContextCore;

namespace SaaS.WebUI.Context
{
    /// <summary>
    /// The signed-in session of a session context as an HTTP session (its id is the session's id), for the code that
    /// logs or keeps values per session.
    /// </summary>
    public sealed class SessionContextHttpSession : IHttpSessionCore
    {
        private readonly Dictionary<string, byte[]> _values = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        public SessionContextHttpSession(ISessionContext sessionContext)
        {
            SessionContext = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));
        }

        public ISessionContext SessionContext { get; }

        public bool IsAvailable => !string.IsNullOrEmpty(Id);

        public string Id => SessionContext.SessionId();

        public IEnumerable<string> Keys => _values.Keys;

        public void Clear() => _values.Clear();

        public Task CommitAsync(CancellationToken cancellationToken = default(CancellationToken)) => Task.CompletedTask;

        public Task LoadAsync(CancellationToken cancellationToken = default(CancellationToken)) => Task.CompletedTask;

        public void Remove(string key) => _values.Remove(key);

        public void Set(string key, byte[] value) => _values[key] = value;

        public bool TryGetValue(string key, out byte[] value) => _values.TryGetValue(key, out value);
    }
}
