namespace NTFSPermissionsAuditor.Models
{
    /// <summary>
    /// Named by a using static in ReportViewModel; it has no members.
    /// </summary>
    public static class ProfileReportDto
    {
    }
}
