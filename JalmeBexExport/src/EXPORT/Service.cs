/*
 * Talks to a device registry and a cloud backend over HTTP for a tonometer export client. It
 * authenticates, looks up which backend serves a device serial, checks for software and firmware
 * updates, reports device attach and detach events, and uploads measurement containers as protocol
 * buffers. The plain classes here are JSON shapes read with Newtonsoft.Json. Service keeps the
 * bearer token from Authenticate and the backend from GetBackend in fields, and later calls read
 * both, so Authenticate and then GetBackend must run before GetUpdates, IndicateDeviceConnection
 * or PostMeasurements2. When the LocalBackEndApiUrl setting is an absolute URL, authentication and
 * backend lookup read local settings instead of calling the registry.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Reflection;
using System.Diagnostics;

using Newtonsoft.Json;
using JalmeBex.Protobuf.Measurements;
using Google.Protobuf;

namespace Jalmebex.EXPORT
{
    /// <summary>
    /// Envelope of the device-event response; IndicateDeviceConnection fills it from the body of a
    /// 201 Created reply to an attach event and hands it back as ServiceResponse data.
    /// </summary>
    public class Settings
    {
        public string state { get; set; }
        public Object messages { get; set; }
        public Payload payload { get; set; }
        public object pagination { get; set; }
    }

    public class Payload
    {
        public DateTime lastAttached { get; set; } // NOSONAR
        public object lastDetached { get; set; }
        public Activehomeuseperiod activeHomeUsePeriod { get; set; }
        public Patientinfo patientInfo { get; set; }
    }

    public class Activehomeuseperiod
    {
        /// <summary>
        /// Starts at the Unix epoch, which is the value kept when the JSON carries no endTime.
        /// </summary>
        public DateTime endTime { get; set; } = new DateTime(1970, 1, 1);
        public Boolean rentalMode { get; set; }
    }

    public class Patientinfo
    {
        public Boolean hideMeasurements { get; set; }
    }

    public class Update
    {
        private string _userMessage;
        public string newVersionNumber { get; set; }
        public string userInstallationUrl { get; set; }

        /// <summary>
        /// The setter cuts text longer than 100 characters to its first 100, so a 150-character
        /// message keeps characters 0 to 99; null, empty and shorter values are stored as given.
        /// </summary>
        public string userMessage
        {
            get => _userMessage;
            set
            {
                const int MAX_USER_MESSAGE_LENGTH = 100;

                if (!string.IsNullOrEmpty(value) && (value.Length > MAX_USER_MESSAGE_LENGTH))
                {
                    _userMessage = value.Substring(0, MAX_USER_MESSAGE_LENGTH);
                }
                else
                {
                    _userMessage = value;
                }
            }
        }

        public bool autoUpdateAllowed { get; set; }
        public string binaryDownloadUrl { get; set; }

        public override string ToString()
        {
            return $"newVersionNumber: {newVersionNumber}\nuserInstallationUrl: {userInstallationUrl}\n" +
                $"userMessage: {userMessage}\nautoUpdateAllowed: {autoUpdateAllowed.ToString()}\nbinaryDownloadUrl: {binaryDownloadUrl}\n";
        }
    }

    public class Updates
    {
        public Update clientSoftwareUpdate { get; set; }
        public Update deviceFirmwareUpdate { get; set; }
        public Error error { get; set; }

        /// <summary>
        /// Joins only the parts that are not null, each followed by an extra newline; with all
        /// three null the result is an empty string.
        /// </summary>
        public override string ToString()
        {
            return  (clientSoftwareUpdate != null ? clientSoftwareUpdate.ToString() + "\n" : "") +
                    (deviceFirmwareUpdate != null ? deviceFirmwareUpdate.ToString() + "\n" : "") +
                    (error != null ? error.ToString() + "\n" : "");
        }
    }

    
    // {"state":"ERROR","messages":{"errors":[{"field":"clientOperatingEnv","message":"must match \"(Win32bit|Win64bit)\""}]},"payload":null,"pagination":null}
    public class Error
    {
        public string field { get; set; }
        public string message { get; set; }

        public override string ToString()
        {
            return $"field: {field}\nmessage: {message}";
        }
    }
    /// <summary>
    /// Describes the installation a device serial is assigned to; GetBackend fills it from registry
    /// JSON or from local settings, and Service stores it as CloudBackend for later requests.
    /// </summary>
    public struct Backend
    {
        public string name;
        public string apiUrl;
        public string loginUrl;
        public string clinicName;
        public string countryCode;
        public bool registered;

        public Backend(string apiUri, string loginUri, string installation, string clinic, string country = "", bool registeredOnDevRegistry = false)
        {
            apiUrl = apiUri;
            loginUrl = loginUri;
            name = installation;
            clinicName = clinic;
            countryCode = country;
            registered = registeredOnDevRegistry;
        }
        /// <summary>
        /// The registered flag is not part of this text.
        /// </summary>
        public override string ToString()
        {
            return "{ Backend: {\"name\": \"" + name + "\", \"apiUrl\": \"" + apiUrl + "\", \"loginUrl\": \"" + loginUrl +
                "\", \"clinicName\": \"" + clinicName + "\", \"countryCode\": \"" + countryCode + "\"}";
        }
    }

    public struct Authorization
    {
        public System.Net.HttpStatusCode status;
        public string token;
        public Authorization(System.Net.HttpStatusCode httpStatusCode, string authorizationToken)
        {
            status = httpStatusCode;
            token = authorizationToken;
        }
    }

    /// <summary>
    /// Pairs an HTTP status with an optional body; Data stays default(T) when only a status is
    /// given, as in the failure paths of IndicateDeviceConnection.
    /// </summary>
    public class ServiceResponse<T>
    {
        public System.Net.HttpStatusCode HttpStatus { get; }

        public T Data { get; }

        public ServiceResponse(System.Net.HttpStatusCode status, T data = default(T))
        {
            HttpStatus = status;
            Data = data;
        }
    }
    public class Service
    {
        /// <summary>
        /// Member names are sent as the eventType string in IndicateDeviceConnection, so renaming a
        /// member changes the JSON that is posted.
        /// </summary>
        private enum ConnectionState
        {
            DEVICE_ATTACHED = 0, // NOSONAR
            DEVICE_DETACHED = 1, // NOSONAR
        }

        /// <summary>
        /// Shared registry client used by Authenticate, GetBackend and GetUpdates with a 5-second
        /// timeout; its default headers persist across all those calls.
        /// </summary>
        private readonly HttpClient deviceRegistry = new HttpClient
        {
            BaseAddress = new Uri(Jalmebex.Properties.jalmeBexLink.Default.DeviceRegistryUrl),
            Timeout = TimeSpan.FromMilliseconds(timeout)
        };
        /// <summary>
        /// Milliseconds; used for registry calls and device-event posts, while measurement uploads
        /// use timeoutPost of 30 seconds.
        /// </summary>
        private const int timeout = 5000;
        private const int timeoutPost = 30000;

        /// <summary>
        /// Sent as the JSON body of auth/applogin by Authenticate.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> credentials = new System.Collections.Generic.Dictionary<string, string> {
                    { "applicationId", "<APPLICATION_ID>" },
            { "apiKey", "<API_KEY>" }
        };

        /// <summary>
        /// Holds the last result GetUpdates stored, which it returns again if a later request
        /// throws.
        /// </summary>
        private Updates updates = new Updates(); // NOSONAR
        /// <summary>
        /// Kept between calls; IndicateDeviceConnection returns this last parsed value for any
        /// reply that is not a 201 Created to an attach event.
        /// </summary>
        private Settings settings; // NOSONAR
        public object MeasurementsProtocolBuffer { get; private set; }
        private Authorization authorization;
        private Backend CloudBackend;
        private bool IsLocalBackend;

        /// <summary>
        /// Local mode is decided once here from the setting and is not checked again later.
        /// </summary>
        public Service()
        {
            if (Uri.IsWellFormedUriString(Jalmebex.Properties.jalmeBexLink.Default.LocalBackEndApiUrl.Trim(), UriKind.Absolute))
            {
                Logger.Info("Using local backend!", Jalmebex.EventId.Service);
                IsLocalBackend = true;
            }
            deviceRegistry.DefaultRequestHeaders.Accept.Clear();
            deviceRegistry.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            deviceRegistry.DefaultRequestHeaders.Add("Origin", "https://deviceregistry.example");
        }

        /// <summary>
        /// Asks the registry for client and firmware updates for one device; the request is skipped
        /// in local mode or while the token is shorter than 10 characters.
        /// </summary>
        public async Task<Updates> GetUpdates(string serial, string fw, Domain.DeviceType deviceType)
        {
            if (IsLocalBackend || (authorization.token.Length < 10))
            {
                System.Console.WriteLine("Updates return immediatly: IsLocalBackend || authorization.token.Length < 10");
                return new Updates();
            }

            string clientUid = "JalmebexEXPORT";
            string appVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
            string clientOperatingEnv = (Environment.Is64BitOperatingSystem ? "Win64bit" : "Win32bit");

            string machineSerialNumber = serial;
            string machineFirmwareVersion = fw;
            // Maps the device type to the registry's machine model; any other type sends an empty
            // machineModel.
            string mDeviceType = (deviceType == Domain.DeviceType.JalmebexHome ? "JALMEBEX_HOME" : (deviceType == Domain.DeviceType.JalmebexPro ? "JALMEBEX_PRO" : (deviceType == Domain.DeviceType.TA031 ? "JALMEBEX_IC200" : (deviceType == Domain.DeviceType.TA023 ? "JALMEBEX_HOME2" : ""))));
            try
            {
                Logger.Info("Request jalmeBex Export and tonometer firmware updates from the Device Register!", Jalmebex.EventId.Service);
                // The bearer header on this shared client is the one set by the last GetBackend
                // call.
                var response = await deviceRegistry.GetAsync("v2/jwt/softwareupdates?clientUid=" + clientUid + "&clientVersionNumber=" + appVersion + "&clientOperatingEnv=" + clientOperatingEnv + "&" + "machineSerialNumber=" + machineSerialNumber + "&machineFirmwareVersion=" + machineFirmwareVersion + "&machineModel=" + mDeviceType);
                Updates updatesResp = new Updates();

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // A 200 body is parsed straight into Updates, so its top-level names must
                    // match clientSoftwareUpdate, deviceFirmwareUpdate and error.
                    updatesResp = Newtonsoft.Json.JsonConvert.DeserializeObject<Updates>(
                                        await response.Content.ReadAsStringAsync());

                    System.Console.WriteLine($"1. Updates:\n\n{updatesResp.ToString()}");
                }
                else
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    Error updatesError = new Error();

                    // The registry wraps its errors in the envelope shown above Error; an empty body
                    // leaves the empty Error.
                    var envelope = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(responseString, new { messages = new { errors = new Error[0] } });
                    // Only the first listed error is kept; when the body has no errors array, the
                    // empty Error stays.
                    updatesError = envelope?.messages?.errors?.FirstOrDefault() ?? updatesError;
                    System.Console.WriteLine($"Updates 2: Errors:\n\n{updatesError.ToString()}");
                    updatesResp.error = updatesError;
                }
                // Stored only when no exception occurred; on a throw the catch logs it and the
                // previously stored updates are returned.
                updates = updatesResp;
            }
            catch (Exception e)
            {
                Logger.Error("Request updates failed: ", e, Jalmebex.EventId.Service);
            }
            System.Console.WriteLine($"Updates 3: \n\n{updates.ToString()}");
            
            return updates;
        }

        /// <summary>
        /// Posts an attach or detach event for a serial to the cloud backend; it needs a token
        /// longer than 10 characters or local mode, otherwise it returns Unauthorized without
        /// sending a request.
        /// </summary>
        public async Task<ServiceResponse<Settings>> IndicateDeviceConnection(string serial, bool connected)
        {
            if (authorization.token.Length > 10 || IsLocalBackend)
            {
                DateTime _now = DateTime.UtcNow;
                ConnectionState state = connected ? ConnectionState.DEVICE_ATTACHED : ConnectionState.DEVICE_DETACHED;
                // The body carries eventType such as DEVICE_ATTACHED, the serial, and a UTC
                // timestamp with milliseconds and a trailing Z.
                string jsonMessage = "{\"eventType\":\"" + state.ToString() +
                    "\",\"serialNumber\":\"" + serial +
                    "\",\"timestamp\":\"" + _now.ToString("yyyy'-'MM'-'ddTHH':'mm':'ss'.'fffZ") + "\"}";

                HttpClient cloudBackend = null;
                try
                {
                    Logger.Info("Inform device connection status to cloud backend", Jalmebex.EventId.Service);
                    // A new client per call takes the current CloudBackend URL and token, and it
                    // is disposed when the call ends, also when the post fails.
                    cloudBackend = new HttpClient
                    {
                        BaseAddress = new Uri(CloudBackend.apiUrl),
                        Timeout = TimeSpan.FromMilliseconds(timeout)
                    };
                    cloudBackend.DefaultRequestHeaders.Accept.Clear();
                    cloudBackend.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    cloudBackend.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authorization.token);

                    var MyPayload = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(jsonMessage));
                    MyPayload.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    Logger.Info("HTTP header: Accept: " + cloudBackend.DefaultRequestHeaders.Accept.ToString());
                    var response = await cloudBackend.PostAsync("data/machines/device-events", MyPayload);
                    // Settings are parsed only for an attach that gets 201 Created; every other
                    // reply returns its own status with the previously stored settings.
                    if (connected && response.StatusCode == System.Net.HttpStatusCode.Created)
                    {
                        settings = Newtonsoft.Json.JsonConvert.DeserializeObject<Settings>(
                            await response.Content.ReadAsStringAsync());
                    }
                    return new ServiceResponse<Settings>(response.StatusCode, settings);
                }
                catch (Exception e)
                {
                    Logger.Error("Inform device connection status to cloud backend failed", e, Jalmebex.EventId.Service);
                    // Any thrown failure, such as a timeout or an unusable apiUrl, is reported as
                    // BadRequest with no data.
                    return new ServiceResponse<Settings>(System.Net.HttpStatusCode.BadRequest);
                }
                finally
                {
                    cloudBackend?.Dispose();
                }
            }
            else
            {
                return new ServiceResponse<Settings>(System.Net.HttpStatusCode.Unauthorized);
            }
        }

        /// <summary>
        /// A null apiUrl means GetBackend has not set a backend, so NotFound is returned without
        /// sending anything.
        /// </summary>
        public async Task<System.Net.HttpStatusCode> PostMeasurements2(MeasurementsContainer MeasurementsProtocolBuffer)
        {
            if (CloudBackend.apiUrl == null)
            {
                return System.Net.HttpStatusCode.NotFound;
            }
            else
            {
                return await PostMeasurements2CloudBackend(MeasurementsProtocolBuffer);
            }
        }
        /// <summary>
        /// Logs in to the registry and stores the resulting token; in local mode the token comes
        /// from settings and the status is OK.
        /// </summary>
        public async Task<Authorization> Authenticate()
        {
            Logger.Info("Authenticating to device register", Jalmebex.EventId.Authentication);
            HttpResponseMessage response = null;
            if (IsLocalBackend)
            {
                Logger.Info("Local backend: No authentication!", Jalmebex.EventId.Authentication);
                authorization = new Authorization(System.Net.HttpStatusCode.OK, Jalmebex.Properties.jalmeBexLink.Default.LocalBackEndToken.Trim());
                return authorization;
            }

            try
            {
                // An exception leaves response null, which is reported below as RequestTimeout.
                response = await deviceRegistry.PostAsJsonAsync("auth/applogin", credentials);
            }
            catch (Exception e) {
                Logger.Error("Authentication failed", e, Jalmebex.EventId.Authentication);
            }

            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    Logger.Info("Authentication response - Success (" + (int)response.StatusCode + ")", Jalmebex.EventId.Authentication);

                    if (response.Headers.TryGetValues("Authorization", out System.Collections.Generic.IEnumerable<string> headerValues))
                    {
                        Logger.Info("Authentication header found (" + (int)response.StatusCode + ")", Jalmebex.EventId.Authentication);
                        // The Bearer prefix is removed so the raw token can be wrapped again in
                        // later Authorization headers; only the first header value is used.
                        authorization = new Authorization(response.StatusCode, headerValues.FirstOrDefault().Replace("Bearer ", ""));
                        return authorization;
                    }
                }
                Logger.Error("Authorization header not found (" + (int)response.StatusCode + ")", Jalmebex.EventId.Authentication);
                // Failure results are returned but not stored, so the authorization field keeps
                // any earlier token.
                return new Authorization(response.StatusCode, "");
            }
            Logger.Error("Unable to authenticate - Request timed out", Jalmebex.EventId.Authentication);
            // return request timed out
            return new Authorization(System.Net.HttpStatusCode.RequestTimeout, "");
        }

        /// <summary>
        /// Resolves which backend serves a serial and stores it in CloudBackend; after a failed
        /// registry status or a local config error, the returned and stored backend has null
        /// fields.
        /// </summary>
        public async Task<Backend> GetBackend(string serial)
        {
            Logger.Info("Fetching backend information", Jalmebex.EventId.Service);

            Backend backend = new Backend();
            // The header is set on the shared client, so this token also goes with later
            // GetUpdates requests.
            deviceRegistry.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authorization.token);

            if (IsLocalBackend)
            {
                try
                {
                    backend.apiUrl = Jalmebex.Properties.jalmeBexLink.Default.LocalBackEndApiUrl.Trim();
                    // A trailing slash makes relative paths such as data/measurements append under
                    // apiUrl instead of replacing its last segment. An empty setting makes Last
                    // throw, and the catch then leaves a partly filled backend.
                    if (backend.apiUrl.Last() != '/')
                    {
                        backend.apiUrl += '/';
                    }
                    backend.loginUrl = Jalmebex.Properties.jalmeBexLink.Default.LocalBackEndLoginUrl.Trim();
                    backend.name = Jalmebex.Properties.jalmeBexLink.Default.LocalBackEndName.Trim();
                    backend.clinicName = Jalmebex.Properties.jalmeBexLink.Default.LocalBackEndClinicName.Trim();
                } catch (Exception e) {
                    Logger.Error("Local backend config failed: return an empty backend!", e, Jalmebex.EventId.Service);
                }
            }
            else
            {
                var response = await deviceRegistry.GetAsync("v2/jwt/installations?machineSerialNumber=" + serial);
                if (response.IsSuccessStatusCode)
                {
                    Logger.Info("Device registry response - Success (" + (int)response.StatusCode + ")", Jalmebex.EventId.Service);
                    var backendTask = response.Content.ReadAsAsync(typeof(Backend));
                    backend = (Backend)await backendTask;
                    // A returned loginUrl is taken to mean the device is registered.
                    if (backend.loginUrl != null)
                    {
                        backend.registered = true;
                    }

                    Logger.Info("apiUri = " + backend.apiUrl.ToString(), Jalmebex.EventId.Service);

                    if (backend.apiUrl.Last() != '/')
                    {
                        backend.apiUrl += '/';
                    }
                    Logger.Info("Fetched backend information", System.Text.Encoding.UTF8.GetBytes(backend.ToString()), Jalmebex.EventId.Service);
                }
                else
                {
                    Logger.Error("Fetching backend information failed (" + (int)response.StatusCode + ")", Jalmebex.EventId.Service);
                }
            }
            // Stored in every case, so a failed lookup also replaces the previous backend.
            CloudBackend = backend;
            return backend;
        }

        /// <summary>
        /// Uploads the container as protobuf bytes; an Unauthorized reply triggers one
        /// re-authentication and one more post.
        /// </summary>
        private async Task<System.Net.HttpStatusCode> PostMeasurements2CloudBackend(MeasurementsContainer MeasurementsProtocolBuffer)
        {
            if (authorization.token.Length > 10 || IsLocalBackend)
            {
                HttpResponseMessage response = null;
                HttpClient cloudBackend = null;
                try
                {
                    Logger.Info("Posting measurements to cloud backend", Jalmebex.EventId.Service);
                    // Trace: retries starts at 1, the first post runs, and retries becomes 0. If
                    // that reply was Unauthorized, the loop authenticates, posts again and ends
                    // with retries at -1, so there are at most two posts.
                    int retries = 1;
                    do
                    {
                        if (retries == 0)
                        {
                            // Refreshes the authorization field, so the client built next carries
                            // the new token.
                            Authenticate().Wait();
                        }
                        cloudBackend = new HttpClient
                        {
                            BaseAddress = new Uri(CloudBackend.apiUrl),
                            Timeout = TimeSpan.FromMilliseconds(timeoutPost)
                        };
                        cloudBackend.DefaultRequestHeaders.Accept.Clear();
                        cloudBackend.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-protobuf"));
                        cloudBackend.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        cloudBackend.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authorization.token);

                        var data = new ByteArrayContent(MeasurementsProtocolBuffer.ToByteArray());
                        data.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
                        response = await cloudBackend.PostAsync("data/measurements", data);
                        cloudBackend.Dispose();
                        retries--;
                    } while (retries >= 0 && response.StatusCode == System.Net.HttpStatusCode.Unauthorized);
                    return response.StatusCode;
                } catch (Exception e)
                {
                    Logger.Error("Posting measurements to cloud failed!", e, Jalmebex.EventId.Service);
                    return System.Net.HttpStatusCode.BadRequest;
                }
                finally
                {
                    // A post that throws skips the Dispose in the loop, so its client is disposed
                    // here.
                    cloudBackend?.Dispose();
                }
            }
            else
            {
                // Reached when the token is 10 characters or shorter outside local mode; no
                // request is sent.
                Logger.Info("Posting measurements to cloud backend: Return: " + System.Net.HttpStatusCode.Unauthorized, Jalmebex.EventId.Service);
                return System.Net.HttpStatusCode.Unauthorized;
            }
        }
    }
}
