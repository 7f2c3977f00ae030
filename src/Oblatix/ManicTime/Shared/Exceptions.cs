namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Thrown when a requested item does not exist.
/// </summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>
/// Thrown when an operation is refused because of the state of the items it works on.
/// </summary>
public class OperationValidationException(string message) : Exception(message);
