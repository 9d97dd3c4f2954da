using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using GeoInstallerX.Models;
using GeoInstallerX.PageSwap;
using GeoInstallerX.Services.Photo;
using GeoInstallerX.ViewModels;
using Newtonsoft.Json;

namespace GeoInstallerX.Services.Http
{
    /// <summary>
    /// Sends the deployments saved on the device to the server and marks what was sent. Installs
    /// (new install, lift and shift, new site) go through the XML API, swaps through the JSON API
    /// (SwapManager), and the photos of a deployment follow it once it has been accepted. Every
    /// deployment and every photo gives one UploadResult.
    /// </summary>
    public class UploadManager
    {
        private const string UPLOAD_API = "loggerupdateapi.ashx";
        private const string RESULT_SUCCESS = "success";

        private IPhotoRepository _photoRepository;

        /// <summary>
        /// Without a repository the app's own photo store is used, opened on first need.
        /// </summary>
        private IPhotoRepository PhotoRepository => _photoRepository ?? (_photoRepository = LibrarySQLiteDatabase.CreatePhotoRepository());

        public UploadManager(IPhotoRepository photoRepository)
        {
            _photoRepository = photoRepository;
        }

        /// <summary>
        /// Sends every unsent deployment of the current install account, oldest first, each with
        /// its photos, then the unsent photos of deployments that were already on the server.
        /// </summary>
        public async Task<IReadOnlyList<UploadResult>> UploadAllUnsent()
        {
            var results = new List<UploadResult>();

            // Taken before the deployments are sent, so the photos sent with them are not tried
            // twice.
            var photosOfSentDeployments = GetPhotosOfSentDeployments().ToList();

            var unsentDeployments = LibrarySQLiteDatabase.GetLoggersFromTable(true, Credentials.installAccountNameId) ?? new List<LoggerInfo>();
            foreach (var deployment in unsentDeployments.OrderBy(item => item.PosixTime))
            {
                results.AddRange(await UploadDeploymentAsync(deployment));
            }

            results.AddRange(await Task.Run(() => UploadPhotos(photosOfSentDeployments)));
            return results;
        }

        public async Task<IReadOnlyList<UploadResult>> UploadSingleAsync(LoggerInfo loggerInfo)
        {
            if (loggerInfo == null)
            {
                return new List<UploadResult>();
            }
            return await UploadDeploymentAsync(loggerInfo);
        }

        /// <summary>
        /// A list row carries its deployment in associatedLoggerInfo; its SmsNumber is only the row
        /// label (with a "[swap]" or "[move]" suffix).
        /// </summary>
        public async Task<IReadOnlyList<UploadResult>> UploadSingleAsync(DatabaseItem databaseItem)
        {
            return await UploadSingleAsync(databaseItem?.associatedLoggerInfo);
        }

        /// <summary>
        /// The accounts (zones / DMAs of the current user) that the logger is associated with
        /// now, as "$12$,$34$": the owner of its stored site and the zone of its last deployment
        /// that reached the server. Empty when there are none.
        /// </summary>
        public string GetAccountIdsForDisassociation(string smsNumber)
        {
            if (string.IsNullOrWhiteSpace(smsNumber))
            {
                return string.Empty;
            }

            var accountIds = new List<int>();

            var site = LibrarySQLiteDatabase.GetItemFromTable<SiteDetails>(smsNumber);
            if (site != null)
            {
                accountIds.Add(site.OwnerId);
            }

            var deployment = LibrarySQLiteDatabase.GetItemFromTable<LoggerInfo>(smsNumber);
            if (deployment != null && deployment.Uploaded)
            {
                accountIds.Add(deployment.DmaId);
            }

            var zoneIds = accountIds
                .Where(id => id > 0)
                .Distinct()
                .Where(id => Credentials.listOfDmas.Any(dma => dma.id == id.ToString(CultureInfo.InvariantCulture)))
                .Select(id => $"${id.ToString(CultureInfo.InvariantCulture)}$");

            return string.Join(",", zoneIds);
        }

        /// <summary>
        /// Sends the deployment unless it is already sent, then its unsent photos once the
        /// deployment is on the server.
        /// </summary>
        private async Task<List<UploadResult>> UploadDeploymentAsync(LoggerInfo deployment)
        {
            var results = new List<UploadResult>();

            if (!deployment.Uploaded)
            {
                UploadResult result;
                try
                {
                    result = deployment.IsFromSwap
                        ? await UploadSwapAsync(deployment)
                        : await Task.Run(() => UploadInstall(deployment));
                }
                catch (Exception e)
                {
                    LibraryErrorLog.GenerateErrorReport(nameof(UploadManager), e, $"Upload of {deployment.SmsNumber} at {deployment.PosixTime}");
                    result = new UploadResult(false, deployment.SmsNumber, deployment, deployment.Address,
                        Credentials.serverVersion, e.Message, TranslatedText.serverTranslationUploadFailed);
                }

                results.Add(result);
                if (!result.Success)
                {
                    return results;
                }
            }

            var photos = PhotoRepository
                .GetPhotosForDeployment(ClassSharedCode.TextClean(deployment.SmsNumber), deployment.PosixTime)
                .Where(photo => !photo.Uploaded)
                .ToList();
            results.AddRange(await Task.Run(() => UploadPhotos(photos)));
            return results;
        }

