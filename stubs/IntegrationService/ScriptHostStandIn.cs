// Stands in for the farm's integration service as the script host (IntegrationServiceClient): the service signs the
// caller's session key in and runs the tenant's script jobs, as the application's own script host (ScriptHost) runs them
// here with the script interpreter, answering read records as the XML of a data table. The remote-host job "777" ("Test
// Connection") connects to the remote host's port, over TLS when the connection asks for it.
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using BRADALIN.Integration.Connection;
using DataLayer;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.Services;

namespace IntegrationHostStandIn
{
    /// <summary>
    /// Most calls sign the session key in through ValidateSession and pass the work to ScriptHost.
    /// SynchronizeDataAsync waits at least one second, and it rethrows a failure only if the run
    /// ends within that wait. ExecuteScript reports through result instead of throwing. Script 777
    /// instead opens a TCP connection from seven or more comma-separated parameters, using TLS when
    /// the third is True. The TLS check accepts chain errors if the fourth is True, or just a name
    /// mismatch if the fifth is.
    /// </summary>
    public static class ScriptHostStandIn
    {
        public static string GetExternalData(string sessionKey, string locale, string scriptId, string masterObjectName, string masterObjectXml, string argsXml)
        {
            return ScriptActionHostAPI.ToXmlText(ScriptHost.GetExternalData(SignIn(sessionKey), locale, scriptId, masterObjectName,
                ScriptActionHostAPI.ToDictionary(masterObjectXml), ScriptActionHostAPI.ToDictionary(argsXml)));
        }

        public static string GetExternalPicklistData(string sessionKey, string locale, string scriptId, string masterObjectName, string masterObjectXml,
            string validatorRef, string validatedFieldTableRef, string validatedField, string argsXml)
        {
            return ScriptActionHostAPI.ToXmlText(ScriptHost.GetExternalPicklistData(SignIn(sessionKey), locale, scriptId, masterObjectName,
                ScriptActionHostAPI.ToDictionary(masterObjectXml), validatorRef, validatedFieldTableRef, validatedField, ScriptActionHostAPI.ToDictionary(argsXml)));
        }

        public static void SynchronizeData(string sessionKey, string scriptId, string argsXml)
        {
            ScriptHost.SynchronizeData(SignIn(sessionKey), scriptId, ScriptActionHostAPI.ToDictionary(argsXml));
        }

        public static void SynchronizeDataAsync(string sessionKey, string scriptId, string argsXml, int waitForSeconds)
        {
            var session = SignIn(sessionKey);
            var run = System.Threading.Tasks.Task.Run(() => ScriptHost.SynchronizeData(session, scriptId, ScriptActionHostAPI.ToDictionary(argsXml)));
            if (run.Wait(TimeSpan.FromSeconds(Math.Max(1, waitForSeconds))) && run.Exception != null)
            {
                throw run.Exception.InnerException;
            }
        }

        public static void ExecuteScript(string sessionKey, ScriptDef script, ScriptResultDef result)
        {
            try
            {
                if (script.ScriptID == "777")
                {
                    TestConnection(script.Parameters);
                }
                else
                {
                    ScriptHost.SynchronizeData(SignIn(sessionKey), script.ScriptID, new Dictionary<string, object> { { "Parameters", script.Parameters } });
                }
                result.Result = "Success";
            }
            catch (Exception ex)
            {
                result.Exception = ex;
            }
        }

        // host, port, ssl, self-signed, mismatched name, bypass revocation, timeout (s), login, password
        private static void TestConnection(string parameters)
        {
            var p = (parameters ?? string.Empty).Split(',');
            int port;
            if (p.Length < 7 || string.IsNullOrWhiteSpace(p[0]) || !int.TryParse(p[1], out port))
            {
                throw new ArgumentException("The remote host or its port is missing.");
            }
            int timeout;
            timeout = int.TryParse(p[6], out timeout) && timeout > 0 ? timeout : 20;
            using (var client = new TcpClient())
            {
                if (!client.ConnectAsync(p[0], port).Wait(TimeSpan.FromSeconds(timeout)))
                {
                    throw new TimeoutException("The remote host " + p[0] + ":" + port + " did not answer in " + timeout + " s.");
                }
                if (string.Equals(p[2], "True", StringComparison.OrdinalIgnoreCase))
                {
                    bool selfSigned = string.Equals(p[3], "True", StringComparison.OrdinalIgnoreCase);
                    bool mismatched = string.Equals(p[4], "True", StringComparison.OrdinalIgnoreCase);
                    using (var ssl = new SslStream(client.GetStream(), false, (s, c, ch, errors) =>
                        errors == SslPolicyErrors.None || (selfSigned && (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateChainErrors) || (mismatched && errors == SslPolicyErrors.RemoteCertificateNameMismatch)))
                    {
                        ssl.AuthenticateAsClient(p[0]);
                    }
                }
            }
        }

        private static ISessionContext SignIn(string sessionKey)
        {
            SessionInfo info = SaaS.WebUI.Management.ManagementInstance.ValidateSession(sessionKey, true, null);
            return new SaaS.WebUI.SessionContext(info, SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current));
        }
    }
}
