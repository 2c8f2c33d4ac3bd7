/*
 * Builds two releases and two deployments of one project in a single mixed object array, runs the
 * array through both indexes and prints each row they return.
 */
using System;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Persistence.Indexes;

// A few releases and deployments, run through both indexes by the in-memory stand-in for the
// database server.
var documents = new object[]
{
    new Release
    {
        // The zero offset makes each Assembled time UTC, and the "yyyy-MM-dd" format below prints
        // only its date part, for example 2026-12-01.
        Id = "releases-1", ProjectId = "projects-1", Version = "1.0.0", Assembled = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero),
        SelectedPackages = { new SelectedPackage { PackageId = "Web", Version = "1.0.0" }, new SelectedPackage { PackageId = "Db", Version = "3.1.0" } }
    },
    new Release
    {
        Id = "releases-2", ProjectId = "projects-1", Version = "1.1.0", Assembled = new DateTimeOffset(2026, 12, 8, 9, 0, 0, TimeSpan.Zero),
        SelectedPackages = { new SelectedPackage { PackageId = "Web", Version = "1.1.0" } }
    },
    new Deployment { Id = "deployments-1", ProjectId = "projects-1", ReleaseId = "releases-1", EnvironmentId = "Test" },
    new Deployment { Id = "deployments-2", ProjectId = "projects-1", ReleaseId = "releases-1", EnvironmentId = "Production" }
};

Console.WriteLine("ReleaseDeploymentsIndex:");
// string.Join rejects a null array, so each printed row must carry non-null DeployedTo and
// Deployments arrays.
foreach (var row in new ReleaseDeploymentsIndex().Run(documents))
    Console.WriteLine("  {0} {1} (project {2}, assembled {3:yyyy-MM-dd}) deployed: {4}, to [{5}] by [{6}]",
        row.ReleaseId, row.Version, row.ProjectId, row.Assembled, row.HasDeployments,
        string.Join(", ", row.DeployedTo), string.Join(", ", row.Deployments));

Console.WriteLine("ReleasedPackageVersionsIndex:");
// This index receives the same array, deployments included, as the first one.
foreach (var row in new ReleasedPackageVersionsIndex().Run(documents))
    Console.WriteLine("  {0} uses {1} {2}", row.ReleaseId, row.PackageId, row.Version);
