/*
 * Keeps a fixed, ordered table of language labels paired with abbreviations, and maps an
 * abbreviation back to its label by their shared index. Labels and Abbreviations are rebuilt from
 * the table on each access, so their positions always line up.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Internals;

namespace GeoInstallerX
{
    internal class AppTestLanguage
    {
        internal static string[] Labels => allLanguages.Select(x => x.label).ToArray();
        internal static string[] Abbreviations => allLanguages.Select(x => x.abbreviation).ToArray();

        //labels need to be in the same order since we are working with indexes
        private static readonly List<AppTestLanguage> allLanguages = new List<AppTestLanguage>{
            new AppTestLanguage ("Auto", ""),
            new AppTestLanguage ("English", "en"),
            new AppTestLanguage ("French", "fr"),
            new AppTestLanguage ("Italian", "it"),
            new AppTestLanguage ("Spanish", "es"),
            };

        private readonly string label;
        private readonly string abbreviation;

        private AppTestLanguage(string label, string abbreviation)
        {
            this.label = label;
            this.abbreviation = abbreviation;
        }

        /// <summary>
        /// An unknown abbreviation falls back to the first label: "it" sits at index 3 and yields
        /// "Italian", while "de" gives -1 and so "Auto".
        /// </summary>
        internal static string AbbreviationToString(string abbreviation)
        {
            int index = Abbreviations.IndexOf(abbreviation);
            return index > -1 ? Labels[index] : Labels[0];
        }
    }
}
