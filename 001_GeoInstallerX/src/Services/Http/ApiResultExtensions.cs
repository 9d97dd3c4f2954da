/*
 * Turns data-core API results into log entries and localised error text. The static constructor
 * reads the public static properties of TranslatedText once by reflection. It keeps those whose
 * names start with SyncError, keyed by full name, and those starting with DataSyncAction, keyed by
 * the SyncAction parsed from the rest of the name. LogApiResult writes a JSON summary of a result,
 * and MapApiResultToServerResponse wraps a result and the caller's output into a timestamped
 * ServerResponse whose error text comes from GetLocalisedErrorMessage. The last two methods go the
 * other way, matching a message back to a SyncError resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using LANLAVIO.DataCore.Client;
using LANLAVIO.DataCore.Resources;
using Newtonsoft.Json;

namespace GeoInstallerX.Services.Http
{
    internal static class ApiResultExtensions
    {
        private const string SYNC_ACTION_PREFIX  = "DataSyncAction";
        private const string SYNC_ERROR_PREFIX   = "SyncError";

        /// <summary>
        /// Holds every property whose name starts with the prefix, so named texts such as
        /// SyncErrorHttpNotFound sit beside the SyncError-plus-code names that
        /// TryFindLocalisedStringForErrorCode looks up.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> TRANSLATED_TEXT_SYNC_ERRORS;
        private static readonly Dictionary<SyncAction, PropertyInfo> TRANSLATED_TEXT_SYNC_ACTIONS;

        static ApiResultExtensions()
        {
            var query = typeof(TranslatedText).GetProperties(BindingFlags.Static | BindingFlags.Public);
            var resourcesStartingWithSyncErrorDict = query.ToDictionary(k => k.Name);
            TRANSLATED_TEXT_SYNC_ERRORS = resourcesStartingWithSyncErrorDict.Where(x => x.Key.StartsWith(SYNC_ERROR_PREFIX))
                .ToDictionary(k => k.Key, v => v.Value);
            // Every property starting with DataSyncAction must end in a SyncAction member name,
            // case ignored; otherwise Enum.Parse throws and the type fails to initialise.
            TRANSLATED_TEXT_SYNC_ACTIONS = resourcesStartingWithSyncErrorDict.Where(x => x.Key.StartsWith(SYNC_ACTION_PREFIX))
                .ToDictionary(k => Enum.Parse<SyncAction>(k.Key.Substring(SYNC_ACTION_PREFIX.Length), true),
                              v => v.Value);
        }

        /// <summary>
        /// Log the result from a HttpResponse
        /// </summary>
        /// <typeparam name="TResult">the server data core type from <see cref="ApiResult{TResult}.Result"/></typeparam>
        /// <param name="result">the non-generic type of this <see cref="ApiResult{TData}"/></param>
        public static void LogApiResult<TResult>(this ApiResult<TResult> result) where TResult : class
        {

            var responseIsPost = result.RequestMethod == HttpMethod.Post;
            var responseIsSuccessful = result.IsSuccessful;
            var responseHasContent = result.HasContent;

            // only log the result if it was a POST (our SyncService uses POST) is successful and has content
            var logResult = responseIsSuccessful && responseHasContent && responseIsPost;

            // Result is null in the log unless the request was a successful POST with content, so
            // other calls log only status, error and the two flags.
            var logString = new
            {
                result.HttpStatus,
                result.Error,
                result.IsSuccessful,
                result.HasContent,
                Result = logResult ? result.Result : default(TResult)
            };

            // A failure while serialising or writing the entry is printed to the console and not
            // thrown, so logging does not change the outcome of the calling request.
            try
            {
                LibraryErrorLog.LogEvent(
                    "DATAGATE_HTTP_REQUEST",
                    new KeyValuePair<string, string>(
                        $"{result.RequestMethod} {result.RequestUri.PathAndQuery}",
                        JsonConvert.SerializeObject(logString)));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }

        /// <summary>
        /// The caller's output is passed through unchanged, error text is looked up only for an
        /// unsuccessful result, and the timestamp is Unix milliseconds at mapping time.
        /// </summary>
        public static ServerResponse<TOutput> MapApiResultToServerResponse<TResult, TOutput>(this ApiResult<TResult> result, TOutput output)
            where TResult : class where TOutput : class
        {
            string error = result.IsSuccessful ? null : result.GetLocalisedErrorMessage();
            return new ServerResponse<TOutput>(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), result.IsSuccessful, output, error);
        }

        /// <summary>
        /// Checks run in order: error code 1, then the HTTP status when there is no error or its
        /// code is 0, then a general message for a null error, then a resource named after the
        /// code. Example: a null error with status 503 matches no status case and gives
        /// SyncErrorGeneralError, while code 0 with status 404 gives SyncErrorHttpNotFound.
        /// </summary>
        public static string GetLocalisedErrorMessage<TResult>(this ApiResult<TResult> result) where TResult : class
        {
            string localisedMessage;
            switch (result.Error?.ErrorCode)
            {
                case 1:
                    return TranslatedText.SyncErrorClientError;
            }

            if (result.Error is null || result.Error.ErrorCode == 0)
            {
                switch (result.HttpStatus)
                {
                    case HttpStatusCode.NotFound: // 404
                        return TranslatedText.SyncErrorHttpNotFound;
                    case HttpStatusCode.BadRequest: // 400
                        return TranslatedText.SyncErrorHttpBadRequest;
                    case HttpStatusCode.Unauthorized: // 401
                        return TranslatedText.SyncErrorHttpUnauthorised;
                    case HttpStatusCode.InternalServerError: // 500
                        return TranslatedText.ServerResponseInternalError;
                }
            }

            if (result.Error is null)
            {
                return TranslatedText.SyncErrorGeneralError;
            }

            if (!result.TryFindLocalisedStringForErrorCode(out localisedMessage))
            {
                // Fallback when no resource exists for the code: the error's Status, a dash and
                // the code in quotes, e.g. code 42 gives "<Status> - '42'".
                localisedMessage = $"{result.Error.Status} - '{result.Error?.ErrorCode}'";
            }

            return localisedMessage;
        }


        /// <summary>
        /// Looks up the prefix plus the code, e.g. code 42 becomes SyncError42. Returns false when
        /// that name is missing, when reading it throws, or when its value is empty. Callers must
        /// have ruled out a null Error.
        /// </summary>
        private static bool TryFindLocalisedStringForErrorCode<TResult>(this ApiResult<TResult> result, out string errorMessage) where TResult : class
        {
            ushort errorCode = result.Error.ErrorCode;
            string errorName = $"{SYNC_ERROR_PREFIX}{errorCode}";

            if (!TRANSLATED_TEXT_SYNC_ERRORS.TryGetValue(errorName, out var errorProperty))
            {
                errorMessage = null;
                return false;
            }
            try
            {
                errorMessage = errorProperty.GetValue(null).ToString();
            }
            catch
            {
                errorMessage = null;
            }
            return !string.IsNullOrEmpty(errorMessage);
        }

        public static bool IsMessageKnownApiError(string message)
        {
            foreach (var keyToResource in TRANSLATED_TEXT_SYNC_ERRORS)
            {
                string error = keyToResource.Value.GetValue(null).ToString();
                if (error.Equals(message))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the text after the prefix in the name of the first resource whose value equals
        /// the message, e.g. SyncError42 gives "42" and SyncErrorHttpNotFound gives "HttpNotFound",
        /// or null when nothing matches. If two resources share a text, the one met first in
        /// enumeration wins.
        /// </summary>
        public static string GetKnownApiErrorCode(this string errorMessage)
        {
            foreach (var keyToResource in TRANSLATED_TEXT_SYNC_ERRORS)
            {
                string error = keyToResource.Value.GetValue(null).ToString();
                if (error.Equals(errorMessage))
                {
                    string keyName = keyToResource.Key;
                    int prefixIndex = keyName.IndexOf(SYNC_ERROR_PREFIX);
                    prefixIndex += SYNC_ERROR_PREFIX.Length;
                    return keyName.Substring(prefixIndex);
                }
            }
            return null;
        }

    }
}
