/*
 * Serializable holder for one FAQ entry: its record id, question and answer text.
 */
using System;

namespace HEAT.FAQ.Models
{
    [Serializable]
    public class Article
    {
        public string RecId { get; set; }

        public string Question { get; set; }

        public string Answer { get; set; }
    }
}
