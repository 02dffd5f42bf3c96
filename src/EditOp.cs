namespace MegabonkLevels;

/// <summary>
/// A structured live-editor operation.
/// </summary>
/// <param name="OpType">The operation's type</param>
/// <param name="Target">What the operation applies to</param>
/// <param name="Payload">The operation's value</param>
public readonly record struct EditOp(string OpType, string Target, string Payload);
