using System;
using System.Collections.Generic;

namespace Octopus.Platform.Documents.Model.Projects
{
    /// <summary>
    /// A version of a project, assembled from the package versions it uses.
    /// </summary>
    public class Release
    {
        public string Id { get; set; }
        public string ProjectId { get; set; }
        public string Version { get; set; }
        public DateTimeOffset Assembled { get; set; }

        /// <summary>
        /// The package versions that this release uses.
        /// </summary>
        public List<SelectedPackage> SelectedPackages { get; set; } = new List<SelectedPackage>();
    }
}
