/*
 * Holds validation errors, valid when there are none, and an exception that carries them.
 */
namespace Oblatix.ManicTime.Shared.Validation;

public class ValidationResult(string[] errors)
{
    public string[] Errors { get; } = errors;

    public bool IsValid => Errors.Length == 0;

    /// <summary>
    /// Puts one error on each line.
    /// </summary>
    public string GetSummary() => string.Join("\n", Errors);
}

public class ServerUserValidationException(string message, ValidationResult validationResult) : Exception(message)
{
    public ValidationResult ValidationResult { get; } = validationResult;
}