        /// <summary>
        /// A new install, lift and shift or new site, as one form POST to the XML API.
        /// </summary>
        private UploadResult UploadInstall(LoggerInfo deployment)
        {
            // A new site is marked on the lift-and-shift map, so it is a move as well; the new
            // site is what the server must create.
            string installType;
            if (deployment.IsNewSite)
                installType = UploadResult.ItemType.NewSite.ToString();
            else if (deployment.IsFromMove)
                installType = UploadResult.ItemType.LiftAndShift.ToString();
            else
                installType = UploadResult.ItemType.NewInstall.ToString();

            var header = Network.mainUniversalUrlHeader +
                         Field("action", "install") +
                         Field("installType", installType) +
                         Field("number", deployment.SmsNumber) +
                         Field("serial", deployment.SerialNumber) +
                         Field("siteId", deployment.SiteId) +
                         Field("siteIdDatabase", deployment.SiteIdDatabase) +
                         Field("dmaId", deployment.DmaId) +
                         Field("installAccountId", deployment.InstallAccountId) +
                         Field("latitude", deployment.Latitude) +
                         Field("longitude", deployment.Longitude) +
                         Field("address", deployment.Address) +
                         Field("notes", deployment.Notes) +
                         Field("pipeMaterial", deployment.PipeMaterial) +
                         Field("pipeDiameter", deployment.PipeDiameter) +
                         Field("chamberType", deployment.ChamberType) +
                         Field("installTime", deployment.PosixTime);

            var reply = Network.UploadToServer(Credentials.serverUrl + UPLOAD_API, header);
            var result = CreateResult(reply, deployment.SmsNumber, deployment, deployment.Address);

            if (result.Success)
            {
                LibrarySQLiteDatabase.UpdateUploadSuccess(LibrarySQLiteDatabase.TableNameLoggers, deployment.SmsNumber, (int)deployment.PosixTime);
                deployment.Uploaded = true;
            }
            else
            {
                LibraryErrorLog.LogEvent("UploadInstallFail",
                    new KeyValuePair<string, string>("SMS", deployment.SmsNumber),
                    new KeyValuePair<string, string>("Xml", reply));
            }

            return result;
        }

        /// <summary>
        /// A swap is sent through SwapManager with its swap record. A swap record already marked
        /// sent is not sent again; only the deployment is then marked.
        /// </summary>
        private async Task<UploadResult> UploadSwapAsync(LoggerInfo deployment)
        {
            var swapItem = LibrarySQLiteDatabase.GetSwapItemFromLoggerInfo(deployment);
            if (swapItem == null)
            {
                return new UploadResult(false, deployment.SmsNumber, deployment, deployment.Address,
                    Credentials.serverVersion, string.Empty, TranslatedText.serverTranslationNoSwapRecord);
            }

            if (!swapItem.Uploaded)
            {
                // An expired deployment token is renewed by logging in again in the dialog; a
                // cancelled login leaves the swap unsent.
                if (Credentials.UsingNewApi && await Credentials.HasTokenExpiredAsync()
                    && !await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => new PageLogIn(true).ShowDialog()))
                {
                    return new UploadResult(false, deployment.SmsNumber, deployment, deployment.Address, Credentials.serverVersion);
                }
                var reply = await SwapManager.Upload(swapItem, deployment);
                if (reply != RESULT_SUCCESS)
                {
                    // Anything but "success" is a JSON ApiError whose message is already
                    // translated. A known error code follows the error-code label, as in the
                    // texts of the XML API's errors.
                    var error = DeserializeApiError(reply);
                    var message = error?.Message ?? reply;
                    var translatedMessage = string.IsNullOrWhiteSpace(error?.ErrorCode)
                        ? message
                        : message + "\n" + TranslatedText.ErrorCodeLabel + " " + error.ErrorCode;
                    LibraryErrorLog.LogEvent("UploadSwapFail",
                        new KeyValuePair<string, string>("SMS", deployment.SmsNumber),
                        new KeyValuePair<string, string>("Error", reply));
                    return new UploadResult(false, deployment.SmsNumber, deployment, deployment.Address,
                        Credentials.serverVersion, message, translatedMessage);
                }

                LibrarySQLiteDatabase.UpdateUploadSuccess(LibrarySQLiteDatabase.TableNameSwaps, swapItem.NewSmsNumber, (int)swapItem.PosixTime);
            }

