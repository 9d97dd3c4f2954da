/*
 * Sends a logger swap to the server and mirrors the result in the local SQLite database. Upload
 * builds a SwapRequest from the swap item and the new logger's details, which also refreshes
 * SwapModel.DummySiteAssociations as a side effect. It then posts the request and, on success,
 * rewrites the affected site rows and marks the swap item complete. It returns the string
 * "success" or a JSON-serialized ApiError, so callers tell the two apart by that text.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Http;
using LANLAVIO.DataCore.Resources.Deployment;
using Newtonsoft.Json;

namespace GeoInstallerX.PageSwap
{
    public class SwapManager
    {
        public static void Reset() => SwapModel.Reset();

        public static async Task<string> Upload(LoggerSwapItem swapItem, LoggerInfo loggerInfo)
        {
            using var client = HttpClientFactory.Instance.CreateClient();
            var dataClient = new DefaultDataCoreClient(client);

            var response = await dataClient
                .PostSwapAsync(swapItem.SiteIdDatabase, CreateSwapRequest(swapItem, loggerInfo));

            if (response.WasSuccess)
            {
                var result = response.Result;

                if (result.Moved != null)
                { // Update the moved site
                    // The old logger's local row is fetched only to carry its serial number and
                    // type into the rebuilt record.
                    var oldSite = LibrarySQLiteDatabase.GetItemFromTable<SiteDetails>(swapItem.OldSmsNumber);
                    LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(CreateLocalSiteFromServerSite(result.Moved, oldSite));
                }

                // Read before the server copy is written, so this still holds the local row that
                // listed the new SMS number; that row is cleared and saved again just below.
                var newSite = LibrarySQLiteDatabase.GetItemFromTable<SiteDetails>(swapItem.NewSmsNumber);
                // Update the updated site first
                LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(CreateLocalSiteFromServerSite(result.Updated, newSite));

                // Then remove the logger information from the original db site only after updating it above
                if (newSite != null)
                {
                    newSite.LoggerId = 0;
                    newSite.SerialNumber = string.Empty;
                    newSite.SmsNumber = string.Empty;
                    newSite.LoggerType = string.Empty;
                    LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(newSite);
                }

                swapItem.IsOldRemoved = true;
                swapItem.IsNewDeployed = true;
                LibrarySQLiteDatabase.InsertOrUpdateSwap(swapItem);

                return "success";
            }
            else
            {
                // On failure nothing local changes; the error text becomes the message and a known
                // code is derived from it.
                return JsonConvert.SerializeObject(new ApiError
                {
                    ErrorCode = response.Error.GetKnownApiErrorCode(),
                    Message = response.Error
                });
            }
        }

        private static SwapRequest CreateSwapRequest(LoggerSwapItem swapItem, LoggerInfo loggerInfo)
        {
            // PosixTime is whole seconds since the Unix epoch, and the SwapTime has UTC kind
            // because UnixEpoch does.
            var request = new SwapRequest
            {
                SwapTime = DateTime.UnixEpoch.AddSeconds(swapItem.PosixTime),
                CurrentLogger = new SwapLogger
                {
                    Id = ClassSharedCode.GetLoggerIdFromSms(swapItem.OldSmsNumber),
                    Sms = swapItem.OldSmsNumber,
                    Action = LoggerAction.LiftAndReinstall
                },
                NewLogger = new SwapLogger
                {
                    Id = ClassSharedCode.GetLoggerIdFromSms(loggerInfo.SmsNumber),
                    Sms = loggerInfo.SmsNumber,
                    Action = LoggerAction.Install
                }
            };

            // Must run before the next line, which reads the static value this call writes.
            SetDummyAccountAssociation();
            request.DummySiteAssociateAccounts = SwapModel.DummySiteAssociations;

            // Site details are sent only when requested, with coordinates converted from double to
            // decimal.
            if (swapItem.UpdateSite)
            {
                request.SiteUpdate = new SiteDetailUpdate
                {
                    Name = loggerInfo.SiteId,
                    Address = loggerInfo.Address,
                    Latitude = (decimal)loggerInfo.Latitude,
                    Longitude = (decimal)loggerInfo.Longitude,
                    Notes = loggerInfo.Notes
                };
            }

            return request;
        }

        /// <summary>
        /// With a storage account name, the account of that name, compared case-insensitively,
        /// supplies the id; without one, the parent account id is used. If no account matches, the
        /// earlier value stays.
        /// </summary>
        private static void SetDummyAccountAssociation()
        {
            if (!string.IsNullOrEmpty(Credentials.storageAccountName))
            {
                if (Credentials.listOfStorageLocationAccounts != null)
                {
                    string deviceDmaName = Credentials.storageAccountName.ToLower();
                    // we can associate with multiple accounts, so find the right one.
                    var matchingDma = Credentials.listOfStorageLocationAccounts.Find(account => account.name.ToLower().Equals(deviceDmaName));
                    // int.Parse throws if the account id is not an integer, and that exception
                    // leaves Upload before any request is sent.
                    if (matchingDma != null)
                    {
                        // then associate the logger with this account
                        SwapModel.DummySiteAssociations = new[] { int.Parse(matchingDma.id) };
                    }
                }
            }
            else
            { // default to the master
                SwapModel.DummySiteAssociations = new[] { Credentials.parentAccountId };
            }
        }

        /// <summary>
        /// Serial number and logger type come from oldSite, or are empty when there is none;
        /// LastCallIn is stored as text in the shared date format.
        /// </summary>
        private static SiteDetails CreateLocalSiteFromServerSite(SiteDetail serverSite, SiteDetails oldSite)
        {
            return new SiteDetails
            {
                LoggerId = serverSite.LoggerId,
                SmsNumber = serverSite.Sms,
                SerialNumber = oldSite != null ? oldSite.SerialNumber : string.Empty,
                LoggerType = oldSite != null ? oldSite.LoggerType : string.Empty,
                SiteIdDatabase = serverSite.SiteId,
                SiteId = serverSite.Name,
                OwnerId = serverSite.OwnerId,
                SiteAddress = serverSite.Address,
                SiteLatitude = (double)serverSite.Latitude,
                SiteLongitude = (double)serverSite.Longitude,
                SiteNotes = serverSite.Notes,
                LastCallIn = serverSite.LastCallIn.ToString(ClassSharedCode.DATE_FORMAT_DATE_TIME_WITH_SECS)
            };
        }
    }
}
