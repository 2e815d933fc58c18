/*
 * Plain data model recording one operation on a refund, linked by RefundId, with its time,
 * terminal and comment.
 */
using System;

namespace SmartCashBack.Common.Models
{
    public class RefundOp
    {
        public long Id { get; set; }
        public long RefundId { get; set; }
        public System.DateTime DataTime { get; set; }
        public long TerminalId { get; set; }
        public string? TerminalName { get; set; }
        public string? Comment { get; set; }
    }
}
