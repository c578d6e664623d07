using ValteTix.Models;

namespace ValteTix.Services;

public sealed partial class EvtetecStore
{
    /// <summary>
    /// Whether the employee may make day, month or year closings; saved closings go with the month
    /// closing. An unknown employee may not.
    /// </summary>
    public static bool EmployeeCanUseClosingType(EvtetecData data, Guid? employeeId, string typeKey)
    {
        var employee = data.Employees.FirstOrDefault(x => x.Id == employeeId);
        if (employee is null) return false;
        return typeKey switch
        {
            "day" => employee.AllowDayClosing,
            "year" => employee.AllowYearClosing,
            _ => employee.AllowMonthClosing
        };
    }
}
