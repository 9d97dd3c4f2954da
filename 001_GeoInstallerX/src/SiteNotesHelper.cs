/*
 * Stores waste-water or gas-meter details as a "~ "-marked suffix on free-text site notes, and
 * later splits that suffix off and parses it back. The Construct methods build the suffix.
 * GetSiteNotesWithoutExtraDetails and GetExtraDetails cut the string at the last marker. The
 * Extract methods parse GetExtraDetails' output by splitting it and keeping each field's trailing
 * characters.
 */
using System;
using System.Text.RegularExpressions;

namespace GeoInstallerX
{
    public class SiteNotesHelper
    {
        const string SITE_NOTES_SEPARATOR = "~ ";
        /// <summary>
        /// With notes "Blocked", pumping station set and values 2, 3, 4, 150, this yields "Blocked
        /// ~ T=PS ~ L2xW3xD4 PD150"; without the flag, "Blocked ~ L2xW3xD4 PD150".
        /// </summary>
        const string SITE_NOTES_FORMAT_WW = "{0} {1}~ L{2}xW{3}xD{4} PD{5}";
        const string WASTE_DETAILS_MATCH = "~ L";
        const string PUMPING_STATION = "T=PS";
        const string PUMPING_STATION_EXTRA = "~ T=PS ";
        const string MPRN = "MPRN";
        const string METER_SN = "Meter SN";
        const string BILLABLE_DIALS = "Billable dials";
        const string SITE_NOTES_FORMAT_GAS = "{0} ~ MPRN {1}, Meter SN {2}, Billable dials {3}";
        const string GAS_DETAILS_MATCH = "~ MPRN";
        const string WASTE_REGEX_PATTERN = @"\d+\z";
        const string GAS_REGEX_PATTERN = @"\w+\z";

        /// <summary>
        /// Null notes throw here, and in GetExtraDetails and the Extract methods, because Contains
        /// is called on them; only GetSiteNotesWithoutExtraDetails checks first.
        /// </summary>
        public static bool DoesNotesContainDetails(string notes)
        {
            return DoesNotesContainWasteWaterDetails(notes) || DoesNotesContainGasMeterDetails(notes);
        }

        public static bool DoesNotesContainWasteWaterDetails(string notes)
        {
            return notes.Contains(WASTE_DETAILS_MATCH);
        }

        public static bool DoesNotesContainGasMeterDetails(string notes)
        {
            return notes.Contains(GAS_DETAILS_MATCH);
        }

        public static string ConstructWasteWaterSiteNotes(string notes, string length, string width, string depth, string diameter,
            bool isPumpingStation)
        {
            return String.Format(SITE_NOTES_FORMAT_WW, notes, isPumpingStation ? PUMPING_STATION_EXTRA : string.Empty,
                length, width, depth, diameter);
        }

        public static string ConstructGasSiteNotes(string notes, string mprn, string serialNumber, string dials)
        {
            return String.Format(SITE_NOTES_FORMAT_GAS, notes, mprn, serialNumber, dials);
        }

        public static string GetSiteNotesWithoutExtraDetails(string notes)
        {
            if (string.IsNullOrEmpty(notes))
            {
                return null;
            }

            var siteNotes = notes;

            if (DoesNotesContainDetails(notes))
            {
                // Cutting at the pumping-station marker, not at the last "~ ", keeps "~ T=PS" out
                // of the returned notes. Cutting at the last marker keeps any earlier "~ " typed
                // by the user in the notes.
                siteNotes = notes.Substring(0,
                    notes.LastIndexOf(notes.Contains(PUMPING_STATION_EXTRA) ? PUMPING_STATION_EXTRA : SITE_NOTES_SEPARATOR,
                        StringComparison.InvariantCulture));
            }

            return siteNotes.Trim();
        }

        public static string GetExtraDetails(string notes)
        {
            if (!DoesNotesContainDetails(notes))
            {
                return string.Empty;
            }

            if (notes.Contains(PUMPING_STATION_EXTRA))
            {
                // Skipping only the two separator characters leaves "T=PS ~ L2xW3xD4 PD150", so
                // ExtractWasteWaterDetails can still detect the pumping-station flag.
                return notes.Substring(notes.LastIndexOf(PUMPING_STATION_EXTRA,
                                           StringComparison.InvariantCulture) +
                                       SITE_NOTES_SEPARATOR.Length);
            }


            return notes.Substring(notes.LastIndexOf(SITE_NOTES_SEPARATOR,
                                       StringComparison.InvariantCulture) +
                                   SITE_NOTES_SEPARATOR.Length);
        }

        public static string JoinNotesWithExtraDetails(string notes, string details)
        {
            // The leading space gives " ~ ", the same spacing the format strings put before the
            // suffix.
            return notes + $" {SITE_NOTES_SEPARATOR}" + details;
        }

        public static (string length, string width, string depth, string diameter, bool isPumpingStation)
            ExtractWasteWaterDetails(string notes)
        {
            string details = GetExtraDetails(notes);

            if (string.IsNullOrEmpty(details))
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty, false);
            }

            var isPumpingStation = false;
            if (details.Contains(PUMPING_STATION))
            {
                isPumpingStation = true;
                // Drops "T=PS ~ " so the text starts at the length field.
                details = details.Substring(details.IndexOf('L'));
            }

            // "L2xW3xD4 PD150" splits into "L2", "W3", "D4" and "PD150", and the regex keeps the
            // trailing digits 2, 3, 4 and 150. A field with no trailing digits yields an empty
            // string.
            var parts = details.Split(new[] {'x', ' '});
            // With too few parts, the flag is also returned as false, even when T=PS was found.
            if (parts.Length < 4)
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty, false);
            }

            Regex regex = new Regex(WASTE_REGEX_PATTERN);

            var length = regex.Match(parts[0]).Value;
            var width = regex.Match(parts[1]).Value;
            var depth = regex.Match(parts[2]).Value;
            var diameter = regex.Match(parts[3]).Value;

            return (length, width, depth, diameter, isPumpingStation);
        }

        public static (string mprn, string serialNo, string dials) ExtractGasMeterDetails(string notes)
        {
            var mprn = string.Empty;
            var serialNo = string.Empty;
            var dials = string.Empty;

            notes = GetExtraDetails(notes);

            if (string.IsNullOrEmpty(notes))
            {
                return (mprn, serialNo, dials);
            }

            // "MPRN 123, Meter SN AB1, Billable dials 5" gives three parts, whose trailing words
            // are "123", "AB1" and "5". A comma inside a value changes the count, and all three
            // fields come back empty.
            string[] parts = notes.Split(',');
            if (parts.Length != 3)
            {
                return (mprn, serialNo, dials);
            }

            Regex regex = new Regex(GAS_REGEX_PATTERN);

            mprn = regex.Match(parts[0]).Value;
            serialNo = regex.Match(parts[1]).Value;
            dials = regex.Match(parts[2]).Value;

            return (mprn, serialNo, dials);
        }
    }
}
