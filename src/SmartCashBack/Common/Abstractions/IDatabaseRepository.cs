using SmartCashBack.Common.Models;
using SmartCashBackCommon;

namespace SmartCashBack.Common.Abstractions
{
    /// <summary>
    /// Groups, terminals, refunds with their history, and the mail settings.
    /// </summary>
    public interface IDatabaseRepository
    {
        IEnumerable<Group> GetGroups();
        /// <summary>Inserts the group and sets group.Id to the new id.</summary>
        void InsertGroup(Group group);
        void UpdateGroup(Group group);
        void DeleteGroup(int groupId);

        IEnumerable<Terminal> GetTerminalsByGroupId(int groupId);
        Terminal? GetTerminalById(long terminalId);
        Terminal? GetTerminalByInternalId(int internalId);
        /// <summary>Null unless the key matches and its expiration, where set, is still ahead.</summary>
        Terminal? GetTerminalBySessionKey(string? sessionKey);
        void InsertTerminal(Terminal terminal);
        void UpdateTerminal(Terminal terminal);
        void DeleteTerminal(long terminalId);

        PagedResult<Refund> GetRefunds(long? id, string? terminalName, string? sum, DateTime? date, string? state,
            string? cardNo, string? text, string? info, int pageNumber, int pageSize);
        Refund? GetRefundById(long refundId);
        Refund? GetRefundByExternalId(string externalId);
        IEnumerable<RefundOp> GetRefundOperations(long refundId);
        void InsertRefund(long terminalId, string info, string text, DateTime refundDate, decimal sum,
            RefundStatusEnum state, string cardNo, string code, string externalId);
        void BlockRefund(long refundId);
        void UnblockRefund(long refundId);

        EmailSettings? GetEmailSettings();
        void SaveEmailSettings(EmailSettings settings);
    }
}
