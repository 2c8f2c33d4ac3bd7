/*
 * Defines two RavenDB index tasks over release data. The first merges each release with its
 * deployments into one summary per release through map/reduce. The second emits one entry per
 * package version selected by a release.
 */
using System;
using System.Linq;
using Octopus.Platform.Documents.Model.Projects;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ReleaseDeploymentsIndex : AbstractMultiMapIndexCreationTask<ReleaseWithDeploymentSummary>
    {
        public ReleaseDeploymentsIndex()
        {
            // A release with no deployments still gets a summary row, because this map emits every
            // release with empty deployment arrays.
            AddMap<Release>(releases => from release in releases
                select new ReleaseWithDeploymentSummary
                {
                    ReleaseId = release.Id,
                    ProjectId = release.ProjectId,
                    Assembled = release.Assembled,
                    Version = release.Version,
                    HasDeployments = false,
                    DeployedTo = new string[0],
                    Deployments = new string[0]
                });

            // Version is left null and Assembled at MinValue so the reduce takes these values from
            // the release entry instead.
            AddMap<Deployment>(deployments => from deployment in deployments
                select new ReleaseWithDeploymentSummary
                {
                    ReleaseId = deployment.ReleaseId,
                    ProjectId = deployment.ProjectId,
                    Version = null,
                    HasDeployments = true,
                    Assembled = DateTimeOffset.MinValue,
                    DeployedTo = new[] {deployment.EnvironmentId},
                    Deployments = new[] {deployment.Id}
                });

            Reduce = results => from result in results
                group result by new { result.ReleaseId } into g
                select new ReleaseWithDeploymentSummary
                {
                    // Example: a release with two deployments to the same environment reduces to
                    // HasDeployments true, two deployment ids, and that environment listed twice,
                    // because the arrays are concatenated without removing duplicates.
                    ReleaseId = g.First().ReleaseId,
                    Version = g.Select(r => r.Version).FirstOrDefault(v => v != null),
                    Assembled = g.Max(r => r.Assembled),
                    DeployedTo = g.SelectMany(d => d.DeployedTo).ToArray(),
                    Deployments = g.SelectMany(d => d.Deployments).ToArray(),
                    HasDeployments = g.Any(d => d.HasDeployments),
                    ProjectId = g.First().ProjectId,
                };

            // Storing every field keeps the reduced values in the index, so queries can read them
            // without loading documents.
            StoreAllFields(FieldStorage.Yes);
        }
    }

    public class ReleasedPackageVersionsIndex : AbstractIndexCreationTask<Release, ReleasedPackageVersionsIndex.Result>
    {
        public class Result
        {
            public string ReleaseId { get; set; }
            public string PackageId { get; set; }
            public string Version { get; set; }
        }

        public ReleasedPackageVersionsIndex()
        {
            // One entry per selected package: a release with three packages yields three entries,
            // and one with none yields no entries.
            Map = releases => from release in releases
                from package in release.SelectedPackages
                select new Result
                {
                    ReleaseId = release.Id,
                    PackageId = package.PackageId,
                    Version = package.Version
                };
        }
    }
}
