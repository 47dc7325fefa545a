/*
 * Wraps a JSON-over-HTTP service with one async method per query, upload, post or delete, each
 * building its path from a controller name plus a query string. All relative-path calls share one
 * HttpClient created in the constructor. Its base address comes from ServerAddress, and its Accept
 * header and long timeout apply to every request sent through it. Every method follows the same
 * sequence: log a begin line, send, call EnsureSuccessStatusCode, deserialize with ReadAsAsync,
 * then log an end line. Any exception, including a non-success status, a deserialization error or
 * a local file error, is first raised through OnException and then rethrown unchanged, so callers
 * see it both through the event and through the faulted task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text;
using Common.Models;

namespace Common
{
    /// <summary>
    /// Each instance owns its own HttpClient and its own OnException subscribers; only the address
    /// lookup and the timeout are static.
    /// </summary>
    public class ServerCommunicator
    {
        #region Constants

        /// <summary>
        /// Used only when the environment variable is unset. It ends in '/', which matters because
        /// relative paths such as "Crashes" resolve against the base address by replacing whatever
        /// follows its last slash.
        /// </summary>
        private const string DefaultServerAddress = "https://service.example/api/";
        // the environment variable that points the client at another service address
        public const string ServerAddressVariable = "ELNETOR_SERVER_ADDRESS";

        /// <summary>
        /// Re-read on every access, so the constructor and the two upload methods each see the
        /// value current at their own moment. A replacement address needs a trailing '/' for the
        /// same resolution reason as the default.
        /// </summary>
        private static string ServerAddress
        {
            get
            {
                // The ?? fallback applies only when the variable is absent, which
                // GetEnvironmentVariable reports as null.
                return Environment.GetEnvironmentVariable(ServerAddressVariable) ?? DefaultServerAddress;
            }
        }

        // controller actions
        private const string AppInstaller_String = "AppInstaller";
        private const string AppVersion_String = "AppVersion";
        private const string Crashes_String = "Crashes";
        /// <summary>
        /// Serves both the device list and, with option=FirmwareUpdateSiblings, the product IDs
        /// returned by GetRequiredFirmwareUpdateDevicesAsync.
        /// </summary>
        private const string Devices_String = "Devices";
        private const string FirmwareVersion_String = "FirmwareVersion";
        private const string Hash_String = "Hash";
        private const string Presets_String = "Presets";
        /// <summary>
        /// The same path serves list, download, upload and delete; the storageType query parameter
        /// carries the enum member's name.
        /// </summary>
        private const string Storage_String = "Storage";
        private const string Tracking_String = "Tracking";
        /// <summary>
        /// Shared by the user-exists query, the login check and the user-details upload; only the
        /// HTTP method, the Authorization header or the body tells them apart.
        /// </summary>
        private const string UserDetails_String = "UserDetails";
        private const string VoicePrompts_String = "VoicePrompts";
        #endregion

        #region Member Variables

        /// <summary>
        /// The one client for every relative-path call; this class never disposes it.
        /// </summary>
        HttpClient client;

        #endregion

        #region Events

        public delegate void ExceptionHandler(object sender, ExceptionEventArgs args);
        /// <summary>
        /// Raised synchronously inside each method's catch block, on the thread where that method's
        /// continuation runs, before the exception is rethrown.
        /// </summary>
        public event ExceptionHandler OnException;

        /// <summary>
        /// Carries the caught exception object as is, with no wrapping.
        /// </summary>
        public class ExceptionEventArgs : EventArgs
        {
            public Exception Exception { get; set; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// 1200 seconds is 20 minutes. It is set only on the shared client, so the upload methods,
        /// which create their own clients, keep HttpClient's default.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1200);      // change from default 100 seconds

        /// <summary>
        /// Reflects the address read at construction, even if the environment variable has changed
        /// since.
        /// </summary>
        public string AbsoluteUri
        {
            get
            {
                return client.BaseAddress.AbsoluteUri;
            }
        }

        public ServerCommunicator()
        {
            client = new HttpClient();
            // The Uri constructor throws if the variable holds something that is not an absolute
            // URI, so construction itself fails before any OnException handler can be attached.
            client.BaseAddress = new Uri(ServerAddress);
            // Every request through the shared client asks for JSON, which ReadAsAsync then
            // deserializes according to the response's content type.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.Timeout = Timeout;
        }

        /// <summary>
        /// With no subscribers only the notification is skipped; the caller's catch block still
        /// rethrows.
        /// </summary>
        private void ReportException(Exception ex)
        {
            if (OnException != null)
            {
                OnException(this, new ExceptionEventArgs() { Exception = ex });
            }
        }

        #endregion

        public async Task<IEnumerable<Crash>> GetCrashListAsync()
        {
            IEnumerable<Crash> rvalue;

            try
            {
                Logger.Info("Begin downloading crash list");

                // EnsureSuccessStatusCode turns any non-2xx status into an HttpRequestException
                // before deserialization is tried; every method below relies on the same check.
                HttpResponseMessage response = await client.GetAsync(Crashes_String);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<IEnumerable<Crash>>();

                Logger.Info("End downloading crash list");
            }
            catch (Exception ex)
            {
                ReportException(ex);
                // A bare throw keeps the original stack trace after the event has been raised.
                throw;
            }

            return rvalue;
        }

        public async Task<IEnumerable<DeviceIdentity>> GetDeviceListAsync()
        {
            IEnumerable<DeviceIdentity> rvalue;

            try
            {
                Logger.Info("Begin downloading device list");

                HttpResponseMessage response = await client.GetAsync(Devices_String);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<IEnumerable<DeviceIdentity>>();

                Logger.Info("End downloading device list");
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        /// <summary>
        /// Members are sent by name, so StorageType.VoicePrompt becomes storageType=VoicePrompt;
        /// renaming a member changes the request the service receives.
        /// </summary>
        public enum StorageType
        {
            EEProm,
            Firmware,
            Icon,
            Preset,
            VoicePrompt
        }

        public async Task<IEnumerable<string>> GetStorageListAsync(StorageType storageType)
        {
            IEnumerable<string> rvalue;

            try
            {
                Logger.Info("Begin downloading storage '{0}' list", storageType);

                // For StorageType.Preset this requests "Storage?storageType=Preset"; no escaping
                // is needed because enum names are plain identifiers.
                string path = String.Format("{0}?storageType={1}", Storage_String, storageType);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<IEnumerable<string>>();

                Logger.Info("End downloading storage '{0}' list", storageType);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<IEnumerable<string>> GetInstallerListAsync()
        {
            IEnumerable<string> rvalue;

            try
            {
                Logger.Info("Begin downloading installer list");

                // getList=true separates this list request from GetLatestWindowsInstallerAsync,
                // which uses the same path without it and receives file bytes.
                string path = String.Format("{0}?platform=Windows&getList=true", AppInstaller_String);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<IEnumerable<string>>();

                Logger.Info("End downloading storage installer list");
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        /// <summary>
        /// Deserializes one Version object rather than a collection. Callers never receive the null
        /// initializer on failure, because every failure rethrows.
        /// </summary>
        public async Task<Common.Models.Version> GetFirmwareListAsync(int productID)
        {
            Common.Models.Version rvalue = null;

            try
            {
                Logger.Info("Begin download firmware for product {0}", productID);

                // The product key is "id" here and in the preset and voice prompt queries, but
                // "productID" in the hash and device queries; each must match what the service
                // expects.
                string path = String.Format("{0}?id={1}", FirmwareVersion_String, productID);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<Common.Models.Version>();

                Logger.Info("End download firmware for product {0}", productID);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<IEnumerable<Preset>> GetPresetListAsync(int productID, DBEnums.PresetType presetType)
        {
            IEnumerable<Preset> rvalue;

            try
            {
                Logger.Info("Begin download preset list {0} for product {1}", presetType, productID);

                // presetType is also written by name, so its member names form part of the
                // request.
                string path = String.Format("{0}?id={1}&presetType={2}", Presets_String, productID, presetType);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<IEnumerable<Preset>>();

                Logger.Info("End download preset list {0} for product {1}", presetType, productID);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<byte[]> GetFileAsync(string file, StorageType storageType)
        {
            byte[] rvalue;

            try
            {
                Logger.Info("Begin download file '{0}: {1}'", storageType, file);
                
                // The file name is escaped, so "my file&x.bin" becomes "my%20file%26x.bin" and
                // cannot split the query; DeleteFileAsync builds the identical path.
                string path = String.Format("{0}?file={1}&storageType={2}", Storage_String, Uri.EscapeDataString(file), storageType);
                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                // The whole payload is buffered and deserialized into a single array before it is
                // returned.
                rvalue = await response.Content.ReadAsAsync<byte[]>();

                Logger.Info("End download file '{0}: {1}'", storageType, file);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<byte[]> GetLatestWindowsInstallerAsync()
        {
            byte[] rvalue;

            try
            {
                Logger.Info("Begin download Windows installer");

                // Same path as DeleteWindowsInstallerAsync; only the HTTP method differs.
                string path = String.Format("{0}?platform=Windows", AppInstaller_String);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<byte[]>();

                Logger.Info("End download Windows installer");
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<String> GetHashAsync(int productID, StorageType storageType)
        {
            String rvalue;

            try
            {
                Logger.Info("Begin get hash for product: {0} {1}", storageType, productID);

                string path = String.Format("{0}?productID={1}&storageType={2}", Hash_String, productID, storageType);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<string>();

                Logger.Info("End get hash for product: {0} {1}", storageType, productID);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<IEnumerable<int>> GetRequiredFirmwareUpdateDevicesAsync(int productID)
        {
            IEnumerable<int> rvalue;

            try
            {
                Logger.Info("Begin get required firmware update devices for product: {0}", productID);

                // The option literal selects a different action on the Devices controller, one
                // that returns product IDs as integers instead of DeviceIdentity records.
                string path = String.Format("{0}?option={1}&productID={2}", Devices_String, "FirmwareUpdateSiblings", productID);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<IEnumerable<int>>();

                Logger.Info("End get required firmware update devices for product: {0}", productID);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<IEnumerable<VoicePrompt>> GetVoicePromptListAsync(int productID)
        {
            IEnumerable<VoicePrompt> rvalue;

            try
            {
                Logger.Info("Begin download voice prompt list for product {0}", productID);

                string path = String.Format("{0}?id={1}", VoicePrompts_String, productID);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<IEnumerable<VoicePrompt>>();

                Logger.Info("End download voice prompt list for product {0}", productID);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<String> GetDefaultVoicePromptAsync(int productID)
        {
            String rvalue;

            try
            {
                Logger.Info("Begin get default voice prompt for product {0}", productID);

                // option=default returns a single string, while the same path without it returns
                // the VoicePrompt list.
                string path = String.Format("{0}?id={1}&option=default", VoicePrompts_String, productID);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<string>();

                Logger.Info("End get default voice prompt for product {0}", productID);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<bool> CheckForNewAppVersionAsync(System.Version currentVersion)
        {
            bool updateAvailable = false;

            try
            {
                Logger.Info("Begin get app status");

                string path = String.Format("{0}?platform=Windows", AppVersion_String);

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                // The end line is logged before deserialization, so a malformed body fails after
                // "End get app status" has already appeared.
                Logger.Info("End get app status");

                Common.Models.Version version = await response.Content.ReadAsAsync<Common.Models.Version>();

                // Compares major, then minor, then the local Build against ReleaseVersion,
                // ignoring Revision. Local 2.3.5 against server 2.3.7 matches the third clause,
                // giving true. Local 2.4.0 against 2.3.9 matches no clause, because the local
                // minor is higher. Equal versions give false. A null currentVersion throws here,
                // and the exception is reported and rethrown.
                if (currentVersion.Major < version.MajorVersion ||
                    (currentVersion.Major == version.MajorVersion && currentVersion.Minor < version.MinorVersion) ||
                    (currentVersion.Major == version.MajorVersion && currentVersion.Minor == version.MinorVersion && currentVersion.Build < version.ReleaseVersion))
                {
                    updateAvailable = true;
                }
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return updateAvailable;
        }

        public async Task<bool> GetUserExistsAsync(string emailAddress)
        {
            bool rvalue = false;

            try
            {
                Logger.Info("Begin get user exists status");

                string path = String.Format("{0}?emailAddress={1}", UserDetails_String, Uri.EscapeDataString(emailAddress));

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                // As in CheckForNewAppVersionAsync, the end line precedes deserialization of the
                // bool.
                Logger.Info("End get user exists status");

                rvalue = await response.Content.ReadAsAsync<bool>();
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<bool> GetIsLoginValid(string emailAddress, string unencryptedPassword)
        {
            bool rvalue = false;

            try
            {
                Logger.Info("Begin get login validation");

                string path = String.Format("{0}?emailAddress={1}", UserDetails_String, Uri.EscapeDataString(emailAddress));

                // the credentials go in the Authorization header, not in the logged URL
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path);
                // Basic scheme: the UTF-8 bytes of email, a colon and the password,
                // Base64-encoded. The header is set on this request alone, so no other call
                // through the shared client carries credentials.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(emailAddress + ":" + unencryptedPassword)));
                // SendAsync still applies the shared client's base address, Accept header and
                // timeout.
                HttpResponseMessage response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();

                Logger.Info("End get login validation");

                rvalue = await response.Content.ReadAsAsync<bool>();
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        public async Task<IEnumerable<ReportEntry>> GetTrackingReportAsync(ReportType reportType, DateTime startDate, DateTime endDate)
        {
            IEnumerable<ReportEntry> rvalue;

            try
            {
                Logger.Info("Begin get tracking report {0} ({1} - {2})", reportType, startDate, endDate);

                // The invariant culture fixes the date text to MM/dd/yyyy HH:mm:ss whatever the
                // user's locale. EscapeDataString then percent-encodes its slashes, spaces and
                // colons. reportType goes by member name.
                string path = String.Format("{0}?reportType={1}&startDate={2}&endDate={3}", Tracking_String, reportType, Uri.EscapeDataString(startDate.ToString(CultureInfo.InvariantCulture)), Uri.EscapeDataString(endDate.ToString(CultureInfo.InvariantCulture)));

                HttpResponseMessage response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();

                Logger.Info("End get tracking report");

                rvalue = await response.Content.ReadAsAsync<IEnumerable<ReportEntry>>();
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }

            return rvalue;
        }

        /// <summary>
        /// The numbers are explicit, but GetTrackingReportAsync sends member names, so neither
        /// names nor numbers can change without affecting the service.
        /// </summary>
        public enum ReportType
        {
            WindowsUsers = 0,
            OSXUsers = 1,
            iOSUsers = 2,
            WindowsHeadsets = 3,
            OSXHeadsets = 4,
            iOSHeadsets = 5,
            PresetTransfers = 6,
            FirmwareUpdates = 7
        }

        /// <summary>
        /// optionalArgs is appended verbatim right after "Storage", so it must be empty or begin
        /// with '?' to form a query rather than extend the path segment.
        /// </summary>
        public async Task PutFileAsync(string filePath, StorageType storageType, string optionalArgs = "")
        {
            try
            {
                Logger.Info("Begin uploading {0}", filePath);

                using (HttpRequestMessage request = new HttpRequestMessage())
                using (MultipartFormDataContent multipartContent = new MultipartFormDataContent())
                using (FileStream stream = new FileStream(filePath, FileMode.Open))
                {
                    string fileName = Path.GetFileName(filePath);

                    // The part is named "file", and the storage type travels only as a prefix on
                    // the file name. Uploading C:\data\fw.bin as Firmware sends the file name
                    // "Firmware__fw.bin".
                    multipartContent.Add(new StreamContent(stream), "file", String.Format("{0}__{1}", storageType, fileName));

                    request.Method = HttpMethod.Put;
                    request.Content = multipartContent;
                    // Built by string concatenation from the current ServerAddress, so the
                    // address's trailing '/' is what separates it from "Storage".
                    request.RequestUri = new Uri(String.Format("{0}{1}{2}", ServerAddress, Storage_String, optionalArgs));

                    // This local client shadows the field, so the request has no Accept header and
                    // uses HttpClient's default timeout instead of 1200 seconds; the client is
                    // disposed once the send completes.
                    using (System.Net.Http.HttpClient client = new HttpClient())
                    {
                        // The file stream is read while sending. The using blocks keep it open
                        // until the response arrives, then dispose stream, content and request in
                        // that order.
                        HttpResponseMessage response = await client.SendAsync(request);
                        response.EnsureSuccessStatusCode();
                    }

                    // Logged only when the status check passed.
                    Logger.Info("End uploading {0}", filePath);
                }
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }
        }

        public async Task PutInstallerAsync(string filePath)
        {
            try
            {
                Logger.Info("Begin uploading installer {0}", filePath);

                using (HttpRequestMessage request = new HttpRequestMessage())
                using (MultipartFormDataContent multipartContent = new MultipartFormDataContent())
                using (FileStream stream = new FileStream(filePath, FileMode.Open))
                {
                    string fileName = Path.GetFileName(filePath);

                    // Unlike PutFileAsync, the part keeps the plain file name; the platform goes
                    // in the query string instead.
                    multipartContent.Add(new StreamContent(stream), "file", fileName);

                    request.Method = HttpMethod.Put;
                    request.Content = multipartContent;
                    // Also concatenated from the current ServerAddress and sent through a
                    // throwaway client with the default timeout.
                    request.RequestUri = new Uri(String.Format("{0}{1}?platform={2}", ServerAddress, AppInstaller_String, "Windows"));

                    using (System.Net.Http.HttpClient client = new HttpClient())
                    {
                        HttpResponseMessage response = await client.SendAsync(request);
                        response.EnsureSuccessStatusCode();
                    }

                    Logger.Info("End uploading {0}", filePath);
                }
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }
        }

        public async Task<bool> PutUserDetailsAsync(string emailAddress, string password)
        {
            bool rvalue = false;

            try
            {
                Logger.Info("Begin put user details");

                string path = String.Format("{0}?emailAddress={1}", UserDetails_String, Uri.EscapeDataString(emailAddress));

                // the password goes in the form body, not in the logged URL
                HttpResponseMessage response = await client.PutAsync(path, new FormUrlEncodedContent(new Dictionary<string, string> { { "password", password } }));

                // Logged before EnsureSuccessStatusCode, so this line appears even when the
                // service rejected the request.
                Logger.Info("End put user details");

                response.EnsureSuccessStatusCode();

                rvalue = await response.Content.ReadAsAsync<bool>();
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }
            
            return rvalue;
        }

        public async Task PostExceptionDetailsAsync(Exception ex, System.Version appVersion, string additionalInfo = "")
        {
            try
            {
                // Date is local time. Each label is followed by a newline, with a blank line
                // between sections. The version is reduced to Major.Minor.Build, dropping
                // Revision.
                Crash crash = new Crash()
                {
                    Date = DateTime.Now,
                    Platform = "Windows",
                    Details = String.Format("App Version:{0}{1}{0}{0}PC:{0}{2}{0}{0}Exception Details:{0}{3}{0}{0}Additional Information:{0}{4}", 
                    Environment.NewLine,
                    String.Format("{0}.{1}.{2}", appVersion.Major, appVersion.Minor, appVersion.Build),
                    Environment.MachineName,
                    ex.ToString(),
                    additionalInfo)
                };

                // If this post fails, OnException is raised for the new exception, so a handler
                // that reports exceptions through this method is called again for its own failure.
                HttpResponseMessage response = await client.PostAsJsonAsync(Crashes_String, crash);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception exception)
            {
                ReportException(exception);
                throw;
            }
        }

        public async Task PostTrackingDataAsync(DBEnums.TrackingEventID eventID, IDictionary<DBEnums.TrackingDataID, string> details)
        {
            try
            {
                // eventID is sent as its integer value, unlike the other enums in this class,
                // which are sent by name.
                string path = String.Format("{0}?eventID={1}", Tracking_String, (int)eventID);

                Dictionary<string, string> collection = new Dictionary<string,string>();
                string key;

                // Every key is translated before any request is sent, so a single unmapped key
                // aborts the call with nothing posted.
                foreach (var pair in details)
                {
                    key = string.Empty;

                    switch (pair.Key)
                    {
                        case DBEnums.TrackingDataID.UserIdentifier:
                            key = "deviceguid";
                            break;

                        case DBEnums.TrackingDataID.UserPlatform:
                            key = "platform";
                            break;

                        case DBEnums.TrackingDataID.UserPlatformVersion:
                            key = "deviceosversion";
                            break;

                        case DBEnums.TrackingDataID.UserDeviceModel:
                            key = "devicemodel";
                            break;

                        case DBEnums.TrackingDataID.AppVersion:
                            key = "appversion";
                            break;

                        case DBEnums.TrackingDataID.HeadsetProductID:
                            key = "headsetmodel";
                            break;

                        case DBEnums.TrackingDataID.HeadsetFirmwareVersion:
                            key = "headsetfirmwareversion";
                            break;

                        case DBEnums.TrackingDataID.PresetName:
                            key = "presetname";
                            break;

                        default:
                            // Thrown inside the try, so it is reported and rethrown just like a
                            // network failure.
                            throw new Exception("Unhandled tracking data id");
                    }

                    // Each distinct source key maps to a distinct name, so no value is
                    // overwritten. Empty details post an empty JSON object, and null details throw
                    // in the foreach.
                    collection[key] = pair.Value;
                }

                HttpResponseMessage response = await client.PostAsJsonAsync(path, collection);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }
        }

        public async Task DeleteFileAsync(string file, StorageType storageType)
        {
            try
            {
                Logger.Info("Begin delete file '{0}: {1}'", storageType, file);

                // Identical to the GetFileAsync path; only the DELETE method differs.
                string path = String.Format("{0}?file={1}&storageType={2}", Storage_String, Uri.EscapeDataString(file), storageType);

                HttpResponseMessage response = await client.DeleteAsync(path);
                response.EnsureSuccessStatusCode();

                Logger.Info("End  delete file '{0}: {1}'", storageType, file);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }
        }

        public async Task DeleteWindowsInstallerAsync()
        {
            try
            {
                Logger.Info("Begin delete windows installer");

                string path = String.Format("{0}?platform=Windows", AppInstaller_String);

                // Goes through the shared client, so unlike the installer upload it uses the
                // 1200-second timeout.
                HttpResponseMessage response = await client.DeleteAsync(path);
                response.EnsureSuccessStatusCode();

                Logger.Info("End delete windows installer");
            }
            catch (Exception ex)
            {
                ReportException(ex);
                throw;
            }
        }
    }
}
