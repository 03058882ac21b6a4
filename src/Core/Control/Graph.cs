using System.Drawing;

namespace Scan.Core.Control
{
    /// <summary>
    /// An area drawn on a template page.
    /// </summary>
    public class Graph
    {
        public GraphProperty Property { get; set; } = new GraphProperty();
        public Rectangle Rectangle { get; set; }
    }

    public class GraphProperty
    {
        public int PageIndex { get; set; }
        /// <summary>The kind of area, for example "Shadow" for a masked area.</summary>
        public string Type { get; set; }
    }
}
