namespace Scan.Model
{
    /// <summary>
    /// A row of the Template table: the exam sheet template of one subject.
    /// </summary>
    public class Template
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public int Size { get; set; }
        /// <summary>The template's Paper in JSON.</summary>
        public string Context { get; set; }
    }
}