            LibrarySQLiteDatabase.UpdateUploadSuccess(LibrarySQLiteDatabase.TableNameLoggers, deployment.SmsNumber, (int)deployment.PosixTime);
            deployment.Uploaded = true;
            return new UploadResult(true, deployment.SmsNumber, deployment, deployment.Address, Credentials.serverVersion);
        }

        /// <summary>
        /// One multipart POST per photo. A sent photo is marked in the repository.
        /// </summary>
        private List<UploadResult> UploadPhotos(IEnumerable<ViewModelPhotoList> photos)
        {
            var results = new List<UploadResult>();

            foreach (var photo in photos)
            {
                var header = Network.mainUniversalUrlHeader +
                             Field("action", "photo") +
                             Field("number", photo.SmsNumber) +
                             Field("filename", photo.FileName);

                UploadResult result;
                string reply;
                try
                {
                    reply = Network.UploadPhotoToServer(Credentials.serverUrl + UPLOAD_API, header, photo.PhotoPath);
                    result = CreateResult(reply, photo.SmsNumber);
                }
                catch (Exception e)
                {
                    LibraryErrorLog.GenerateErrorReport(nameof(UploadManager), e, $"Upload of photo {photo.PhotoPath}");
                    reply = e.Message;
                    result = new UploadResult(false, photo.SmsNumber, serverVersion: Credentials.serverVersion,
                        serverMessage: e.Message, translatedMessage: TranslatedText.serverTranslationUploadFailed);
                }

                if (result.Success)
                {
                    photo.Uploaded = true;
                    PhotoRepository.Update(photo);
                }
                else
                {
                    LibraryErrorLog.LogEvent("UploadPhotoFail",
                        new KeyValuePair<string, string>("SMS", photo.SmsNumber),
                        new KeyValuePair<string, string>("File", photo.FileName),
                        new KeyValuePair<string, string>("Xml", reply));
                }

                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// Unsent photos whose deployment is stored for the current install account and has been
        /// sent. Photos of a deployment that is still unsent wait for it.
        /// </summary>
        private IEnumerable<ViewModelPhotoList> GetPhotosOfSentDeployments()
        {
            foreach (var photo in PhotoRepository.GetPhotosForUpload())
            {
                var deployment = LibrarySQLiteDatabase.GetItemFromTable<LoggerInfo>(photo.SmsNumber);
                if (deployment != null && deployment.Uploaded &&
                    (Credentials.installAccountNameId <= 0 || deployment.InstallAccountId == Credentials.installAccountNameId))
                {
                    yield return photo;
                }
            }
        }

        /// <summary>
        /// A reply is a success only when its result element says "success". Network errors come
        /// back as text starting with "::".
        /// </summary>
        private static UploadResult CreateResult(string reply, string smsNumber, LoggerInfo logger = null, string address = "")
        {
            var serverVersion = string.Empty;
            var serverMessage = string.Empty;
            var success = false;

            if (!string.IsNullOrWhiteSpace(reply) && !reply.StartsWith("::") && Network.CheckXmlStringValidity(reply, "result"))
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(reply);
                success = Network.ElementText(doc, "result") == RESULT_SUCCESS;
                serverVersion = Network.ElementText(doc, "APIVersion") ?? string.Empty;
                serverMessage = Network.ElementText(doc, "message") ?? string.Empty;
            }
            else if (!string.IsNullOrWhiteSpace(reply))
            {
                serverMessage = reply.StartsWith("::") ? reply.Substring(2) : reply;
            }

            if (success)
            {
                return new UploadResult(true, smsNumber, logger, address ?? string.Empty, serverVersion, serverMessage);
            }

            var translatedMessage = Network.GetMessageDefinitionFromServerResponse(Network.ProcessXmlResponse(reply));
            return new UploadResult(false, smsNumber, logger, address ?? string.Empty, serverVersion, serverMessage, translatedMessage);
        }

        private static ApiError DeserializeApiError(string reply)
        {
            try
            {
                return JsonConvert.DeserializeObject<ApiError>(reply);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// "&amp;name=value" with the value escaped; numbers in the invariant culture.
        /// </summary>
        private static string Field(string name, string value)
        {
            return "&" + name + "=" + Network.PrepareUrl(value ?? string.Empty);
        }

        private static string Field(string name, IFormattable value)
        {
            return Field(name, value.ToString(null, CultureInfo.InvariantCulture));
        }
    }
}
