/*
 * Input model for uploading a refund, where data-annotation attributes mark terminal, time, sum
 * and external id as required.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security.Policy;

namespace SmartCashBack.Common.Models
{
    public class UploadRefundDto
    {
        [Required]
        public long TerminalId { get; set; }

        public string? Info { get; set; }

        public string? Text { get; set; }

        [Required]
        public DateTime DateTime { get; set; }

        [Required]
        public decimal Sum { get; set; }

        /// <summary>
        /// Initialised empty so this non-nullable string is never null before binding.
        /// </summary>
        [Required]
        public string ExternalId { get; set; } = string.Empty;
    }
}
