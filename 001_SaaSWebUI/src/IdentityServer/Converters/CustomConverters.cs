/*
 * Json.NET converters that write claims, claims principals and IdentityServer clients as small
 * surrogate objects and rebuild them on read. A claim becomes a type/value pair. A principal
 * becomes its authentication type plus an array of such pairs. A client becomes only its id, and
 * on read it is looked up again in the injected client store. That store call is asynchronous
 * while ReadJson is synchronous, so ConverterHelper runs it on the default thread pool scheduler
 * and blocks until it finishes.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SaaS.WebUI.IdentityServer.Converters
{
    /// <summary>
    /// Only Type and Value survive a round trip; issuer, value type and properties fall back to the
    /// Claim constructor's defaults on read.
    /// </summary>
    public class ClaimConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Exact type match, so subclasses of Claim are not picked up by this converter.
            return typeof(Claim) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var item = serializer.Deserialize<ClaimLite>(reader);
            return new Claim(item.Type, item.Value);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var claim = (Claim)value;
            var item = new ClaimLite
            {
                Type = claim.Type,
                Value = claim.Value
            };
            serializer.Serialize(writer, item);
        }
    }

    public class ClaimsPrincipalLite
    {
        public string AuthenticationType { get; set; }
        public ClaimLite[] Claims { get; set; }
    }

    public class ClaimLite
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class ClaimsPrincipalConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(ClaimsPrincipal) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var item = serializer.Deserialize<ClaimsPrincipalLite>(reader);
            // A JSON null gives a null principal rather than an empty one.
            if (item == null) return null;

            // Only one identity is rebuilt; WriteJson takes the claims of every identity, so they
            // all end up merged into this one.
            return new ClaimsPrincipal(
                new ClaimsIdentity(
                    item.Claims.Select(x => new Claim(x.Type, x.Value)), item.AuthenticationType, "name", "role"));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var value2 = (ClaimsPrincipal)value;
            var item = new ClaimsPrincipalLite
            {
                AuthenticationType = value2.Identity.AuthenticationType,
                Claims = value2.Claims.Select(x => new ClaimLite { Type = x.Type, Value = x.Value }).ToArray()
            };
            serializer.Serialize(writer, item);
        }
    }

    public class ClientLite
    {
        public string ClientId { get; set; }
    }

    /// <summary>
    /// Reading needs a client store, so this converter must be added to the serializer as a
    /// configured instance.
    /// </summary>
    public class ClientConverter : JsonConverter
    {
        private readonly IClientStore _clientStore;

        public ClientConverter(IClientStore clientStore)
        {
            if (clientStore == null) throw new ArgumentNullException("clientStore");

            _clientStore = clientStore;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(Client) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var item = serializer.Deserialize<ClientLite>(reader);
            // The lookup result is returned as the deserialized Client, so the client's current
            // settings come from the store, not from the JSON.
            return ConverterHelper.RunSync(async () =>
            {
                var client = await _clientStore.FindClientByIdAsync(item.ClientId);
                return client;
            });
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var client = (Client)value;
            var item = new ClientLite
            {
                ClientId = client.ClientId
            };
            serializer.Serialize(writer, item);
        }
    }

    static class ConverterHelper
    {
        /// <summary>
        /// Starting tasks on TaskScheduler.Default keeps the async body off the caller's
        /// synchronization context, so blocking with GetResult does not wait on a continuation that
        /// needs the blocked thread.
        /// </summary>
        private static readonly TaskFactory _myTaskFactory = new
            TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);
        public static void RunSync(Func<Task> func)
        {
            // Unwrap turns the Task<Task> from StartNew into the inner task, so the wait covers
            // the whole async body; GetResult rethrows the original exception instead of an
            // AggregateException.
            _myTaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }

        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            return _myTaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }
    }

    public class ScopeLite
    {
        public string Name { get; set; }
    }
}
