/*
 * Plain data model for a card, holding its state, PIN data and group link.
 */
using SmartCashBackCommon;

namespace SmartCashBack.Common.Models
{
    public class Card
    {
        public int Id { get; set; }
        public string CardNo { get; set; }
        public string? Info { get; set; }
        public CardStateEnum State { get; set; }
        /// <summary>
        /// Nullable, so a card can exist with no PIN set.
        /// </summary>
        public int? Pin { get; set; }
        public int PinTryCount { get; set; }

        public int GroupId { get; set; }
    }
}
