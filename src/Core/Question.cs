using System.Collections.Generic;
using Scan.Core.Control;

namespace Scan.Core
{
    public class Question
    {
        public int Index { get; set; }
        public string Name { get; set; }
        /// <summary>Object, Subject or Choose.</summary>
        public string Type { get; set; }
        /// <summary>0 is single choice.</summary>
        public int DanDuoXuan { get; set; }
        /// <summary>The index of the choice question that links this optional question, or 0.</summary>
        public int ChooseIndex { get; set; }
        /// <summary>The option or area key to its graph.</summary>
        public Dictionary<string, Graph> Rect { get; set; } = new Dictionary<string, Graph>();
    }
}
