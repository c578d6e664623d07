/*
 * Adds the list of sign-in sessions to the data set and the filter fields to saved report queries.
 */
namespace ValteTix.Models;

public sealed partial class EvtetecData
{
    public List<LoginSession> LoginSessions { get; set; } = new();
}

public sealed partial class SavedReportQuery
{
    /// <summary>
    /// Dates only, without time; DateOnly.MinValue unless set.
    /// </summary>
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
    public Guid? TenantId { get; set; }
    public Guid? EmployeeId { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// A new query opens the "overview" view compared with the "previous-month".
    /// </summary>
    public string View { get; set; } = "overview";
    public string Compare { get; set; } = "previous-month";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// One sign-in: recorded at sign-in, closed at sign-out.
/// </summary>
public sealed class LoginSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? EmployeeId { get; set; }
    public string EmployeeName { get; set; } = "";
    public string LoginName { get; set; } = "";
    public DateTime LoginAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Null while the session is still open.
    /// </summary>
    public DateTime? LogoutAt { get; set; }
}
