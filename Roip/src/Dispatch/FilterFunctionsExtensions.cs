namespace Roip.Dispatch;

public static class FilterFunctionsExtensions
{
    /// <summary>The map filter name that shows every device.</summary>
    public const string DefaultFilter = "All";
}
