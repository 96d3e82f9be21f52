namespace SaaS.WebUI.RestAPI.Model
{
    public class GitHubRepository
    {
        public string Owner { get; set; }

        public string Name { get; set; }
    }
}
