namespace SaaS.WebUI.RestAPI.Model
{
    public class PatchResponseDTO
    {
        public string DeploymentId { get; set; }
        public string NotificationId { get; set; }
        public string NotificationTitle { get; set; }
        public string NotificationName { get; set; }
        public string PatchId { get; set; }
        public string PatchName { get; set; }
        public string MachineName { get; set; }
        public string DiscoveryId { get; set; }
        public string DeploymentStatus { get; set; }
        public string DeploymentStart { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string OperatingSystem { get; set; }
        public string policyGroupId { get; set; }
        public string policyGroup { get; set; }
        public string AssignedPolicyId { get; set; }
        public string AssignedPolicy { get; set; }
        public string AdvisoryName { get; set; }
        public string PatchKbNumber { get; set; }
        public string PatchReleaseDate { get; set; }
        public string ElapsedTimeSeconds { get; set; }
        public string Result { get; set; }
        public string StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public string ErrorMessage { get; set; }
    }
}
