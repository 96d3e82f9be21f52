/*
 * Callback signature through which Upgrade.UpgradeDB reports one patch run with its warnings,
 * errors and timing.
 */
using System;

namespace SystemTableUpgrade
{
    public delegate void PatchLogHandler(string tenantId, string loginId, string packageName, string patchName, int patchIndex, string[] warnings, string[] errors, DateTime startTime, DateTime endTime);
}
