/*
 * Describes a tree: WATOMain is the root, carrying subject, question, description and entered cM,
 * and its children list holds WATOChild nodes. Those nodes nest recursively and each carries a
 * parentid string. WATOSiblings is a bare id and name pair.
 */
namespace DatabaseCore
{
    using System.Collections.Generic;

    /// <summary>
    /// The constructor creates an empty half list but leaves children null, so code that walks the
    /// tree must check children before iterating; WATOMain behaves the same way.
    /// </summary>
    public class WATOChild
    {
        public string id { get; set; }
        public string name { get; set; }
        public List<WATOChild> children { get; set; }
        public List<string> half { get; set; }
        public string parentid { get; set; }
        public bool edit { get; set; }
        public bool active { get; set; }
        public bool match { get; set; }
        public decimal cms { get; set; }

        public WATOChild()
        {
            this.half = new List<string>();
        }
    }

    public class WATOMain
    {
        public decimal enteredcms { get; set; }
        public string id { get; set; }
        public bool active { get; set; }
        public bool edit { get; set; }
        public string name { get; set; }
        public decimal cms { get; set; }
        public bool match { get; set; }
        public bool edithalves { get; set; }
        public List<string> half { get; set; }
        public List<WATOChild> children { get; set; }
        public string question { get; set; }
        public string description { get; set; }
        public string subjectname { get; set; }

        public WATOMain()
        {
            this.half = new List<string>();
        }
    }

    public class WATOSiblings
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
