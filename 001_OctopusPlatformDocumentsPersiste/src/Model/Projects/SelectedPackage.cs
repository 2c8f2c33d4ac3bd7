namespace Octopus.Platform.Documents.Model.Projects
{
    /// <summary>
    /// A version of a package, as used by a release.
    /// </summary>
    public class SelectedPackage
    {
        public string PackageId { get; set; }
        public string Version { get; set; }
    }
}
