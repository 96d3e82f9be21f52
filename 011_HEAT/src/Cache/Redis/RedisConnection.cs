/*
 * Parses the setting string, opens one ConnectionMultiplexer per distinct setting, and hands out
 * that connection's database and first server.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using StackExchange.Redis;

namespace HEAT.Cache.Redis
{
    /// <summary>
    /// The connection to the Redis server named by the appSetting IdentityRedisCache
    /// ("address;database;allowAdmin;encrypt;startupCheck", as OwinStartup reads it), made once for the process.
    /// </summary>
    internal static class RedisConnection
    {
        public const string SettingName = "IdentityRedisCache";

        /// <summary>
        /// The Lazy wrapper lets only one Connect run per setting even when GetOrAdd races. A
        /// Connect that throws is cached by the Lazy, so later calls with that setting rethrow the
        /// same exception.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<ConnectionMultiplexer>> _multiplexers = new ConcurrentDictionary<string, Lazy<ConnectionMultiplexer>>();

        /// <summary>
        /// Connect sets this from the setting's second part, and every setting shares it.
        /// </summary>
        private static int _database;

        /// <summary>
        /// Multiplexer runs before _database is read, so the first call connects and parses the
        /// number before it is used.
        /// </summary>
        public static IDatabase Database(string setting) => Multiplexer(setting).GetDatabase(_database);

        public static IServer Server(string setting)
        {
            var multiplexer = Multiplexer(setting);
            return multiplexer.GetServer(multiplexer.GetEndPoints().First());
        }

        public static int DatabaseNumber => _database;

        private static ConnectionMultiplexer Multiplexer(string setting)
        {
            if (string.IsNullOrEmpty(setting))
                throw new ConfigurationErrorsException(SettingName + " names no Redis server.");
            return _multiplexers.GetOrAdd(setting, s => new Lazy<ConnectionMultiplexer>(() => Connect(s))).Value;
        }

        private static ConnectionMultiplexer Connect(string setting)
        {

            var parts = setting.Split(';');
            var options = ConfigurationOptions.Parse(parts[0]);
            // A non-numeric database part sets the number to 0, because TryParse writes 0 on
            // failure.
            if (parts.Length > 1)
                int.TryParse(parts[1], out _database);
            // Parts 2;1;true;0 select database 2, allow admin commands, turn on SSL, and let
            // Connect return while it keeps retrying instead of failing at startup. Unparsable
            // parts leave the parsed options as they are.
            if (parts.Length > 2 && int.TryParse(parts[2], out var allowAdmin))
                options.AllowAdmin = allowAdmin != 0;
            if (parts.Length > 3 && bool.TryParse(parts[3], out var encrypt))
                options.Ssl = encrypt;
            if (parts.Length > 4 && int.TryParse(parts[4], out var startupCheck))
                options.AbortOnConnectFail = startupCheck != 0;
            return ConnectionMultiplexer.Connect(options);
        }
    }
}
