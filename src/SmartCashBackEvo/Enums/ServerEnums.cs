/*
 * Result codes with the same member lists as the shared enums, except RefundStatus.
 */
namespace SmartCashBackEvo.Enums;

// This server's result codes, mapped from the SmartCashBackCommon enums by SmartCashBackModelsConverters.

public enum AuthResult
{
    Error,
    Ok,
    IncorrectGroupHash,
    TerminalBlocked,
    TerminalNotFound
}

/// <summary>
/// Has three members where RefundStatusEnum has four, in a different order: Ok is 0 here but 3
/// there, so mapping must go by member, not by number.
/// </summary>
public enum RefundStatus
{
    Ok,
    TempBlocked,
    Blocked
}

public enum AddRefundResult
{
    Error,
    Ok,
    AlreadyExists
}

public enum RefundOperationResult
{
    Error,
    Ok,
    NotExists,
    TerminalNotFound,
    RefundTempBlocked,
    RefundBlocked
}

public enum PinCheckResult
{
    Error,
    Ok,
    IncorrectPin,
    PinBlocked,
    NeedNewPin,
    LastIncorrect,
    TerminalNotFound
}
