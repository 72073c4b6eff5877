namespace VelsaNia.Engine.Errors;

/// <summary>
/// A failure as the person is told it: its kind and side, the text, what to do next, and the
/// technical messages it came from.
/// </summary>
public sealed record FriendlyError(ErrorKind Kind, ErrorSide Side, string Text, string? Next, string? Raw);
