using AppServer.Common;
using System;

namespace SaaS.WebUI
{
    [Serializable]
    public class NextStepDescription
    {

        /// <summary>
        /// The bound NextStepDescription object
        /// </summary>
        public string nextStepDescription;

        /// <summary>
        /// The steps that have been completed since the last request
        /// </summary>
        public int stepsCompleted;

        /// <summary>
        /// Is this the last step
        /// </summary>
        public bool wasLastStep;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public NextStepDescription() { }
    }
}
