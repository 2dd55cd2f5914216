/*
 * Integrity checks, timer handlers, status and error lookup, and the HTTP exchanges with the
 * licence service. The online calls send catalog field names with values built from encrypted
 * EventName, joined to LastError by a catalog separator, plus Base64 of the machine name bytes and
 * OwnerName. SendRequest posts the fields, takes the XML root text and raises ServerException when
 * the reply starts with a catalog prefix. Result is a set of flags that most code extends with |=,
 * while ActivateOnline replaces it with Licensed after a valid reply.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Text;
using System.Reflection;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Licensing {
    internal
    sealed
    partial
    class ActivationClient {
        internal Boolean MatchesAssembly(AssemblyName assemblyName)
        {
            // Only the parts selected in CurrentReadMode are compared, so with no flags set every
            // assembly matches.
            if ((CurrentReadMode & AssemblyMatchFlags.Name) != 0)
            {
                if (assemblyName.Name != AssemblyIdentity.Name)
                    return false;
            }

            if ((CurrentReadMode & AssemblyMatchFlags.MajorVersion) != 0)
            {
                if (assemblyName.Version.Major != AssemblyIdentity.Version.Major)
                    return false;
            }


            if ((CurrentReadMode & AssemblyMatchFlags.MinorVersion) != 0)
            {
                if (assemblyName.Version.Minor != AssemblyIdentity.Version.Minor)
                    return false;
            }


            if ((CurrentReadMode & AssemblyMatchFlags.BuildVersion) != 0)
            {
                if (assemblyName.Version.Build != AssemblyIdentity.Version.Build)
                    return false;
            }

            if ((CurrentReadMode & AssemblyMatchFlags.RevisionVersion) != 0)
            {
                if (assemblyName.Version.Revision != AssemblyIdentity.Version.Revision)
                    return false;
            }


            if ((CurrentReadMode & AssemblyMatchFlags.PublicKeyToken) != 0)
            {
                // Only the first 8 bytes of the two public key tokens are compared.
                if (!ArrayUtil.RangeEquals(assemblyName.GetPublicKeyToken(), 0, AssemblyIdentity.GetPublicKeyToken(), 0, 8))
                    return false;
            }

            return true;
        }

        internal Boolean VerifyAssembly()
        {
            try
            {
                // The caller must be found and must carry a non-empty public key before its file
                // path is checked. Any failure is stored under LoadError and gives false.
                FindCallerAssembly();

				if (CallerAssembly == null)
				{
					throw new Exception(MessageCatalog.GetString(6579));
				}
				var publicKey = CallerAssembly.GetName().GetPublicKey();
                if (ArrayUtil.IsNullOrEmpty(publicKey))
                {
                    throw new Exception(MessageCatalog.GetString(6785));
                }

				var location = CallerAssembly.Location;
				return IsPathTrusted(location);
            }
            catch (Exception exception)
            {
                Errors[LicenseState.LoadError] = exception;
            }

            return false;
        }

        private static Boolean HasRuntimeType() {
			return Type.GetType(MessageCatalog.GetString(6844)) != null;
		}

        internal static Boolean IsPathTrusted(String path)
        {
            try
            {
                // A null or empty path passes without further checks.
                if ((path == null) || (path.Length == 0))
                {
                    return true;
                }

				// On runtime 4 or later, when the catalog type cannot be found, the check is
				// delegated to LegacyLoader.VerifyPath. Otherwise CheckSignature must report the
				// file as both signed and trusted.
				if (Environment.Version.Major >= 4)
				{
					if (!HasRuntimeType())
					{
						return LegacyLoader.VerifyPath(path);
					}
				}

				var isSigned = false;
				var isTrusted = HardwareInfo.CheckSignature(path, true, ref isSigned);
                return isSigned && isTrusted;
            }
            catch (DllNotFoundException)
            {
                // A DllNotFoundException during the check also gives true.
                return true;
            }
        }

        internal Boolean VerifySelf()
        {
            try
            {
                var assembly = typeof(ActivationClient).Assembly;
                var assemblyName = assembly.GetName();
                // The token check applies only when this assembly's name equals the catalog name;
                // any other name passes at once.
                if (assemblyName.Name != MessageCatalog.GetString(6869))
                { 
                    return true;
                }

				var publicKeyToken = assemblyName.GetPublicKeyToken();
                if (ArrayUtil.IsNullOrEmpty(publicKeyToken))
                { 
                    return false;
                }

                // The token is compared over the length of ExpectedPublicKeyToken.
                if (!ArrayUtil.RangeEquals(publicKeyToken, 0, ExpectedPublicKeyToken, 0, ExpectedPublicKeyToken.Length))
                { 
                    return false;
                }

				var location = assembly.Location;
                return IsPathTrusted(location);
            }
            catch (Exception exception)
            {
                Errors[LicenseState.SelfCheckError] = exception;
            }

            return false;
        }

        internal void OnReleased(Object sender, EventArgs e)
        {
            // Runs when the session timer fires: the session is dropped, ReleasedState is added
            // and Released is raised.
            ReleaseSession();

            Result |= LicenseState.ReleasedState;
            
            if (released != null)
            {
                released(this, EventArgs.Empty);
            }
        }

        internal void OnTick(Object sender, EventArgs e)
        {
            // Each tick adds one interval. For example, with CapacityValue 60 and DefaultInterval
            // 15, the fourth tick reaches 60, ends the refresh session and raises Expired.
            Counters.Elapsed += DefaultInterval;
            if (Counters.Elapsed >= CapacityValue)
            {
                ReleaseRefreshSession();
                Result |= LicenseState.ExpiredState;
                
                if (expired != null)
                {
                    expired(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler Released {
            // The accessors lock on the instance, so subscribing and unsubscribing are serialised
            // with each other.
            add { lock (this) released += value; }
            remove { lock (this) released -= value; }
        }

        private void ReleaseSession()
        {
            try
            {
                if (activation != null)
                {
                    // Clearing the field after Dispose lets a later call see that no session is
                    // running. Any exception is swallowed.
                    activation.Dispose();
					activation = null;
                }
            }
            catch { }
        }

        public event EventHandler Expired {
            add { lock (this) expired += value; }
            remove { lock (this) expired -= value; }
        }

        private void ReleaseRefreshSession()
        {
            try
            {
                if (refreshSession != null)
                {
                    refreshSession.Dispose();
					refreshSession = null;
                }
            }
            catch { }
        }

        private void CloseStream(Boolean release)
        {
            try
            {
                if (instanceEvent != null)
                {
                    if (release)
                    {
                        // Release(1) runs only when release is true. The handle is then closed
                        // either way and the field cleared.
                        instanceEvent.Release(1);
                    }

					instanceEvent.Close();
					instanceEvent = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reading Status while the result is Pending first runs Validate2, so the getter can do
        /// validation work.
        /// </summary>
        public LicenseState Status { get {
            RefreshStatus();

            return Result;
        }}
        public Exception GetError(LicenseState status)
        {
            // Errors are stored under single flag keys, so a combined flag value finds nothing and
            // gives null.
            if (Errors.ContainsKey(status))
            {
                return Errors[status] as Exception;
            }

            return null;
        }

        internal void RefreshStatus()
        {
            if (Result == LicenseState.Pending)
            {
                var state = Validate2();
            }
        }

        internal RecordHeader Counters {
            get {
                // The counters and the watcher are each created on first use and then reused.
                if (counters == null)
                {
                    counters = CreateCounters();
                }

                return counters;
            }
        }
        internal RecordHeader CreateCounters() {
            return new RecordHeader(this);
        }

        internal FileWatcher Reporter {
            get {
                if (reporter == null)
                {
                    reporter = CreateWatcher();
                }

                return reporter;
            }
        }
        internal FileWatcher CreateWatcher() {
            return new FileWatcher(this);
        }

        public int FetchCount(String key) {
            if (ArrayUtil.IsNullOrEmpty(key)) {
                // DefaultCount is returned for an empty key, a missing field or a value that
                // int.Parse rejects.
                return DefaultCount;
            }

            try {
            var value = ExtractField(key, MessageCatalog.GetString(6916));
            if(value != null) {
                return int.Parse(value);
            }
            } catch {}

            return DefaultCount;
        }

        public String Identity {
            get {
                return LastError;
            }

            set {
                LastError = value;
            }
        }

        private void ActivateOnline()
        {
            // Checking is added at the start and is only removed when a valid reply replaces
            // Result with Licensed.
            Result |= LicenseState.Checking;

            try
            {
                String[] names = new String[] { MessageCatalog.GetString(6919), MessageCatalog.GetString(6942), MessageCatalog.GetString(6977) };

                String[] values = new String[] { 
                    Encrypt(EventName + MessageCatalog.GetString(6916) + LastError),
                    Convert.ToBase64String(GetMachineNameBytes()),
                    OwnerName
                };

                var response = SendRequest(MessageCatalog.GetString(7010), names, values);
                if (!ArrayUtil.IsNullOrEmpty(response))
                {
                    response = Decrypt(response);
                    if (!ArrayUtil.IsNullOrEmpty(response))
                    {
                        // A reply equal to the name of Unlicensed adds that flag. Any other reply
                        // is treated as a new license code and checked with a fresh client that
                        // uses this client's Channel.
                        if (response == LicenseState.Unlicensed.ToString())
                        {
                            Result |= LicenseState.Unlicensed;
                        }
                        else
                        {
                            var client = new ActivationClient(response, Channel);
                            if (client != null)
                            {
                                if (client.RunValidation())
                                {
                                    // isRefreshing makes CheckPolicy return early while AssignFrom
                                    // copies the new client's values in.
                                    isRefreshing = true;

                                    AssignFrom(client);

                                    isRefreshing = false;

                                    Result = LicenseState.Licensed;

                                    // With AllowExecute a refresh session starts only if none
                                    // exists. Otherwise BeginRefreshSession always runs and
                                    // replaces any session that exists.
                                    if (AllowExecute)
                                    {
                                        if (CanRefresh)
                                        {
                                            BeginRefreshSession();
                                        }
                                    }
                                    else
                                    {
                                        var refreshStarted = BeginRefreshSession();
                                    }

                                    var sessionStarted = BeginSession();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Errors[LicenseState.Checking] = exception;
            }
        }

        /// <summary>
        /// Sends the same request as ActivateOnline but changes no state. Exceptions reach
        /// ValidatorLoop, which counts them as failures.
        /// </summary>
        private Boolean ValidateOnline()
        {
            String[] names = new String[] { MessageCatalog.GetString(6919), MessageCatalog.GetString(6942), MessageCatalog.GetString(6977) };
            String[] values = new String[] { 
                Encrypt(EventName + MessageCatalog.GetString(6916) + LastError),
                Convert.ToBase64String(GetMachineNameBytes()),
                OwnerName
            };

            var response = SendRequest(MessageCatalog.GetString(7010), names, values);
            if (!ArrayUtil.IsNullOrEmpty(response))
            {
                response = Decrypt(response);
                if (!ArrayUtil.IsNullOrEmpty(response))
                {
                    var client = new ActivationClient(response, Channel);
                    if (client != null)
                    {
                        if (client.RunValidation())
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void ClearRestriction()
        {
            // Validating is added first and is cleared only when the reply parses to true. On a
            // parse failure or any other error it stays set and the error is stored under
            // Validating.
            Result |= LicenseState.Validating;

            try
            {
                String[] names = new String[] { MessageCatalog.GetString(6919), MessageCatalog.GetString(6942), MessageCatalog.GetString(6977) };
                String[] values = new String[] { 
                    Encrypt(EventName),
                    Convert.ToBase64String(GetMachineNameBytes()),
                    OwnerName
                };

                var response = SendRequest(MessageCatalog.GetString(7027), names, values);
                if (!ArrayUtil.IsNullOrEmpty(response))
                {
                    response = Decrypt(response);
                    if (!ArrayUtil.IsNullOrEmpty(response))
                    {
                        var cleared = Boolean.Parse(response);
                        if (cleared)
                        {
                            Result &= ~LicenseState.Validating;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Errors[LicenseState.Validating] = exception;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public Boolean LegacyMode { get {
            return legacyMode;
        }
        set {
            legacyMode = value;
        }}

        internal void CheckPolicy()
        {
            if (isRefreshing)
            {
                return;
            }

            try
            {
                // The request is skipped unless both Online and AutoRefreshOption are set,
                // Disabled is clear, RequireOnline is set only together with legacyMode, and no
                // Checking is under way.
                if ((Checks & (CheckKind.Online | CheckKind.AutoRefreshOption)) != (CheckKind.Online | CheckKind.AutoRefreshOption))
                {
                    return;
                }

                if ((Checks & CheckKind.Disabled) != 0)
                {
                    return;
                }

                if ((Checks & CheckKind.RequireOnline) != 0)
                {
                    if (!legacyMode)
                    {
                        return;
                    }
                }

                if ((Result & LicenseState.Checking) != 0)
                {
                    return;
                }


                String[] names = new String[] { MessageCatalog.GetString(6919), MessageCatalog.GetString(6942), MessageCatalog.GetString(6977) };
                String[] values = new String[] { 
                    Encrypt(EventName + MessageCatalog.GetString(6916) + LastError),
                    Convert.ToBase64String(GetMachineNameBytes()),
                    OwnerName
                };

                // The reply is discarded, and any error is swallowed.
                var response = SendRequest(MessageCatalog.GetString(3845), names, values);
            }
            catch { }
        }

        public ActivationResult Fetch(String licenseCode) {
            return Fetch(licenseCode, String.Empty);
        }

        public ActivationResult Fetch(String licenseCode, String edition) { try {
            // The format check fails before any network call is made, returning InvalidKey.
            if (!IsValidKey(licenseCode))
            {
                return ActivationResult.InvalidKey;
            }

            String[] names = new String[] { MessageCatalog.GetString(7058), MessageCatalog.GetString(6942), MessageCatalog.GetString(7071), MessageCatalog.GetString(6977) };
            String[] values = new String[] { 
                Encrypt(licenseCode),
                Convert.ToBase64String(GetMachineNameBytes()),
                Encrypt(edition),
                OwnerName
            };

            var response = SendRequest(MessageCatalog.GetString(7088), names, values);
            response = Decrypt(response);
            if (response != null)
            {
                if (response.Length > 0)
                {
                    LicenseKey = response;

                    return ActivationResult.Activated;
                }
            }
            } catch (Exception exception) {
                // Errors, including ServerException from SendRequest, are stored under ErrorState
                // and give Failed.
                Errors[LicenseState.ErrorState] = exception;
            }

            return ActivationResult.Failed;
        }

        public void ConfigureRequest(HttpWebRequest request)
        {

        }

        [MethodImplAttribute(MethodImplOptions.PreserveSig)]
        public String SendRequest(String action, String[] names, String[] values) {
            // A missing ServerAddress throws before any connection is made.
            if (ServerAddress == null || ServerAddress.Length == 0) {
                throw new InvalidOperationException(MessageCatalog.GetString(7117));
            }

            var url = ArrayUtil.CombineUrl(ServerAddress, action);
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Runs before the method, content type and body are set, so values it sets for those
            // are overwritten.
            ConfigureRequest(request);
            
            request.Method = MessageCatalog.GetString(7319);
            request.ContentType = MessageCatalog.GetString(7328);

            var postData = ArrayUtil.BuildQuery(names, values);
            // The body is encoded as ASCII, so BuildQuery must produce ASCII text.
            var bytes = Encoding.ASCII.GetBytes(postData);
            request.ContentLength = bytes.Length;
            // An empty body sends ContentLength 0 without opening the request stream.
            if (bytes.Length > 0) {
                var requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
            }

            var response = request.GetResponse();
            var reader = new StreamReader(response.GetResponseStream());
            var text = reader.ReadToEnd();
            response.Close();

            if (text.Length > 0) {
                try {
                    var document = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities named in
                    // the reply.
                    document.XmlResolver = null;
                    document.LoadXml(text);
                    // Only the root element's inner text is kept. XML that fails to parse becomes
                    // a catalog-message exception.
                    text = document.DocumentElement.InnerText;
                } catch {
                    throw new Exception(MessageCatalog.GetString(7395));
                }
            }

            // A reply starting with the catalog prefix becomes a ServerException carrying the rest
            // of the text. An empty reply is returned as it is.
            if (text.StartsWith(MessageCatalog.GetString(7428))) {
                var message = text.Substring(MessageCatalog.GetString(7428).Length);
                throw new ServerException(message);
            }

            return text;
        }
    }
}
