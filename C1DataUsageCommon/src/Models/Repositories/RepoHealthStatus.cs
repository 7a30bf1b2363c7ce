namespace C1DataUsageCommon.Models.Repositories
{
    public enum RepoHealthStatus
    {
        Ready = 200,
        Restricted = 403, // Exists, but blocked
        NotFound = 404,   // URL is dead

        /// <summary>
        /// Not a real HTTP status; a response never carries it, so it is unused by the cast.
        /// </summary>
        Offline = 0       // Code 0 = Timeout or DNS failure
    }
}
