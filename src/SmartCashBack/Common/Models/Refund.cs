using System.Text.Json.Serialization;

using SmartCashBackCommon;

namespace SmartCashBack.Common.Models
{
    public class Refund
    {
        public long Id { get; set; }
        public long TerminalId { get; set; }
        public string? TerminalName { get; set; }
        /// <summary>
        /// Доп. информация
        /// </summary>
        public string? Info { get; set; }
        /// <summary>
        /// Данные на экран
        /// </summary>
        public string? Text { get; set; }

        public DateTime DateTime { get; set; }
        public decimal Sum { get; set; }
        /// <summary>
        /// Applies to State below, despite the blank line. The status serializes as its member
        /// name, so renaming a RefundStatusEnum member changes the JSON.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]

        public RefundStatusEnum State { get; set; }
        /// <summary>
        /// Номер карты. По этому полю выполняется поиск заявок.
        /// </summary>
        public string? CardNo { get; set; }

        /// <summary>
        /// Дата последнего изменения заявки касира (до подтерждения)
        /// </summary>
        public DateTime? LastManualOp { get; set; }

        /// <summary>
        /// Код заявки
        /// </summary>
        public string? RefundCode { get; set; }

        /// <summary>
        /// Nullable, unlike TerminalId, so a refund can exist without a closing terminal.
        /// </summary>
        public long? CloseOnTerminalId { get; set; }


        /// <summary>
        /// Id из внешней системы
        /// </summary>
        public string? ExternalId { get; set; }
    }
}
