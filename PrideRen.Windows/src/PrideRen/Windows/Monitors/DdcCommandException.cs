namespace PrideRen.Windows.Monitors;

/// <summary>
/// A DDC/CI command that the monitor did not carry out, or that was not sent.
/// </summary>
public class DdcCommandException : Exception
{
    public DdcCommandException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Raised instead of queueing when the route's running operation has outlived its timeout, so the
/// monitor is left alone until that operation ends.
/// </summary>
public sealed class DdcOperationBusyException : DdcCommandException
{
    public DdcOperationBusyException(string routeName, string operationName)
        : base($"DDC/CI route '{routeName}' is still busy with '{operationName}'.")
    {
        RouteName = routeName;
        OperationName = operationName;
    }

    public string RouteName { get; }

    public string OperationName { get; }
}
