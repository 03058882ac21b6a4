/*
 * Sorts a page's questions into three dictionaries keyed by question Index, one each for the Type
 * strings Object, Subject and Choose. Paper merges these per-page dictionaries across the pages of
 * one sheet.
 */
using System.Collections.Generic;
using System.Linq;
using Scan.Core.Control;

namespace Scan.Core
{
    /// <summary>
    /// One page of a Paper with its graphs and questions.
    /// </summary>
    public class Page
    {
        public string Name { get; set; }
        public bool IsAB { get; set; }
        public Graphs Graphs { get; set; } = new Graphs();
        public List<Question> Questions { get; set; } = new List<Question>();

        public Dictionary<int, Question> ObjectQuestion()
        {
            return QuestionsByType("Object");
        }

        public Dictionary<int, Question> SubjectQuestion()
        {
            return QuestionsByType("Subject");
        }

        public Dictionary<int, Question> ChooseQuestion()
        {
            return QuestionsByType("Choose");
        }

        private Dictionary<int, Question> QuestionsByType(string type)
        {
            // ToDictionary throws ArgumentException if two questions of the same Type on this page
            // share an Index; questions of any other Type appear in none of the three
            // dictionaries.
            return Questions.Where(x => x.Type == type).ToDictionary(x => x.Index);
        }
    }
}
