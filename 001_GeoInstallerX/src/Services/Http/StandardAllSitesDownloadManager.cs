/*
 * Downloads all site details in one response and stores them after loading the whole XML into
 * memory. It swaps the shared Network timeout for this manager's value around the UploadToServer
 * call. A blank response, or one starting with "::", is logged and returned as an error. For valid
 * XML with logger elements, each logger's inner XML is rewrapped in its own document, mapped into
 * SiteDetails by ClassSharedCode and stored. Comparing the stored total with the number of logger
 * nodes picks the result code.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml;

namespace GeoInstallerX.Services.Http
{
    internal class StandardAllSitesDownloadManager : AllSitesDownloadManager
    {

        #region Fields

        /// <summary>
        /// Not readonly because Network.SetTimeoutPeriod takes it by ref.
        /// </summary>
        private int _timeoutMilliseconds;

        #endregion

        #region Constructors

        public StandardAllSitesDownloadManager(int timeoutMilliseconds)
        {
            _timeoutMilliseconds = timeoutMilliseconds;
        }

        #endregion

        #region Public Methods

        public override Task<DownloadResult> GetAllSiteDetails(string url, string header)
        {
            const int DUPS_FROM_PARSED_RESPONSE = 0;
            const int DUPS_FROM_SAVED_RESPONSE = 1;
            const int UNEXPECTED_ERROR = 255;

            if (!url.EndsWith("?"))
            {
                url += "?";
            }

            // Network's timeout is shared, so it is saved, replaced by this manager's value for
            // the upload, and then restored.
            int currentTimeoutPeriod = Network.GetTimeoutPeriod();
            Network.SetTimeoutPeriod(ref _timeoutMilliseconds);
            string response = Network.UploadToServer(url, header);
            Network.SetTimeoutPeriod(ref currentTimeoutPeriod);

            if (string.IsNullOrWhiteSpace(response) || response.StartsWith("::"))
            {
                // A blank response is kept as the error text; otherwise every "::" is removed,
                // e.g. "::Bad key" gives "Bad key".
                string error = string.IsNullOrWhiteSpace(response) ? response : response.Replace("::", "");
                LibraryErrorLog.LogEvent(nameof(Network.SharedGetAllSiteDetails),
                    new KeyValuePair<string, string>("Url", url),
                    new KeyValuePair<string, string>("Header", header),
                    new KeyValuePair<string, string>("Xml", response));
                return Task.FromResult(new DownloadResult(UNEXPECTED_ERROR, error));
            }

            if (Network.CheckXmlStringValidity(response) && Network.CheckXmlStringValidity(response, ELEMENT_LOGGER))
            {
                // With XmlResolver null, the document does not resolve external resources while
                // loading.
                var myXmlDoc = new XmlDocument { XmlResolver = null };
                myXmlDoc.LoadXml(response);
                int parsedCheckCounter = 0;
                ClassSharedCode.GetInnerTextForTagInt(ref myXmlDoc, ELEMENT_SUMMARY_LOGGER_COUNT, out int nodes);
                if (nodes > 0)
                {
                    XmlNodeList loggerNodeList = myXmlDoc.GetElementsByTagName(ELEMENT_LOGGER);
                    if (loggerNodeList.Count > 0)
                    {
                        // One document is reused; each LoadXml replaces its previous content.
                        var myXmlDoc2 = new XmlDocument { XmlResolver = null };
                        for (int i = 0; i < loggerNodeList.Count; i++)
                        {
                            ClassSharedCode.DisplayUploadingMessage(TranslatedText.settingsLoadingSyncState,
                                string.Format(TranslatedText.settingsLoadingSyncStatus, i));
                            XmlNode loggerDetails = loggerNodeList.Item(i);
                            // Empty logger nodes are skipped but still counted in Count, so they
                            // keep parsedCheckCounter below it.
                            if (loggerDetails != null && !string.IsNullOrWhiteSpace(loggerDetails.InnerXml))
                            {
                                // Rewraps the logger's children in a fresh root, so SetSiteDetails
                                // sees only this logger.
                                string xmlString = "<logger>" + loggerDetails.InnerXml + "</logger>";
                                myXmlDoc2.LoadXml(xmlString);

                                SiteDetails siteDetails = new SiteDetails();
                                ClassSharedCode.SetSiteDetails(ref myXmlDoc2, ref siteDetails);

                                parsedCheckCounter += LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(siteDetails);
                            }
                        }
                    }
                    else
                    {
                        LibraryErrorLog.LogEvent(nameof(StandardAllSitesDownloadManager) + "NoDetails",
                            new KeyValuePair<string, string>("Url", url),
                            new KeyValuePair<string, string>("Header", header));
                        return Task.FromResult(new DownloadResult(DUPS_FROM_PARSED_RESPONSE));
                    }

                    Dialogs.DismissLoadingDialog();

                    // Example: with 50 logger nodes, storing 50 gives 1, storing 30 gives 255 with
                    // no error text, and storing 0 gives 0.
                    if (parsedCheckCounter != loggerNodeList.Count)
                    {
                        return Task.FromResult(parsedCheckCounter > 0
                            ? new DownloadResult(UNEXPECTED_ERROR)
                            : new DownloadResult(DUPS_FROM_PARSED_RESPONSE));
                    }
                    {
                        // The braces are a plain block, reached only when the counts match.
                        return Task.FromResult(new DownloadResult(DUPS_FROM_SAVED_RESPONSE));
                    }
                }
            }
            // Also reached when either XML check fails or the summary count is not positive.
            return Task.FromResult(new DownloadResult(DUPS_FROM_PARSED_RESPONSE));
        }

        #endregion
    }
}
