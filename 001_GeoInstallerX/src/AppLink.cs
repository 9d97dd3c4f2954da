using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GeoInstallerX
{
	public static class AppLink
	{
		// Constants
		const string QUERY_PARAM_SEPARATOR = "/";
		const string QUERY_PARAM_KEY_VALUE_SEPARATOR = "=";
		const string KEY_TOKEN = "token";
		const string KEY_SMS = "SMS";
		const string REGEX_DIGITS = "(\\d+)";
		static readonly char[] QUERY_CLEAN = { '?', ' ' };  // Characters that need trimming

		/// <summary>
		/// General data uri to be utilize
		/// </summary>
		public static bool ParseUriScheme(string uriData)
		{
			// Sanity Check
			if(string.IsNullOrWhiteSpace(uriData))
			{
				return SetDefaultLink();
			}

			// Expected query: ?token=<guid>/SMS=<text>, with pairs split by '/' and keys matched
			// case-sensitively. A pair without '=', a repeated key, an empty query or a token that
			// is not a Guid throws and lands in the catch. With extra '=' only the text before the
			// second one is kept.
			try
			{
				// KEY=VALUE/KEY=VALUE ...
				var keyValuePair = new Uri(uriData, UriKind.Absolute).Query
					.Trim(QUERY_CLEAN)                          // Trim question mark & spaces on both ends
					.Split(QUERY_PARAM_SEPARATOR)               // Separate to key-value pairs
					.Select(x => x.Split(QUERY_PARAM_KEY_VALUE_SEPARATOR))   // Separate key-value 
					.Select(x => new KeyValuePair<string, string>(x[0], x[1]))
					.ToDictionary(k => k.Key, v => v.Value);    // Convert to dictionary, easier to work with
				
				// Retrieve token
				if (!keyValuePair.TryGetValue(KEY_TOKEN, out string idt))
				{
					return SetDefaultLink();
				}

				// Retrieve verification number
				if (!keyValuePair.TryGetValue(KEY_SMS, out string digit))
				{
					return SetDefaultLink();
				}

				// Success, Update settings
				Guid idtGuid = Guid.Parse(idt);
				// First run of digits in the SMS value, e.g. "ab12cd34" gives "12"; empty if there
				// are none.
				Credentials.receivedPhoneNumber = Regex.Match(digit, REGEX_DIGITS, RegexOptions.Singleline).Value;

				// Login is required when the token differs from the stored one or is the empty
				// Guid.
				Credentials.NeedLoginAtStartup = idtGuid != Credentials.idtGuid || idtGuid == Guid.Empty;
				Credentials.idtGuid = idtGuid;

                return true;
			}
			// Not a valid uriData, default link to login
			catch { return SetDefaultLink(); }
		}

		/// <summary>
		/// Reset to a login at startup
		/// </summary>
		private static bool SetDefaultLink()
		{
			// Default startup login page
			Credentials.NeedLoginAtStartup = true;

			// Reset values
			Credentials.receivedPhoneNumber = string.Empty;
			Credentials.idtGuid = Guid.Empty;

			return false; // Invalid intent, since we do not have login uri
		}

	}
}
