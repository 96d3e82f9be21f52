using System;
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
        private const string SettingName = "IdentityRedisCache";

        private static readonly Lazy<ConnectionMultiplexer> _multiplexer = new Lazy<ConnectionMultiplexer>(Connect);

        private static int _database;

        public static IDatabase Database => _multiplexer.Value.GetDatabase(_database);

        public static IServer Server => _multiplexer.Value.GetServer(_multiplexer.Value.GetEndPoints().First());

        public static int DatabaseNumber => _database;

        private static ConnectionMultiplexer Connect()
        {
            var setting = ConfigurationManager.AppSettings[SettingName];
            if (string.IsNullOrEmpty(setting))
                throw new ConfigurationErrorsException(SettingName + " names no Redis server.");

            var parts = setting.Split(';');
            var options = ConfigurationOptions.Parse(parts[0]);
            if (parts.Length > 1)
                int.TryParse(parts[1], out _database);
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
