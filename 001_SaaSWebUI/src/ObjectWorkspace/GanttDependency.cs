using Newtonsoft.Json;

namespace SaaS.WebUI.ObjectWorkspace
{
    public class GanttDependency
    {
        /// <summary>
        /// The id of the task the dependency is coming from.
        /// </summary>
        public string From;

        /// <summary>
        ///  The id of the task the dependency is going to.
        /// </summary>
        public string To;

        /// <summary>
        /// The type of the dependency, default is 2
        /// </summary>
        public int Type = 2;
    }
}
