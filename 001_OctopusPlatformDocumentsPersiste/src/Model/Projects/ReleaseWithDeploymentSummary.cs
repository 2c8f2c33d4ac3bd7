using System;

namespace Octopus.Platform.Documents.Model.Projects
{
    /// <summary>
    /// A release with the environments and deployments it has been deployed to.
    /// </summary>
    public class ReleaseWithDeploymentSummary
    {
        public string ReleaseId { get; set; }
        public string ProjectId { get; set; }
        public string Version { get; set; }
        public DateTimeOffset Assembled { get; set; }
        public bool HasDeployments { get; set; }
        public string[] DeployedTo { get; set; }
        public string[] Deployments { get; set; }
    }
}
