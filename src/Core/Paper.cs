using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Scan.Core
{
    /// <summary>
    /// An exam sheet template, stored in JSON as the Context of a Template row.
    /// </summary>
    public class Paper
    {
        /// <summary>The number of page sets.</summary>
        public int Count { get; set; }

        /// <summary>The pages by name, for example "A1" and "B1".</summary>
        public Dictionary<string, Page> Pages { get; set; } = new Dictionary<string, Page>();

        /// <summary>The pages of sheet A.</summary>
        [JsonIgnore]
        public IEnumerable<Page> TemplateA
        {
            get { return Pages.Values.Where(x => x.Name.StartsWith("A")); }
        }

        public Dictionary<int, Question> AllObjectiveQuestion(string ab)
        {
            return AllQuestion(ab, x => x.ObjectQuestion());
        }

        public Dictionary<int, Question> AllChooseQuestion(string ab)
        {
            return AllQuestion(ab, x => x.ChooseQuestion());
        }

        public Dictionary<int, Question> AllSubjectQuestion(string ab)
        {
            return AllQuestion(ab, x => x.SubjectQuestion());
        }

        /// <summary>
        /// The questions of one kind on the pages whose name starts with ab, keyed by index.
        /// </summary>
        private Dictionary<int, Question> AllQuestion(string ab, Func<Page, Dictionary<int, Question>> questions)
        {
            var result = new Dictionary<int, Question>();
            foreach (var page in Pages.Values.Where(x => x.Name.StartsWith(ab)))
            {
                foreach (var question in questions(page).Values)
                {
                    result[question.Index] = question;
                }
            }
            return result;
        }
    }
}
