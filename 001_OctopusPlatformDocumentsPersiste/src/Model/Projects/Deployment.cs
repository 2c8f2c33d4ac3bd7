namespace Octopus.Platform.Documents.Model.Projects
{
    /// <summary>
    /// A release deployed to an environment.
    /// </summary>
    public class Deployment
    {
        public string Id { get; set; }
        public string ProjectId { get; set; }
        public string ReleaseId { get; set; }
        public string EnvironmentId { get; set; }
    }
}
