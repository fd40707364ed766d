/*
 * Error codes with explicit values, from Ok at 0 to Internal at 3.
 */
namespace PelreLin.Desktop.Errors;

public enum PelrelinErrorCode
{
    Ok = 0,
    InvalidArg = 1,
    NoMemory = 2,
    Internal = 3,
}
