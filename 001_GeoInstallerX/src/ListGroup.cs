using GeoInstallerX.Models;
using System.Collections.Generic;

namespace GeoInstallerX
{
    //ListGroup itself is a list, so as you construct it you add items to it
    //instead of to its .ItemsSource.
    public class ListGroup : List<DatabaseItem>
    {
        public string Title { get; set; }

        /// <summary>
        /// Numeric timestamp used to order groups, unlike the displayed Title.
        /// </summary>
        internal uint DateTimeInt { get; set; }
    }
}
