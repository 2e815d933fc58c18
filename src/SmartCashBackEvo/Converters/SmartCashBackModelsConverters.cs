/*
 * Translates result and status enums member for member, as extension methods so callers write
 * value.ToAuthResult() and the like. Each switch names every pair explicitly, so the mapping holds
 * even where the two sides spell a member differently, as TemporarilyBlocked and TempBlocked do.
 * Any value without an arm, including an undefined integer cast to the enum, throws
 * ArgumentOutOfRangeException carrying the parameter name and the value.
 */
using System;
using SmartCashBackCommon;
using SmartCashBackEvo.Enums;

namespace SmartCashBackEvo.Converters;

/// <summary>
/// Refund status is the only pair converted both ways. ToRefundStatus and ToRefundStatusEnum are
/// inverses over their three arms, so a round trip returns the starting value:
/// RefundStatusEnum.TemporarilyBlocked becomes RefundStatus.TempBlocked and then TemporarilyBlocked
/// again. The other methods go in one direction only. A member added to any source enum needs its
/// own arm here, or converting it throws at run time.
/// </summary>
internal static class SmartCashBackModelsConverters
{
    // --------------------------------------------------------------------
    // Преобразование enum AuthEnum в AuthResult.
    // --------------------------------------------------------------------
    internal static AuthResult ToAuthResult(this AuthEnum authEnum) =>
        authEnum switch
        {
            AuthEnum.Error => AuthResult.Error,
            AuthEnum.Ok => AuthResult.Ok,
            AuthEnum.IncorrectGroupHash => AuthResult.IncorrectGroupHash,
            AuthEnum.TerminalBlocked => AuthResult.TerminalBlocked,
            AuthEnum.TerminalNotFound => AuthResult.TerminalNotFound,
            _ => throw new ArgumentOutOfRangeException(nameof(authEnum), authEnum, null)
        };

    // --------------------------------------------------------------------
    // Преобразование enum RefundStatusEnum в RefundStatus.
    // --------------------------------------------------------------------
    internal static RefundStatus ToRefundStatus(this RefundStatusEnum refundStatusEnum) =>
        refundStatusEnum switch
        {
            RefundStatusEnum.Ok => RefundStatus.Ok,
            RefundStatusEnum.TemporarilyBlocked => RefundStatus.TempBlocked,
            RefundStatusEnum.Blocked => RefundStatus.Blocked,
            _ => throw new ArgumentOutOfRangeException(nameof(refundStatusEnum), refundStatusEnum, null)
        };

    // --------------------------------------------------------------------
    // Обратное преобразование RefundStatus в RefundStatusEnum.
    // --------------------------------------------------------------------
    internal static RefundStatusEnum ToRefundStatusEnum(this RefundStatus refundStatus) =>
        refundStatus switch
        {
            RefundStatus.Ok => RefundStatusEnum.Ok,
            RefundStatus.TempBlocked => RefundStatusEnum.TemporarilyBlocked,
            RefundStatus.Blocked => RefundStatusEnum.Blocked,
            _ => throw new ArgumentOutOfRangeException(nameof(refundStatus), refundStatus, null)
        };

    // --------------------------------------------------------------------
    // Преобразование enum SetRefundRetEnum в AddRefundResult.
    // --------------------------------------------------------------------
    internal static AddRefundResult ToAddRefundResult(this SetRefundRetEnum setRefundRetEnum) =>
        setRefundRetEnum switch
        {
            SetRefundRetEnum.Error => AddRefundResult.Error,
            SetRefundRetEnum.Ok => AddRefundResult.Ok,
            SetRefundRetEnum.AlreadyExists => AddRefundResult.AlreadyExists,
            _ => throw new ArgumentOutOfRangeException(nameof(setRefundRetEnum), setRefundRetEnum, null)
        };

    // --------------------------------------------------------------------
    // Преобразование enum GetRefundSetRetCodeEnum в RefundOperationResult.
    // --------------------------------------------------------------------
    internal static RefundOperationResult ToRefundOperationResult(this GetRefundSetRetCodeEnum setRetCodeEnum) =>
        setRetCodeEnum switch
        {
            GetRefundSetRetCodeEnum.Error => RefundOperationResult.Error,
            GetRefundSetRetCodeEnum.Ok => RefundOperationResult.Ok,
            GetRefundSetRetCodeEnum.NotExists => RefundOperationResult.NotExists,
            GetRefundSetRetCodeEnum.TerminalNotFound => RefundOperationResult.TerminalNotFound,
            GetRefundSetRetCodeEnum.RefundTempBlocked => RefundOperationResult.RefundTempBlocked,
            GetRefundSetRetCodeEnum.RefundBlocked => RefundOperationResult.RefundBlocked,
            _ => throw new ArgumentOutOfRangeException(nameof(setRetCodeEnum), setRetCodeEnum, null)
        };

    // --------------------------------------------------------------------
    // Преобразование enum PinCheckEnum в PinCheckResult.
    // --------------------------------------------------------------------
    internal static PinCheckResult ToPinCheckResult(this PinCheckEnum pinCheckEnum) =>
        pinCheckEnum switch
        {
            PinCheckEnum.Error => PinCheckResult.Error,
            PinCheckEnum.Ok => PinCheckResult.Ok,
            PinCheckEnum.IncorrectPin => PinCheckResult.IncorrectPin,
            PinCheckEnum.PinBlocked => PinCheckResult.PinBlocked,
            PinCheckEnum.NeedNewPin => PinCheckResult.NeedNewPin,
            PinCheckEnum.LastIncorrect => PinCheckResult.LastIncorrect,
            PinCheckEnum.TerminalNotFound => PinCheckResult.TerminalNotFound,
            _ => throw new ArgumentOutOfRangeException(nameof(pinCheckEnum), pinCheckEnum, null)
        };
}
