/*
 * Downloads every site's logger details as streamed XML and stores them while the response is
 * still arriving. GetAllSiteDetails posts form fields built from the header string and reads the
 * response with XmlReader. It turns each logger element into a SiteDetails through ReadLoggerNode
 * and queues it in a BlockingCollection. A background task drains that queue into the SQLite
 * database and updates the progress message. Once the producer marks the queue complete and the
 * consumer is awaited, the summary count and the stored total choose the result code.
 */
using System.Net.Http.Headers;
using System.Xml;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GeoInstallerX.Services.Http
{
    internal class LargeAllSitesDownloadManager : AllSitesDownloadManager
    {
        #region Constants

        private const string CONTENT_ENCODING_GZIP = "gzip";
        private const double GZIP_COMPRESSION_RATIO_PERCENT = 91;
        private const uint BYTES_PER_LOGGER_ELEMENT = 4096;

        #endregion

        #region Fields

        /// <summary>
        /// Gives a new HttpClient per download over a shared handler; disposing that client leaves
        /// the handler open.
        /// </summary>
        private readonly HttpClientFactory _httpClientFactory;
        /// <summary>
        /// Applied as HttpClient.Timeout; when it expires the request ends in TaskCanceledException
        /// and the timeout message.
        /// </summary>
        private readonly int _timeoutMilliseconds;

        #endregion

        #region Constructors

        public LargeAllSitesDownloadManager(HttpClientFactory httpClientFactory, int timeoutMilliseconds)
        {
            _httpClientFactory = httpClientFactory;
            _timeoutMilliseconds = timeoutMilliseconds;
        }

        #endregion

        #region Public Methods

        public async override Task<DownloadResult> GetAllSiteDetails(string url, string header)
        {
            // Same codes as StandardAllSitesDownloadManager: 0 when no count came back or nothing
            // was stored, 1 when stores reach the count, 255 for errors or partial stores.
            const int DUPS_FROM_PARSED_RESPONSE = 0;
            const int DUPS_FROM_SAVED_RESPONSE = 1;
            const int UNEXPECTED_ERROR = 255;

            // Turns "a=1&b=2" into form fields; the values arrive escaped and the form content
            // escapes them again, so they are unescaped here. Split is lazy, so a pair without '=' throws only
            // when the content is built inside the try, and ends as an unexpected error.
            var headerItems = header
                .Split("&")
                .Select(x =>
                {
                    var spl = x.Split("=");
                    return new KeyValuePair<string, string>(spl[0], Uri.UnescapeDataString(spl[1]));
                });

            // Taken from the summary count element; it stays 0 when that element is missing or not
            // a number, and that decides the result below.
            int loggerCount = 0;
            // Sum of the database insert results; written only by the consumer task and read only
            // after that task is awaited.
            uint check = 0;
            uint dbFailCount = 0;
            uint parseFailCount = 0;
            // Shared progress counter, advanced with Interlocked from both threads. The consumer
            // shows the value before its own increment, so the first stored logger shows 0, and
            // parse failures also advance it.
            uint currentItem = 0;
            string customError = null;

            // Unbounded queue between the XML reader on this thread and the database writer task,
            // so reading does not wait for each insert.
            using var toStore = new BlockingCollection<SiteDetails>();
            // Drains the queue until CompleteAdding has been called and the queue is empty;
            // without that call the await below would not finish.
            Task consumeTask = Task.Run(() =>
            {
                foreach (var siteDetails in toStore.GetConsumingEnumerable())
                {
                    ClassSharedCode.DisplayUploadingMessage(TranslatedText.settingsLoadingSyncState,
                        string.Format(TranslatedText.settingsLoadingSyncStatus, Interlocked.Increment(ref currentItem) - 1));
                    int result = LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(siteDetails);
                    if (result < 0)
                    {
                        result = 0;
                        dbFailCount++;
                    }
                    check += (uint)result;
                }
            });

            try
            {
                using (var httpClient = _httpClientFactory.CreateClient())
                {
                    httpClient.Timeout = TimeSpan.FromMilliseconds(_timeoutMilliseconds);
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("LGIT", string.Empty));
                        request.Content = new FormUrlEncodedContent(headerItems);
                        // ResponseHeadersRead returns once the headers arrive, so the body is read
                        // as a stream instead of being buffered whole.
                        using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                        using (var responseStream = await response.Content.ReadAsStreamAsync())
                        {
                            // Fragment conformance lets the reader accept XML without a single
                            // root element.
                            using (var reader = XmlReader.Create(responseStream,
                                new XmlReaderSettings
                                {
                                    ConformanceLevel = ConformanceLevel.Fragment
                                }))
                            {
                                // Loggers are read only when the summary count exists and parses
                                // as an invariant number; NumberStyles.Number accepts thousands
                                // separators, so "1,200" gives 1200. The NodeType check confirms
                                // the reader did not stop at end of input.
                                if (reader.ReadToFollowing(ELEMENT_SUMMARY_LOGGER_COUNT)
                                    && reader.NodeType != XmlNodeType.None
                                    && int.TryParse(reader.ReadInnerXml(),
                                        NumberStyles.Number,
                                        CultureInfo.InvariantCulture,
                                        out loggerCount))
                                {
                                    while (reader.ReadToFollowing(ELEMENT_LOGGER))
                                    {
                                        // Disposing the subtree reader leaves the main reader on
                                        // this logger's end tag, so the next ReadToFollowing
                                        // starts after it.
                                        using (var subReader = reader.ReadSubtree())
                                        {
                                            var siteDetails = ReadLoggerNode(subReader);
                                            // A logger that failed to parse is skipped, but it
                                            // still advances the progress counter.
                                            if (siteDetails is null)
                                            {
                                                Interlocked.Increment(ref currentItem);
                                                parseFailCount++;
                                                continue;
                                            };
                                            toStore.Add(siteDetails);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (HttpRequestException hre)
            {
                customError = TranslatedText.serverExceptionConnectionFail;
                LibraryErrorLog.GenerateErrorReport(nameof(LargeAllSitesDownloadManager),
                    hre, "Get all site details: " + url + header);
            }
            catch (TaskCanceledException tce)
            {
                customError = TranslatedText.serverExceptionTimeout;
                LibraryErrorLog.GenerateErrorReport(nameof(LargeAllSitesDownloadManager),
                    tce, "Get all site details: " + url + header);
            }
            catch (Exception hre)
            {
                LibraryErrorLog.GenerateErrorReport(nameof(LargeAllSitesDownloadManager),
                    hre, "Get all site details: " + url + header);
                customError = hre.Message;
            }
            finally
            {
                // Runs on every path so the consumer task ends; otherwise the await below would
                // hang.
                toStore.CompleteAdding();
            }

            // Waits until every queued site is stored, so check is final. An exception from the
            // consumer task is rethrown here, outside the try.
            await consumeTask;

            // Example: with a count of 100, storing 100 gives 1, storing 40 gives 255 and storing
            // 0 gives 0. A missing or zero count gives 0 whatever was stored.
            if (customError != null)
            {
                return new DownloadResult(UNEXPECTED_ERROR, customError);
            }
            if (loggerCount == 0)
            {
                return new DownloadResult(DUPS_FROM_PARSED_RESPONSE);
            }
            if (check >= loggerCount)
            {
                return new DownloadResult(DUPS_FROM_SAVED_RESPONSE);
            }
            if (check > 0)
            {
                // customError is null here, so this 255 result carries no custom error.
                return new DownloadResult(UNEXPECTED_ERROR, customError);
            }
            return new DownloadResult(DUPS_FROM_PARSED_RESPONSE);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads one logger subtree node by node into a SiteDetails. The checks are not exclusive:
        /// reading an element's content moves the reader to the next node, so later checks in the
        /// same pass test that node. Any exception gives null.
        /// </summary>
        private static SiteDetails ReadLoggerNode(XmlReader loggerElement)
        {
            var siteDetails = new SiteDetails();
            try
            {
                int ownerId = 0;
                int siteOwner = 0;
                while (loggerElement.Read())
                {
                    // Logger Details //
                    if (loggerElement.Name == ELEMENT_LOGGER_LOGGERID)
                    {
                        siteDetails.LoggerId = ReadElementOrDefault<int>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_SMS)
                    {
                        siteDetails.SmsNumber = ReadElementOrDefault<string>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_LASTCALL)
                    {
                        siteDetails.LastCallIn = ReadElementOrDefault<string>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_TYPE)
                    {
                        siteDetails.LoggerType = ReadElementOrDefault<string>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_SERIAL)
                    {
                        siteDetails.SerialNumber = ReadElementOrDefault<string>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_OWNER)
                    {
                        ownerId = ReadElementOrDefault<int>(loggerElement);
                    }

                    // Site Details //
                    if (loggerElement.Name == ELEMENT_LOGGER_SITE_DBID)
                    {
                        siteDetails.SiteIdDatabase = ReadElementOrDefault<int>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_SITE_OWNER)
                    {
                        siteOwner = ReadElementOrDefault<int>(loggerElement);
                        // The site owner wins unless it is 0, in which case the logger owner read
                        // earlier in this logger is used. For example, logger owner 7 with site
                        // owner 0 gives 7, and site owner 12 gives 12.
                        siteDetails.OwnerId = siteOwner == 0 ? ownerId : siteOwner;
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_SITE_SITEID)
                    {
                        siteDetails.SiteId = ReadElementOrDefault<string>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_SITE_NAME)
                    {
                        siteDetails.SiteAddress = ReadElementOrDefault<string>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_SITE_NOTES)
                    {
                        siteDetails.SiteNotes = ReadElementOrDefault<string>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_SITE_LATITUDE)
                    {
                        siteDetails.SiteLatitude = ReadElementOrDefault<double>(loggerElement);
                    }
                    if (loggerElement.Name == ELEMENT_LOGGER_SITE_LONGITUDE)
                    {
                        siteDetails.SiteLongitude = ReadElementOrDefault<double>(loggerElement);
                        // Longitude ends the read, so any elements after it are ignored; without
                        // it the loop reads to the end of the subtree.
                        break;
                    }
                }

                return siteDetails;
            }
            catch (Exception)
            {
                return null;
            }

        }

        private static T ReadElementOrDefault<T>(XmlReader element) where T : IConvertible
        {
            // An end tag has the same Name as its start tag, and an empty element has no content,
            // so both give the default without reading.
            if (element.IsEmptyElement || element.NodeType == XmlNodeType.EndElement)
            {
                return default;
            }
            var elementContent = element.ReadElementContentAsString();
            // Only int, double and string are converted. Unparsable text gives 0 or 0.0, e.g.
            // "abc" as int gives 0, and other types give default after the content has been read.
            switch (Type.GetTypeCode(typeof(T)))
            {
                case TypeCode.Int32:
                    if (!int.TryParse(elementContent, out int intValue))
                    {
                        intValue = 0;
                    }
                    // The round trip through object via ChangeType lets the generic method return
                    // T from a concrete value.
                    return (T)Convert.ChangeType(intValue, typeof(T));
                case TypeCode.Double:
                    // The server writes '.' decimals whatever the device's culture.
                    if (!double.TryParse(elementContent, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleValue))
                    {
                        doubleValue = .0;
                    }
                    return (T)Convert.ChangeType(doubleValue, typeof(T));
                case TypeCode.String:
                    return (T)Convert.ChangeType(elementContent, typeof(T));
                default:
                    return default;
            }
        }

        #endregion

    }
}
