namespace SmartCashBackCommon;

/// <summary>
/// State of a customer's card; no code reads a member yet.
/// </summary>
public enum CardStateEnum
{
}

/// <summary>
/// Stored as its number in Refunds.State and serialized as its member name.
/// </summary>
public enum RefundStatusEnum
{
    Active = 0,
    TemporarilyBlocked,
    Blocked,
    Ok
}

public enum AuthEnum
{
    Error,
    Ok,
    IncorrectGroupHash,
    TerminalBlocked,
    TerminalNotFound
}

public enum SetRefundRetEnum
{
    Error,
    Ok,
    AlreadyExists
}

public enum GetRefundSetRetCodeEnum
{
    Error,
    Ok,
    NotExists,
    TerminalNotFound,
    RefundTempBlocked,
    RefundBlocked
}

public enum PinCheckEnum
{
    Error,
    Ok,
    IncorrectPin,
    PinBlocked,
    NeedNewPin,
    LastIncorrect,
    TerminalNotFound
}
