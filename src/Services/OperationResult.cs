/*
 * Outcome of one operation. The factories make sure Completed and Skipped are never both true, and
 * Fail sets neither.
 */
namespace FileBasket.Services;

public sealed record OperationResult(bool Completed, bool Skipped, string Message)
{
    public static OperationResult Complete(string message) => new(true, false, message);

    public static OperationResult Skip(string message) => new(false, true, message);

    public static OperationResult Fail(string message) => new(false, false, message);
}
