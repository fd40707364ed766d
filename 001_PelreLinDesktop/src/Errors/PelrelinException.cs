namespace PelreLin.Desktop.Errors;

/// <summary>
/// Application error that carries a PelrelinErrorCode together with its message.
/// </summary>
public sealed class PelrelinException : Exception
{
    public PelrelinErrorCode Code { get; }

    public PelrelinException(PelrelinErrorCode code, string message)
        : base(message)
    {
        Code = code;
    }
}
