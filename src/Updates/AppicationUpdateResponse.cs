namespace SetupTool.Updates
{
    public enum VersionState
    {
        Unknown,
        UpToDate,
        NewVersionAvailable
    }

    /// <summary>
    /// What the update server offers for the application. Removed is set on the check that finds
    /// an offered version gone.
    /// </summary>
    public class AppicationUpdateResponse
    {
        public VersionState State { get; set; }
        public string Version { get; set; }
        public string Link { get; set; }
        public bool Removed { get; set; }
    }
}
