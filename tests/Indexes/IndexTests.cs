/*
 * Runs two release indexes in memory over a small fixed set of documents and checks their rows.
 * One index merges each release with the deployments that point at it, and the other flattens
 * releases into one row per selected package. The documents hold two releases of one project and
 * two deployments of the first release, so one release has deployments and the other has none.
 */
using System;
using System.Linq;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Persistence.Indexes;
using Xunit;

namespace Octopus.Platform.Documents.Persistence.Tests
{
    public class IndexTests
    {
        static readonly DateTimeOffset Assembled = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// deployments-1 comes before the releases and deployments-2 after them, and the expected
        /// deployment lists follow that order.
        /// </summary>
        static object[] Documents()
        {
            return new object[]
            {
                new Deployment { Id = "deployments-1", ProjectId = "projects-1", ReleaseId = "releases-1", EnvironmentId = "Test" },
                new Release
                {
                    Id = "releases-1", ProjectId = "projects-1", Version = "1.0.0", Assembled = Assembled,
                    SelectedPackages = { new SelectedPackage { PackageId = "Web", Version = "1.0.0" }, new SelectedPackage { PackageId = "Db", Version = "3.1.0" } }
                },
                new Release
                {
                    Id = "releases-2", ProjectId = "projects-1", Version = "1.1.0", Assembled = Assembled.AddDays(1),
                    SelectedPackages = { new SelectedPackage { PackageId = "Web", Version = "1.1.0" } }
                },
                new Deployment { Id = "deployments-2", ProjectId = "projects-1", ReleaseId = "releases-1", EnvironmentId = "Production" }
            };
        }

        [Fact]
        public void ReleaseDeploymentsIndexMergesTheDeploymentsOfEachRelease()
        {
            // The rows are sorted by ReleaseId before they are indexed, so releases-1 is row 0 and
            // releases-2 is row 1 whatever order the reduce returns them in.
            var rows = new ReleaseDeploymentsIndex().Run(Documents()).OrderBy(r => r.ReleaseId).ToList();

            Assert.Equal(2, rows.Count);
            var deployed = rows[0];
            // The tuple checks five fields in one assertion. HasDeployments is true because both
            // deployments name releases-1.
            Assert.Equal(("releases-1", "projects-1", "1.0.0", Assembled, true), (deployed.ReleaseId, deployed.ProjectId, deployed.Version, deployed.Assembled, deployed.HasDeployments));
            Assert.Equal(new[] { "Test", "Production" }, deployed.DeployedTo);
            Assert.Equal(new[] { "deployments-1", "deployments-2" }, deployed.Deployments);

            var undeployed = rows[1];
            // releases-2 has no deployment pointing at it, yet it still gets a row with its own
            // version and date and empty deployment lists.
            Assert.Equal(("releases-2", "1.1.0", Assembled.AddDays(1), false), (undeployed.ReleaseId, undeployed.Version, undeployed.Assembled, undeployed.HasDeployments));
            Assert.Empty(undeployed.DeployedTo);
            Assert.Empty(undeployed.Deployments);

            // A deployment whose release is not among the documents still reduces, to a row with no version.
            var orphan = new ReleaseDeploymentsIndex().Run(new object[] { new Deployment { Id = "deployments-3", ProjectId = "projects-1", ReleaseId = "releases-3", EnvironmentId = "Test" } }).Single();
            Assert.Equal(("releases-3", (string)null, true), (orphan.ReleaseId, orphan.Version, orphan.HasDeployments));
        }

        [Fact]
        public void ReleasedPackageVersionsIndexGivesARowPerReleaseAndPackage()
        {
            var rows = new ReleasedPackageVersionsIndex().Run(Documents())
                .Select(r => r.ReleaseId + " " + r.PackageId + " " + r.Version);

            // The sequence comparison is order-sensitive. releases-1 gives Web and then Db in its
            // SelectedPackages order, and releases-2 gives Web.
            Assert.Equal(new[] { "releases-1 Web 1.0.0", "releases-1 Db 3.1.0", "releases-2 Web 1.1.0" }, rows);
        }
    }
}
