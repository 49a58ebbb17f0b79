using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Value-or-failure result for the building-library domain.
///
/// <para>Carries a success flag, a stable code, a message and, on success, the
/// carried value. A failed result carries no value.</para>
/// </summary>
/// <typeparam name="T">The carried value for a successful result.</typeparam>
public sealed record BuildingLibraryResult<T>(
    bool Succeeded,
    string Code,
    string Message,
    T? Value)
    where T : class
{
    /// <summary>Creates a successful result carrying <paramref name="value"/>.</summary>
    public static BuildingLibraryResult<T> Success(T value, string code, string message)
        => new(Succeeded: true, code, message, value);

    /// <summary>Creates a failed result with the given <paramref name="code"/>.</summary>
    public static BuildingLibraryResult<T> Failure(string code, string message)
        => new(Succeeded: false, code, message, Value: null);
}
