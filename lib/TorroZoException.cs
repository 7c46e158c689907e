namespace TorroZo;

/// <summary>A failure that repositories hand on to their callers, with a code and an HTTP status for it.</summary>
public class TorroZoException : Exception
{
    public TorroZoException(string message, Exception? innerException, string errorCode)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    public TorroZoException(string message, string errorCode, Exception? innerException, int statusCode)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }

    public string ErrorCode { get; }

    /// <summary>The HTTP status that the failure answers with (500 unless given).</summary>
    public int StatusCode { get; } = 500;
}
