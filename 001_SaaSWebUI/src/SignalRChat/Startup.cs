/*
 * Configures the OWIN pipeline: moves SignalR onto a SQL Server backplane when the SignalRScaleOut
 * connection string is present and reachable, maps SignalR, then registers the web UI middleware
 * and the OpenID Connect setup.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Owin;
using Microsoft.AspNet.SignalR.Hubs;
using System.Web;
using HEAT.Owin;

namespace SignalRChat
{
    public class Startup
    {
        private const string ConnectionKey = "SignalRScaleOut";

        
        public void Configuration(IAppBuilder app)
        {
            var connection = ConfigurationManager.ConnectionStrings[ConnectionKey];
            if (connection != null)
            {
                try
                {
                    using (var conn =
                        new SqlConnection(
                            connection.ConnectionString))
                    {
                        // Opening the connection acts as a probe: UseSqlServer is registered only
                        // if this succeeds, otherwise SignalR keeps its default message bus.
                        conn.Open();
                        GlobalHost.DependencyResolver
                            .UseSqlServer(connection.ConnectionString);
                    }
                }
                catch (Exception)
                {
                    // Just move on if we fail to connect with the connection string
                }
            }

            app.MapSignalR();
            SaaS.WebUI.OwinStartup.RegisterMiddleware(app);

            SaaS.WebUI.OIDCConfig.Configuration(app);
        }
    }
}
