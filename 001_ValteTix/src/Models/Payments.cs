/*
 * Adds a free-text reference to payments, empty by default.
 */
namespace ValteTix.Models;

public sealed partial class Payment
{
    public string Reference { get; set; } = "";
}
