/*
 * Holds a public list of PromptData items as one object.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using DataLayer;

namespace SaaS.WebUI.handlers
{
    public class CalendarPrompts
    {
        public List<PromptData> Prompts;
    }
}
