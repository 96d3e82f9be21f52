/*
 * Serializable settings for a dialog: whether it is enabled, plus its title and message.
 */
using System;

namespace HEAT.SelfService.Models.Configs
{
    [Serializable]
    public class AfterSaveDialogConfig
    {
        public bool enabled;
        public string title;
        public string message;
    }
}
