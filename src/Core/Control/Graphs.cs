/*
 * Holds a page's graphs as a list and filters them by an exact match on their Type string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Scan.Core.Control
{
    public class Graphs : List<Graph>
    {
        public IEnumerable<Graph> GetGraphsByType(string type)
        {
            return this.Where(x => x.Property.Type == type);
        }
    }
}
