/*
 * Tests an email account configuration by actually connecting, and returns a one-line result text.
 * TestEmailConnection switches on the protocol: Exchange Web Services with a user name and
 * password, SMTP sending through MailBee or System.Net.Mail, or MailBee IMAP/POP3 login with
 * folder checks. The OAuth Exchange, Microsoft Graph and Google variants first resolve a secret
 * through CheckSecretAndProtocol; the last two then hand off to
 * TestEmailConnection_ProvidedController. Outgoing tests send a timestamped message from the
 * account to itself, and incoming tests look for the inbox and an optional archive folder by
 * case-insensitive name. Failure texts are built by FailWithError, which records the result
 * through the IDataAccessor, and success texts are built by FormattedTestResult.
 */
namespace SaaS.WebUI.Services.Controllers
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Threading.Tasks;
    using DataLayer;
    using DataLayer.EncryptedConfiguration;
    using Microsoft.Exchange.WebServices.Data;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using MailBee;
    using MailBee.SmtpMail;

    using ServiceManager.Logging;

    using System.Configuration;

    using MailBee.ImapMail;
    using MailBee.Pop3Mail;

    using SaaS.WebUI.Services.Controllers.EmailProviderControllers;

    using Folder = Microsoft.Exchange.WebServices.Data.Folder;

    /// <summary>
    /// Class for testing email connection settings
    /// </summary>
    public partial class ConnectionUtilitiesController
    {
        /// <summary>
        /// MailBee reads its license from Global.LicenseKey, and TestPop3, TestImap and the MailBee
        /// SMTP branch each assign this value before creating a MailBee client.
        /// </summary>
        private const string MailBeeLicenseKey = "MAILBEE-LICENSE-KEY";

        /// <summary>
        /// Supplies passwords, secrets, access tokens and decryption, and receives the failure
        /// records written by FailWithError; it is set once by a constructor.
        /// </summary>
        private readonly IDataAccessor _dataAccessor;

        /// <summary>
        /// Static, so one logger is shared by all instances; failure branches log the exception
        /// message, or the client's error text, before building their result.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Used to build the LoggingContext of each log entry; the second constructor also hands it
        /// to the DataAccessor.
        /// </summary>
        private ISessionContext SessionContext { get; }

        /// <summary>
        /// Uses the given accessor as is, so every lookup and every result record goes through it.
        /// </summary>
        public ConnectionUtilitiesController(IDataAccessor dataAccessor, ISessionContext sessionContext)
        {
            SessionContext = sessionContext;
            _dataAccessor = dataAccessor;
        }

        /// <summary>
        /// Builds the nested DataAccessor over the same session, so TryDecrypt uses this session's
        /// application ID.
        /// </summary>
        public ConnectionUtilitiesController(ISessionContext sessionContext)
        {
            SessionContext = sessionContext;
            _dataAccessor = new DataAccessor(sessionContext);
        }

        /// <summary>
        /// Test data structure
        /// </summary>
        public struct ConnectionTestParams
        {
            /// <summary>
            /// Record ID of the Processing Rule to be tested
            /// </summary>
            public string recId;

            /// <summary>
            /// host
            /// </summary>
            public string host;

            /// <summary>
            /// Protocol of connection
            /// </summary>
            public string protocol;

            /// <summary>
            /// email address of test connection
            /// </summary>
            public string emailAddress;

            /// <summary>
            /// user name of the connection
            /// </summary>
            public string userName;

            /// <summary>
            /// Login authentication mode
            /// </summary>
            public string authentication;

            /// <summary>
            /// password of the connection
            /// </summary>
            public string password;

            /// <summary>
            /// port of the connection
            /// </summary>
            public string port;

            /// <summary>
            /// name of the inbox
            /// </summary>
            public string inboxName;

            /// <summary>
            /// name of the archive box
            /// </summary>
            public string archiveboxName;

            /// <summary>
            /// Additional details for the connection
            /// </summary>
            public string componentType;

            /// <summary>
            /// Login URL for Email Auth Login Modern
            /// </summary>
            public string loginUrl;

            /// <summary>
            /// Resource URL for Email Auth Login Modern
            /// </summary>
            public string resourceUrl;

            /// <summary>
            /// Tenant ID for Email Auth Login Modern
            /// </summary>
            public string tenantId;

            /// <summary>
            /// Secret Key for Microsoft Graph and Exchange Email Auth Login Modern
            /// </summary>
            public string secretKey;

            /// <summary>
            /// Client ID for Microsoft Graph and Exchange Email Auth Login Modern
            /// </summary>
            public string clientId;

            /// <summary>
            /// value indicating whether TLS is enabled
            /// </summary>
            public bool tls;

            /// <summary>
            /// value indicating whether the connection is outgoing
            /// </summary>
            public bool outgoing;
        }

        /// <summary>
        /// Everything the controller needs from storage and identity services; the lookups take the
        /// record ID and the outgoing flag straight from ConnectionTestParams.
        /// </summary>
        public interface IDataAccessor
        {
            /// <summary>
            /// Called by TestEmailConnection only when no password was supplied; an exception here
            /// becomes the "Incorrect or Invalid password" result.
            /// </summary>
            string GetPassword(string recID, bool outgoing);

            /// <summary>
            /// The shown implementation builds the authority from the login URL and tenant ID and
            /// requests an app-only token for the resource URL, returning null when no result comes
            /// back.
            /// </summary>
            string GetAccessToken(string clientLoginURL, string clientResourceURL, string clientTenantID, string clientID,
                                  string clientSecretKey);

            /// <summary>
            /// Used by CheckSecretAndProtocol when no secret was supplied; columnName is the
            /// secret's name, such as "ClientSecretKey", "MSGraphSecretKey" or "GmailPrivateKey".
            /// </summary>
            string GetSecret(string recID, string columnName, bool outgoing);

            /// <summary>
            /// Returns the decrypted text with decrypted set to true, or the input unchanged with
            /// decrypted set to false when decryption throws FormatException.
            /// </summary>
            string TryDecrypt(string value, out bool decrypted);

            /// <summary>
            /// FailWithError is the only caller in this code, so it receives failure messages only.
            /// </summary>
            void SetTestResult(string message, string recID, string protocol, bool outgoing, DateTime timestamp);
        }

        /// <summary>
        /// Message strings from the test
        /// </summary>
        public struct Responses
        {
            /// <summary>
            /// Email configuration test successful
            /// </summary>
            public const string EmailConnectionTestSuccessful = "Email connection test successful";

            /// <summary>
            /// POP3 connection failure
            /// </summary>
            public const string Pop3ConnectionFailure = "POP3 connection failure";

            /// <summary>
            /// IMAP connection failure
            /// </summary>
            public const string ImapConnectionFailure = "IMAP connection failure";

            /// <summary>
            /// Unsupported configuration
            /// </summary>
            public const string UnsupportedConfiguration = "Unsupported configuration";

            /// <summary>
            /// Unsupported connection protocol
            /// </summary>
            public const string UnsupportedProtocol = "Unsupported protocol";

            /// <summary>
            /// Send email failure
            /// </summary>
            public const string SendEmailFailure = "Send email failure";

            /// <summary>
            /// Incorrect or Invalid password
            /// </summary>
            public const string IncorrectPassword = "Incorrect or Invalid password";

            /// <summary>
            /// Exchange Service failure
            /// </summary>
            public const string ExchangeServiceFailure = "Exchange Service failure";

            /// <summary>
            /// Exchange Service URL failure
            /// </summary>
            public const string ExchangeUrlFailure = "Exchange Service URL failure";

            /// <summary>
            /// Exchange Service auth failure
            /// </summary>
            public const string ExchangeServiceAuthFailure = "Exchange Service authentication failure";

            /// <summary>
            /// Graph Service auth failure
            /// </summary>
            public const string MSGraphAuthFailure = "MSGraph authentication failure";

            /// <summary>
            /// Google Services auth failure
            /// </summary>
            public const string GServicesAuthFailure = "Google Services authentication failure";

            /// <summary>
            /// Credentials secret key failure
            /// </summary>
            public const string SecretKeyFailure = "Unable to retrieve secret key";

            /// <summary>
            /// Accessing inbox failure
            /// </summary>
            public const string AccessingInboxFailed = "Accessing inbox failed";

            /// <summary>
            /// Accessing archive box failure
            /// </summary>
            public const string AccessingArchiveFailed = "Accessing archive box failed";

            /// <summary>
            /// Inbox folder not found error message
            /// </summary>
            public const string InboxFolderNotFound = "Inbox folder not found";

            /// <summary>
            /// Archive folder not found error message
            /// </summary>
            public const string ArchiveFolderNotFound = "Archive folder not found";
        }

        #region  Email Service
        /// <summary>
        /// Runs the test for the "exchange", "smtp", "imap4" and "pop3" protocols, matched
        /// case-insensitively; any other value returns the unsupported-protocol error. protocol
        /// must be non-null, because it is lowered outside any try block. The params struct is a
        /// copy, so filling in the password or normalizing folder names here does not reach the
        /// caller.
        /// </summary>
        public string TestEmailConnection(ConnectionTestParams @params)
        {
            // Local time, reused for the mail subject and body, for SetTestResult on failure and
            // for the success text, so all of them show the same moment.
            DateTime timestamp = DateTime.Now;

            // Subject and body carry the local time in the current culture's default format, so
            // each test message can be told apart from earlier ones.
            string emailSubject = "Test email " + timestamp.ToString();
            string emailMessage = "Test email sent at: " + timestamp.ToString();

            // check if the password needs to be retrieved.
            if (string.IsNullOrEmpty(@params.password))
            {
                // An empty or null password means the stored one is used; a supplied password is
                // used as typed and is never replaced.
                try
                {
                    @params.password = _dataAccessor.GetPassword(@params.recId, @params.outgoing);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Incorrect or Invalid password", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                    // Returning here stops the test before any connection is attempted.
                    return FailWithError("Incorrect or Invalid password", @params, timestamp);
                }
            }

            // check account/protocol
            switch (@params.protocol.ToLower())
            {
                #region Exchange
                // The setup steps (build the service, set the URL, set the credentials) each have
                // their own try, so the result names the step that failed. After setup the test
                // either sends a message or searches for folders.
                case "exchange":

                    ExchangeService exchangeService = null;

                    try
                    {
                        // Requests use the Exchange 2007 SP1 schema version, here and in the OAuth
                        // variant.
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Exchange Service failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                        return FailWithError("Exchange Service failure", @params, timestamp);
                    }

                    try
                    {
                        // host must be the full EWS endpoint URL; a bare host name without a
                        // scheme fails Uri parsing and yields "Exchange Service URL failure".
                        exchangeService.Url = new Uri(@params.host);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Exchange Service URL failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                        return FailWithError("Exchange Service URL failure", @params, timestamp);
                    }

                    try
                    {
                        // Creating a NetworkCredential does not contact the server, so wrong
                        // credentials show up later as a send or folder failure rather than here.
                        exchangeService.Credentials = new NetworkCredential(@params.userName, @params.password);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Exchange Service authentication failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                        return FailWithError("Exchange Service authentication failure", @params, timestamp);
                    }

                    // check outgoing/incoming
                    if (@params.outgoing)
                    {
                        // check outgoing
                        EmailMessage exchMsg = new EmailMessage(exchangeService);
                        // Sender and recipient are both emailAddress, so the test message goes
                        // back into the same mailbox.
                        exchMsg.ToRecipients.Add(new EmailAddress(@params.emailAddress));
                        exchMsg.Subject = emailSubject;
                        exchMsg.From = new EmailAddress(@params.emailAddress);
                        exchMsg.Body = emailMessage;

                        try
                        {
                            // SendAndSaveCopy also keeps a copy of the sent message. Task.Run plus
                            // Wait blocks this thread until the send completes; a failure surfaces
                            // as an AggregateException, and its Message is what gets logged.
                            System.Threading.Tasks.Task.Run(() => exchMsg.SendAndSaveCopy()).Wait();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("Send email failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                            return FailWithError("Send email failure", @params, timestamp);
                        }
                    }
                    else
                    {
                        // Set either by the top-level loop or by CheckExchangeFolders through ref,
                        // so a match at any depth counts.
                        bool inbox = false;
                        bool archive = false;

                        // At most 200 folders are returned per level, here and in
                        // CheckExchangeFolders, and folders beyond that are not examined.
                        FolderView viewItems = new FolderView(200);

                        // Shallow lists only the root's direct children; deeper levels are reached
                        // by the explicit recursion below.
                        viewItems.Traversal = FolderTraversal.Shallow;

                        // The inbox name defaults to "inbox". Both names are lowered because every
                        // comparison lowers the folder's display name, so a configured "INBOX"
                        // matches a folder shown as "Inbox".
                        if (string.IsNullOrEmpty(@params.inboxName))
                        {
                            @params.inboxName = "inbox";
                        }
                        else
                        {
                            @params.inboxName = @params.inboxName.ToLower();
                        }

                        // An empty archive name means no archive is required; the final check
                        // below skips the archive on that basis.
                        if (!string.IsNullOrEmpty(@params.archiveboxName))
                        {
                            @params.archiveboxName = @params.archiveboxName.ToLower();
                        }

                        try
                        {
                            // The search starts at the mailbox root rather than the well-known
                            // Inbox, so a custom-named folder anywhere in the tree can match.
                            // .Result blocks, and any failure falls to the catch below.
                            FindFoldersResults folderResults =
                                exchangeService.FindFolders(WellKnownFolderName.Root, viewItems).Result;

                            foreach (Folder eachFolder in folderResults.Folders)
                            {
                                // This is an exact match after lowering, with no trimming and no
                                // partial matches.
                                if (eachFolder.DisplayName.ToLower() == @params.inboxName)
                                {
                                    inbox = true;
                                }

                                if (eachFolder.DisplayName.ToLower() == @params.archiveboxName)
                                {
                                    archive = true;
                                }

                                // Descends into this folder only while something is still missing:
                                // the inbox, or a named archive. Once both are found, later
                                // siblings are still compared by name but are no longer searched
                                // below.
                                if (!inbox || (!string.IsNullOrEmpty(@params.archiveboxName) && !archive))
                                {
                                    if (eachFolder.ChildFolderCount > 0)
                                    {
                                        CheckExchangeFolders(eachFolder, @params.archiveboxName, @params.inboxName, ref inbox, ref archive);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure during the search, including one raised while recursing,
                            // is reported as an inbox access failure, even if the inbox had
                            // already been found.
                            _logger.LogError("Accessing inbox failed", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                            return FailWithError("Accessing inbox failed", @params, timestamp);
                        }

                        // finally, check results.
                        if (!inbox)
                        {
                            // The inbox is required; if none matched, this error is returned even
                            // when the archive was found.
                            return FailWithError("Inbox folder not found", @params, timestamp);
                        }
                        else if (!archive && !string.IsNullOrEmpty(@params.archiveboxName))
                        {
                            // only if there is an archive box specified, and it wasn't found. 
                            return FailWithError("Archive folder not found", @params, timestamp);
                        }
                    }

                    // Leads to the shared success text once the send, or both folder checks, have
                    // passed.
                    break;
                #endregion exchange

                #region SMTP
                // SMTP only supports the outgoing direction; an incoming SMTP test returns
                // "Unsupported protocol".
                case "smtp":

                    // check outgoing/incoming
                    if (@params.outgoing)
                    {
                        // check outgoing
                        try
                        {
                            // Hosts listed in the MailBeeTenants setting are sent through MailBee;
                            // all other hosts use System.Net.Mail.SmtpClient.
                            if (ShouldUseMailBee(@params.host))
                            {
                                // Assigned before the first MailBee object of this branch is
                                // created.
                                Global.LicenseKey = MailBeeLicenseKey;

                                // Create the .NET System message
                                var sysMailMsg = new MailMessage(@params.emailAddress, @params.emailAddress, emailSubject, emailMessage);
                                // The System.Net.Mail message is built first and then converted,
                                // so both sending paths start from the same from, to, subject and
                                // body.
                                var msg = new MailBee.Mime.MailMessage();

                                // Convert the .NET System message to a Mailbee message for use in sending email
                                msg.ConvertFromSystemNetMail(sysMailMsg);

                                using (MailBee.SmtpMail.Smtp mailer = new MailBee.SmtpMail.Smtp())
                                {
                                    // Set the message and configure the server
                                    mailer.Message = msg;

                                    // port must be a decimal integer. int.Parse throws on null,
                                    // empty or non-numeric text, and the outer catch reports that
                                    // as a send failure.
                                    MailBee.SmtpMail.SmtpServer server = mailer.SmtpServers.Add(@params.host);
                                    server.Port = int.Parse(@params.port);

                                    // With TLS on, the mode follows the port: 465 starts TLS on
                                    // connect, and any other port, such as 587 or 25, upgrades
                                    // with STARTTLS. With TLS off, the server's default mode is
                                    // kept.
                                    if (@params.tls)
                                    {
                                        // check port
                                        if (server.Port == 465)
                                        {
                                            // implicit SSL
                                            server.SslMode = MailBee.Security.SslStartupMode.OnConnect;
                                        }
                                        else
                                        {
                                            // STARTTLS
                                            server.SslMode = MailBee.Security.SslStartupMode.UseStartTls;
                                        }
                                    }

                                    // This branch sets account credentials only when both the user
                                    // name and the password are present; if either is missing,
                                    // neither is set.
                                    if (!string.IsNullOrEmpty(@params.userName) && !string.IsNullOrEmpty(@params.password))
                                    {
                                        // Only set the account name and password if both were specified
                                        server.AccountName = @params.userName;
                                        server.Password = @params.password;
                                    }

                                    // The flags are combined, so any of these methods, including
                                    // Auto, is allowed for login.
                                    server.AuthMethods = MailBee.AuthenticationMethods.Plain | MailBee.AuthenticationMethods.Regular | MailBee.AuthenticationMethods.AuthLogin | MailBee.AuthenticationMethods.CramMd5 |
                                                         MailBee.AuthenticationMethods.DigestMd5 | MailBee.AuthenticationMethods.Auto;

                                    // Send the message
                                    mailer.Send();
                                }
                            }
                            else
                            {
                                // The port is parsed with the same rule as above.
                                // SmtpClient.EnableSsl uses STARTTLS on every port, unlike the
                                // MailBee branch, which uses TLS on connect for port 465.
                                using (var client = new SmtpClient(@params.host, int.Parse(@params.port)))
                                {

                                    // check tls
                                    client.EnableSsl = @params.tls;

                                    // check userName
                                    if (!string.IsNullOrEmpty(@params.userName))
                                    {
                                        // Here a user name alone is enough; an empty password is
                                        // still sent as part of the credential.
                                        client.UseDefaultCredentials = false;
                                        client.Credentials = new NetworkCredential(@params.userName, @params.password);
                                    }

                                    // The same self-addressed message as on the other paths.
                                    client.Send(@params.emailAddress, @params.emailAddress, emailSubject, emailMessage);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("Send email failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                            return FailWithError("Send email failure", @params, timestamp);
                        }

                    }
                    else
                    {
                        // check incoming
                        return FailWithError("Unsupported protocol", @params, timestamp);
                    }
                    break;
                #endregion SMTP

                #region IMAP4
                // Only incoming IMAP is tested, through MailBee; outgoing IMAP, or a componentType
                // of "quiksoft" in any case, returns the unsupported-configuration error. For
                // incoming tests componentType must be non-null, because it is lowered without a
                // guard.
                case "imap4":

                    // check outgoing/incoming
                    if (!@params.outgoing && @params.componentType.ToLower() != "quiksoft")
                    {
                        // check incoming
                        // Test incoming IMAP
                        int imapPort;
                        try
                        {
                            // Convert.ToInt32 turns a null port into 0 but throws on empty or
                            // non-numeric text: "993" gives 993, while "imap" throws
                            // FormatException and ends here.
                            imapPort = Convert.ToInt32(@params.port);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("IMAP connection failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                            return FailWithError("IMAP connection failure", @params, timestamp);
                        }

                        // TestImap returns an empty string on success or error text on failure;
                        // the text is only logged, and the caller sees the generic IMAP failure.
                        string imapResult = TestImap(
                            (@params.tls),
                            @params.authentication,
                            @params.userName,
                            @params.password,
                            @params.host,
                            imapPort,
                            @params.inboxName,
                            @params.archiveboxName);

                        if (!string.IsNullOrEmpty(imapResult))
                        {
                            _logger.LogError("IMAP connection failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), imapResult);
                            return FailWithError("IMAP connection failure", @params, timestamp);
                        }
                    }
                    else
                    {
                        // check outgoing/.net assumed
                        return FailWithError("Unsupported configuration", @params, timestamp);
                    }

                    break;
                #endregion IMAP4

                #region POP3
                // The same rules as IMAP apply: incoming only, and not "quiksoft". POP3 has no
                // folders, so the inbox and archive names are not passed on.
                case "pop3":
                    // check outgoing/incoming
                    if (!@params.outgoing && @params.componentType.ToLower() != "quiksoft")
                    {
                        // check incoming
                        int pop3Port;
                        try
                        {
                            // The same parse rules as for IMAP apply, so "995" gives 995.
                            pop3Port = Convert.ToInt32(@params.port);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("POP3 connection failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                            return FailWithError("POP3 connection failure", @params, timestamp);
                        }

                        // An empty result means the connection and login both succeeded.
                        string pop3Result = TestPop3(
                            (@params.tls),
                            @params.authentication,
                            @params.userName,
                            @params.password,
                            @params.host,
                            pop3Port);

                        if (!string.IsNullOrEmpty(pop3Result))
                        {
                            _logger.LogError("POP3 connection failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), pop3Result);
                            return FailWithError("POP3 connection failure", @params, timestamp);
                        }
                    }
                    else
                    {
                        // check outgoing/.net assumed
                        return FailWithError("Unsupported configuration", @params, timestamp);
                    }
                    break;

                #endregion POP3

                // Names such as "msgraph" or "gmail" also land here, because those tests run
                // through their own methods.
                default:
                    return FailWithError("Unsupported protocol", @params, timestamp);
            }

            // everything checked out, return base response.
            return FormattedTestResult("Email connection test successful", @params.protocol, timestamp);
        }

        public string TestEmailConnection_AuthLogin_Exchange(ConnectionTestParams @params)
        {
            // The returned text has already been recorded by FailWithError.
            if (!CheckSecretAndProtocol(@params, "ClientSecretKey", "exchange", ref @params.secretKey, out var timestamp, out var errorMessage))
                return errorMessage;

            string emailSubject = "Test email " + timestamp.ToString();
            string emailMessage = "Test email sent at: " + timestamp.ToString();

            ExchangeService exchangeService;
            try
            {
                exchangeService = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
            }
            catch (Exception ex)
            {
                _logger.LogError("Exchange Service failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                return FailWithError("Exchange Service failure", @params, timestamp);
            }

            try
            {
                // The same rule as in the basic branch applies: host must be the full EWS URL.
                exchangeService.Url = new Uri(@params.host);
            }
            catch (Exception ex)
            {
                _logger.LogError("Exchange Service URL failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                return FailWithError("Exchange Service URL failure", @params, timestamp);
            }

            try
            {
                // Only the "authlogin" mode is accepted, and anything else fails before a token is
                // requested. A null authentication value throws inside this try and ends with the
                // same error.
                if (!@params.authentication.ToLower().Equals("authlogin", StringComparison.OrdinalIgnoreCase))
                {
                    return FailWithError("Exchange Service authentication failure", @params, timestamp);
                }

                // The token is requested with the app registration's client ID and secret, not
                // with the user's password.
                string accessToken = _dataAccessor.GetAccessToken(@params.loginUrl, @params.resourceUrl, @params.tenantId, @params.clientId, @params.secretKey)?.ToString();

                exchangeService.Credentials = new OAuthCredentials(accessToken);
                // userName is used as the SMTP address of the mailbox to impersonate with the app
                // token.
                exchangeService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, @params.userName);

                // Add X-AnchorMailbox header for by-account e-mail access
                exchangeService.HttpHeaders.Add("X-AnchorMailbox", @params.userName);
            }
            catch (Exception ex)
            {
                // Any failure in the token request, the credential setup or the header setup lands
                // here.
                _logger.LogError("Exchange Service authentication failure AccessToken", 
                    SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                return FailWithError("Exchange Service authentication failure", @params, timestamp);
            }

            if (@params.outgoing)
            {
                // check outgoing
                EmailMessage exchMsg = new EmailMessage(exchangeService);
                exchMsg.ToRecipients.Add(new EmailAddress(@params.emailAddress));
                exchMsg.Subject = emailSubject;
                exchMsg.From = new EmailAddress(@params.emailAddress);
                exchMsg.Body = emailMessage;

                try
                {
                    // The same blocking send as in the basic branch.
                    System.Threading.Tasks.Task.Run(() => exchMsg.SendAndSaveCopy()).Wait();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Send email failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                    return FailWithError("Send email failure", @params, timestamp);
                }
            }
            else
            {
                // Need to test folders
                bool inbox = false;
                bool archive = false;

                // The same search limits as in the basic branch apply: 200 folders per level, a
                // shallow listing, and recursion through CheckExchangeFolders.
                FolderView viewItems = new FolderView(200);

                viewItems.Traversal = FolderTraversal.Shallow;

                // The defaulting and lowering rules match the basic branch.
                if (string.IsNullOrEmpty(@params.inboxName))
                {
                    @params.inboxName = "inbox";
                }
                else
                {
                    @params.inboxName = @params.inboxName.ToLower();
                }

                if (!string.IsNullOrEmpty(@params.archiveboxName))
                {
                    @params.archiveboxName = @params.archiveboxName.ToLower();
                }

                try
                {
                    FindFoldersResults folderResults =
                        exchangeService.FindFolders(WellKnownFolderName.Root, viewItems).Result;

                    foreach (Folder eachFolder in folderResults.Folders)
                    {
                        if (eachFolder.DisplayName.ToLower() == @params.inboxName)
                        {
                            inbox = true;
                        }

                        if (eachFolder.DisplayName.ToLower() == @params.archiveboxName)
                        {
                            archive = true;
                        }

                        // Recurses only while the inbox, or a named archive, is still missing.
                        if (!inbox || (!string.IsNullOrEmpty(@params.archiveboxName) && !archive))
                        {
                            if (eachFolder.ChildFolderCount > 0)
                            {
                                CheckExchangeFolders(eachFolder, @params.archiveboxName, @params.inboxName, ref inbox, ref archive);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Accessing inbox failed", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                    return FailWithError("Accessing inbox failed", @params, timestamp);
                }

                // finally, check results.
                if (!inbox)
                {
                    // The inbox is required, whatever happened with the archive.
                    return FailWithError("Inbox folder not found", @params, timestamp);
                }
                else if (!archive && !string.IsNullOrEmpty(@params.archiveboxName))
                {
                    // only if there is an archive box specified, and it wasn't found. 
                    return FailWithError("Archive folder not found", @params, timestamp);
                }
            }

            // The success text shows "Exchange Web Services" because the protocol was checked to
            // be "exchange".
            return FormattedTestResult("Email connection test successful", @params.protocol, timestamp);
        }


        /// <summary>
        /// Depth-first search below currentFolder that shares the found flags with its caller
        /// through ref. inboxName and archiveName must already be lowered, because only the
        /// folder's display name is lowered here. Each level blocks on FindFolders and returns at
        /// most 200 children, and any exception propagates to the caller's catch.
        /// </summary>
        private void CheckExchangeFolders(Folder currentFolder, string archiveName, string inboxName, ref bool inboxFound, ref bool archiveFound)
        {
            // A folder with no children ends the recursion without a server request.
            if (currentFolder.ChildFolderCount == 0)
                return;

            FolderView viewItems = new FolderView(200);

            foreach (Folder eachFolder in currentFolder.FindFolders(viewItems).Result)
            {
                if (eachFolder.DisplayName.ToLower() == inboxName)
                {
                    inboxFound = true;
                }

                if (eachFolder.DisplayName.ToLower() == archiveName)
                {
                    archiveFound = true;
                }

                // The same stop rule as in the caller: keep descending while the inbox or a named
                // archive is still missing.
                if (!inboxFound || (!string.IsNullOrEmpty(archiveName) && !archiveFound))
                {
                    if (eachFolder.ChildFolderCount > 0)
                    {
                        CheckExchangeFolders(eachFolder, archiveName, inboxName, ref inboxFound, ref archiveFound);
                    }
                }
            }
        }

        /// <summary>
        /// Checks that a POP3 server accepts the connection and the login. Returns an empty string
        /// on success, "Unsupported authentication method." for an unknown mode, or the message of
        /// any exception, such as a refused connection or a rejected login; nothing is thrown to
        /// the caller.
        /// </summary>
        private string TestPop3(bool tls, string authentication, string userName, string password, string host, int port)
        {
            try
            {
                // Assigned before the Pop3 object is created.
                Global.LicenseKey = MailBeeLicenseKey;
                using (Pop3 pop3 = new Pop3())
                {

                // TLS here always starts on connect, whatever the port, with the protocol version
                // chosen automatically; this path has no STARTTLS option.
                if (tls)
                {
                    pop3.SslMode = MailBee.Security.SslStartupMode.OnConnect;
                    pop3.SslProtocol = MailBee.Security.SecurityProtocol.Auto;
                }

                // Connect must come before Login.
                pop3.Connect(host, port);

                // The mode name is matched after lowering, so "CramMd5" selects CramMd5. A null
                // authentication value throws, and that exception's message is returned.
                switch (authentication.ToLower())
                {
                    case "plain":
                        pop3.Login(userName, password, AuthenticationMethods.Plain);
                        break;
                    // This case is absent from TestImap.
                    case "apop":
                        pop3.Login(userName, password, AuthenticationMethods.Apop);
                        break;
                    case "authlogin":
                        pop3.Login(userName, password, AuthenticationMethods.AuthLogin);
                        break;
                    case "crammd5":
                        pop3.Login(userName, password, AuthenticationMethods.CramMd5);
                        break;
                    case "ntlm":
                        pop3.Login(userName, password, AuthenticationMethods.Ntlm);
                        break;
                    case "digestmd5":
                        pop3.Login(userName, password, AuthenticationMethods.DigestMd5);
                        break;
                    case "msn":
                        pop3.Login(userName, password, AuthenticationMethods.Msn);
                        break;
                    case "gssapi":
                        pop3.Login(userName, password, AuthenticationMethods.Gssapi);
                        break;
                    case "regular":
                        pop3.Login(userName, password, AuthenticationMethods.Regular);
                        break;
                    case "none":
                        pop3.Login(userName, password, AuthenticationMethods.None);
                        break;
                    case "auto":
                        pop3.Login(userName, password, AuthenticationMethods.Auto);
                        break;
                    default:
                        // Returns while still connected; leaving the using block disposes the
                        // client.
                        return "Unsupported authentication method.";
                }

                // Reached only after a successful login.
                pop3.Disconnect();
                }
            }
            catch (Exception oEx)
            {
                // The exception text becomes the result; TestEmailConnection logs it and reports
                // the generic POP3 failure.
                return oEx.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Works like TestPop3 and also checks folders after login. The inbox name defaults to
        /// "inbox", both names are compared case-insensitively with each folder's Name, the inbox
        /// is required, and the archive is checked only when named. Returns an empty string on
        /// success or error text otherwise.
        /// </summary>
        private string TestImap(bool tls, string authentication, string userName, string password, string host, int port, string inboxName, string archiveboxName)
        {
            try
            {
                Global.LicenseKey = MailBeeLicenseKey;
                using (Imap imapClient = new Imap())
                {

                if (tls)
                {
                    imapClient.SslMode = MailBee.Security.SslStartupMode.OnConnect;
                    imapClient.SslProtocol = MailBee.Security.SecurityProtocol.Auto;
                }

                // port is already an int, so the conversion leaves it unchanged.
                imapClient.Connect(host, Convert.ToInt32(port));

                // Accepts the same modes as TestPop3 except "apop".
                switch (authentication.ToLower())
                {
                    case "plain":
                        imapClient.Login(userName, password, AuthenticationMethods.Plain);
                        break;
                    case "authlogin":
                        imapClient.Login(userName, password, AuthenticationMethods.AuthLogin);
                        break;
                    case "crammd5":
                        imapClient.Login(userName, password, AuthenticationMethods.CramMd5);
                        break;
                    case "ntlm":
                        imapClient.Login(userName, password, AuthenticationMethods.Ntlm);
                        break;
                    case "digestmd5":
                        imapClient.Login(userName, password, AuthenticationMethods.DigestMd5);
                        break;
                    case "msn":
                        imapClient.Login(userName, password, AuthenticationMethods.Msn);
                        break;
                    case "gssapi":
                        imapClient.Login(userName, password, AuthenticationMethods.Gssapi);
                        break;
                    case "regular":
                        imapClient.Login(userName, password, AuthenticationMethods.Regular);
                        break;
                    case "none":
                        imapClient.Login(userName, password, AuthenticationMethods.None);
                        break;
                    case "auto":
                        imapClient.Login(userName, password, AuthenticationMethods.Auto);
                        break;
                    default:
                        return "Unsupported authentication method.";
                }

                bool inbox = false;
                bool archive = false;

                // The same defaulting and lowering as in the Exchange checks.
                if (string.IsNullOrEmpty(inboxName))
                {
                    inboxName = "inbox";
                }
                else
                {
                    inboxName = inboxName.ToLower();
                }

                if (!string.IsNullOrEmpty(archiveboxName))
                {
                    archiveboxName = archiveboxName.ToLower();
                }

                // The folder list is downloaded and scanned once, so no recursion is needed here.
                foreach (MailBee.ImapMail.Folder folder in imapClient.DownloadFolders())
                {
                    if (folder.Name.ToLower() == archiveboxName)
                    {
                        archive = true;
                    }
                    if (folder.Name.ToLower() == inboxName)
                    {
                        inbox = true;
                    }
                    // Stops scanning once both folders have been found.
                    if (inbox && archive)
                    {
                        break;
                    }
                }

                // Disconnects before the result checks, so the not-found returns below happen
                // after the session is closed.
                imapClient.Disconnect();

                if (!inbox)
                {
                    // These texts are only logged, because the caller returns the generic IMAP
                    // failure.
                    return "Inbox folder not found!";
                }
                else if (!archive && !string.IsNullOrEmpty(archiveboxName))
                {
                    // if there is an archive box specified, and it wasn't found spit an error. 
                    return "Archive folder not found!";
                }
                }
            }
            catch (Exception oEx)
            {
                return oEx.Message;
            }

            return string.Empty;
        }
        #endregion Email Service

        #region MicroSoft Graph
        /// <summary>
        /// Tests the email connection through Microsoft Graph
        /// </summary>
        public string TestEmailConnection_MSGraph(ConnectionTestParams @params)
        {
            // Resolves the "MSGraphSecretKey" secret and requires the protocol "msgraph"; on
            // failure the already-recorded error text is returned directly.
            if (!CheckSecretAndProtocol(@params, "MSGraphSecretKey", "msgraph", ref @params.secretKey, out var timestamp, out var errorMessage))
                return errorMessage;

            try
            {
                // Exceptions from the constructor, and any exception the shared test lets through,
                // land in the catch below as an MSGraph authentication failure; the shared test
                // catches its own send and mailbox errors.
                IEmailProviderController controller = new MSGraphController(@params.userName, @params.clientId, @params.tenantId, @params.secretKey, @params.loginUrl, @params.resourceUrl);
                return TestEmailConnection_ProvidedController(controller, @params, timestamp);
            }
            catch (Exception ex)
            {
                _logger.LogError("MSGraph authentication failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                return FailWithError("MSGraph authentication failure", @params, timestamp);
            }
        }
        #endregion MicroSoft Graph

        #region Google Services
        /// <summary>
        /// Tests the email connection through Google Services
        /// </summary>
        public string TestEmailConnection_GServices(ConnectionTestParams @params)
        {
            // Resolves the "GmailPrivateKey" secret and requires the protocol "gmail".
            if (!CheckSecretAndProtocol(@params, "GmailPrivateKey", "gmail", ref @params.secretKey, out var timestamp, out var errorMessage))
                return errorMessage;

            try
            {
                // Receives the account's email address, the resolved secret and the user name.
                IEmailProviderController controller = new GServicesController(@params.emailAddress, @params.secretKey, @params.userName);
                return TestEmailConnection_ProvidedController(controller, @params, timestamp);
            }
            catch (Exception ex)
            {
                _logger.LogError("Google Services authentication failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                return FailWithError("Google Services authentication failure", @params, timestamp);
            }
        }
        #endregion Google Services

        /// <summary>
        /// Shared outgoing and incoming test for the provider controllers. Outgoing sends a message
        /// addressed from and to userName, not emailAddress, and fails when the controller throws
        /// or reports messageSent as false. Incoming asks for the mailbox ID of the inbox (default
        /// "inbox") and of the archive if one is named; a null or whitespace ID counts as not
        /// found. sentDT comes from CheckSecretAndProtocol and appears in the message and in the
        /// result.
        /// </summary>
        public string TestEmailConnection_ProvidedController(IEmailProviderController controller, ConnectionTestParams @params, DateTime sentDT)
        {
            if (@params.outgoing)
            {
                string emailSubject = $"Test email {sentDT}";
                string emailMessage = $"Test email sent at: {sentDT}";
                try
                {
                    controller.Send(@params.userName, @params.userName,
                        emailSubject, emailMessage, out var messageSent);
                    if (!messageSent)
                    {
                        // A false messageSent without an exception also counts as a failure, but
                        // nothing is logged for it.
                        return FailWithError("Send email failure", @params, sentDT);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Send email failure", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                    return FailWithError("Send email failure", @params, sentDT);
                }
            }
            else
            {
                // Names are lowered before the lookup, and a null archive name becomes empty, so
                // the later checks need no null test.
                @params.inboxName = string.IsNullOrEmpty(@params.inboxName) ? "inbox" : @params.inboxName.ToLower();
                @params.archiveboxName = string.IsNullOrEmpty(@params.archiveboxName) ? string.Empty : @params.archiveboxName.ToLower();

                string sourceMboxId;
                try
                {
                    sourceMboxId = controller.GetMailboxId(@params.inboxName);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Accessing inbox failed", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                    return FailWithError("Accessing inbox failed", @params, sentDT);
                }

                // Whitespace-only IDs count as missing, the same as null or empty ones.
                if (string.IsNullOrWhiteSpace(sourceMboxId))
                {
                    return FailWithError("Inbox folder not found", @params, sentDT);
                }

                // The archive is looked up only when a name was given.
                if (!string.IsNullOrEmpty(@params.archiveboxName))
                {
                    string archiveMboxId;
                    try
                    {
                        archiveMboxId = controller.GetMailboxId(@params.archiveboxName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Accessing archive box failed", SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                        return FailWithError("Accessing archive box failed", @params, sentDT);
                    }

                    if (!string.IsNullOrEmpty(@params.archiveboxName) && string.IsNullOrWhiteSpace(archiveMboxId))
                    {
                        return FailWithError("Archive folder not found", @params, sentDT);
                    }
                }
            }

            // The display name depends on the protocol: "msgraph" becomes "Microsoft Graph" and
            // "gmail" becomes "Google Service Account".
            return FormattedTestResult("Email connection test successful", @params.protocol, sentDT);
        }

        /// <summary>
        /// Common preamble for the secret-based tests. Stamps sentDT, loads the secret from storage
        /// when empty or passes a supplied one through TryDecrypt, then checks the protocol name.
        /// Returns true when no error text was produced; on false, errorMessage holds text that
        /// FailWithError has already recorded. Both checks run, so a secret failure plus a wrong
        /// protocol records two results, and errorMessage holds the protocol error.
        /// </summary>
        public bool CheckSecretAndProtocol(
            ConnectionTestParams @params, string secretName, string protocolName, ref string secret, out DateTime sentDT, out string errorMessage)
        {
            // Taken once here and passed out, so the caller's message, its result and any recorded
            // failure share the same time.
            sentDT = DateTime.Now;
            // An empty value means success; only the FailWithError calls below set it.
            errorMessage = string.Empty;

            // check if the secret needs to be retrieved.
            if (string.IsNullOrEmpty(secret))
            {
                try
                {
                    // secret is a ref to the caller's own params field, so the loaded value
                    // reaches the caller even though @params here is a copy.
                    secret = _dataAccessor.GetSecret(@params.recId, secretName, @params.outgoing);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Unable to retrieve secret key " + secretName,
                        SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                    // Does not return, so the protocol check below still runs.
                    errorMessage = FailWithError("Unable to retrieve secret key", @params, sentDT);
                }
            }
            else secret = _dataAccessor.TryDecrypt(secret, out var decrypted);

            // Lowers the name, then compares ignoring case, so "MSGraph" passes for "msgraph";
            // each caller passes the expected name already lowered.
            if (!string.Equals(@params.protocol.ToLower(), protocolName, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = FailWithError("Unsupported protocol", @params, sentDT);
            }

            // Every FailWithError text starts with "Error: ", so any recorded failure makes this
            // false.
            return string.IsNullOrWhiteSpace(errorMessage);
        }

        private partial class DataAccessor : IDataAccessor
        {
            /// <summary>
            /// Provides the application ID used by TryDecrypt and the session given to ObjectQuery.
            /// </summary>
            private ISessionContext SessionContext { get; }

            public DataAccessor(ISessionContext sessionContext) => SessionContext = sessionContext;

            string IDataAccessor.GetAccessToken(string clientLoginURL, string clientResourceURL, string clientTenantID, string clientID,
                                                string clientSecretKey)
            {
                // new Uri(base, tenantID) follows relative URI resolution: if the login URL ends
                // in "/", the tenant ID is appended as a new path segment; if not, it replaces the
                // last segment. The false argument turns off authority validation.
                AuthenticationContext authenticationContext = new AuthenticationContext(new Uri(new Uri(clientLoginURL), clientTenantID).AbsoluteUri, false);
                var credentials = new ClientCredential(clientID, clientSecretKey);

                // .Result blocks until the token call finishes; a failure is thrown to the caller
                // as an AggregateException, which the OAuth Exchange test reports as an
                // authentication failure.
                var authenticationResult = authenticationContext.AcquireTokenAsync(clientResourceURL, credentials)?.Result;
                if (authenticationResult == null)
                {
                    return null;
                }

                // Only the token string is returned to the caller.
                return authenticationResult.AccessToken;
            }

            /// <summary>
            /// Decrypts with the session's application ID. Returns the decrypted text, or the input
            /// unchanged with decrypted set to false when decryption throws FormatException, so
            /// plain-text secrets pass through; any other exception propagates.
            /// </summary>
            string IDataAccessor.TryDecrypt(string value, out bool decrypted)
            {
                decrypted = true;

                try
                {
                    value = EncryptionController.Instance.Decrypt(value, SessionContext.ApplicationID());
                }
                catch (FormatException)
                {
                    decrypted = false;
                }

                return value;
            }

            /// <summary>
            /// Builds an ObjectQuery over tableName with "#" appended, selecting RecId and the
            /// given column, and returns the added table through resTable. passwordFieldBehavior
            /// defaults to ReturnOriginalValue.
            /// </summary>
            private ObjectQuery CreateConnectionQuery(
                string tableName, string columnName, out ObjectTable resTable, PasswordFieldBehavior passwordFieldBehavior = PasswordFieldBehavior.ReturnOriginalValue)
            {
                var result = new ObjectQuery(SessionContext) { PasswordFieldBehavior = passwordFieldBehavior };
                resTable = result.AddTable(tableName + "#");
                // The fields are added on the key of the table that AddTable returned.
                result.AddFields(resTable.TableKey, new[] { "RecId", columnName });

                return result;
            }
        }

        /// <summary>
        /// Records the message with the record ID, protocol, direction and timestamp through
        /// SetTestResult, then returns it with an "Error: " prefix, as in "Error: Send email
        /// failure". If SetTestResult throws, the exception reaches the caller.
        /// </summary>
        private string FailWithError(string message, ConnectionTestParams @params, DateTime timestamp)
        {
            _dataAccessor.SetTestResult(message, @params.recId, @params.protocol, @params.outgoing, timestamp);
            return "Error: " + message;
        }

        private static bool ShouldUseMailBee(string name)
        {
            // A missing or empty setting means MailBee is never used.
            string tenantList = ConfigurationManager.AppSettings["MailBeeTenants"];

            // The setting splits on commas and spaces and drops empty entries, and the host must
            // equal one entry ignoring case: "hostA, HostB" gives "hostA" and "HostB", so the host
            // "hostb" matches.
            return !string.IsNullOrEmpty(tenantList) && tenantList.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(r => StringComparer.OrdinalIgnoreCase.Compare(r, name) == 0);
        }

        private static string FormattedTestResult(string message, string protocol, DateTime timestamp)
        {
            // Only "msgraph", "exchange" and "gmail" get display names; other values such as
            // "smtp" or "IMAP4" appear as given. protocol must be non-null.
            string protocolDisplay =
                protocol.ToLower() == "msgraph" ? "Microsoft Graph" :
                protocol.ToLower() == "exchange" ? "Exchange Web Services" :
                protocol.ToLower() == "gmail" ? "Google Service Account" :
                protocol;

            // The message goes through S._S before output. The time is shown as yyyy-MM-dd
            // HH:mm:ss followed by "(UTC", the zzz offset such as +02:00, and ")".
            return $"{protocolDisplay}: {S._S(message)} @ {timestamp:yyyy-MM-dd HH:mm:ss (UTCzzz)}";
        }
    }
}
