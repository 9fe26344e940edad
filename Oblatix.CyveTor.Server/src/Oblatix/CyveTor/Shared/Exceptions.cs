namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A requested object does not exist; the web layer answers 404.
/// </summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>
/// An operation cannot run in the current state; the web layer answers 400.
/// </summary>
public class OperationValidationException(string message) : Exception(message);

/// <summary>
/// A request argument is invalid; the web layer answers 400.
/// </summary>
public class ArgumentValidationException(string message) : ArgumentException(message);

public class UserNotFoundException() : Exception("User not found.");
