/*
 * Lists, shows, blocks, unblocks and uploads refunds through the repository. Read endpoints mask
 * refund codes and external ids for any caller not in the Admin role, leaving only the last four
 * characters, and they change the loaded objects before returning them. Block and unblock load the
 * refund first and allow the repository call only from certain current states, and otherwise
 * return 404 or 400. Upload is admin-only. It rejects a duplicate ExternalId, finds the terminal
 * by its internal id, creates a refund code from that id and the refund date, and inserts the
 * refund as Active.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SmartCashBack.Common.Abstractions;
using SmartCashBack.Common.Models;
using SmartCashBackCommon;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SmartCashBackEvo.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize] // Требуем авторизации для всех действий по умолчанию
    public class RefundsController : ControllerBase
    {
        private readonly IDatabaseRepository _databaseRepository;

        public RefundsController(IDatabaseRepository databaseRepository)
        {
            _databaseRepository = databaseRepository;
        }

        /// <summary>
        /// The last four characters are kept and the rest become stars. For example "ABCDEFGH"
        /// becomes "****EFGH" and "ABC" becomes "***". A null or empty input is returned unchanged.
        /// </summary>
        private string MaskRefundCode(string refundCode)
        {
            if (string.IsNullOrEmpty(refundCode))
                return refundCode;

            if (refundCode.Length <= 4)
                return new string('*', refundCode.Length);

            return new string('*', refundCode.Length - 4) + refundCode.Substring(refundCode.Length - 4);
        }

        /// <summary>
        /// External ids follow the same last-four rule as refund codes. For example "EXT-12345"
        /// becomes "*****2345".
        /// </summary>
        private string MaskExternalId(string externalId)
        {
            if (string.IsNullOrEmpty(externalId))
                return externalId;

            if (externalId.Length <= 4)
                return new string('*', externalId.Length);

            return new string('*', externalId.Length - 4) + externalId.Substring(externalId.Length - 4);
        }

        [HttpGet]
        [Authorize(Roles = "Admin,RefundManager,RefundViewer")]
        public PagedResult<Refund> GetRefunds(
            [FromQuery] long? id,
            [FromQuery] string terminalName,
            [FromQuery] string sum,
            [FromQuery] DateTime? date,
            [FromQuery] string state,
            [FromQuery] string cardNo,
            [FromQuery] string text,
            [FromQuery] string info,
            [FromQuery] int pageNumber = 1,
            [FromQuery] int pageSize = 50)
        {
            // All filters, including sum and state as raw strings, go straight to the repository.
            // pageNumber and pageSize default to 1 and 50 and are not range-checked here.
            var result = _databaseRepository.GetRefunds(id, terminalName, sum, date, state, cardNo, text, info, pageNumber, pageSize);

            // Маскируем коды и внешние ID для всех, кроме администраторов
            if (!User.IsInRole("Admin"))
            {
                // Masking changes the items of the paged result in place, after paging and before
                // serialization. Totals and other page data stay unchanged.
                foreach (var refund in result.Items)
                {
                    if (refund.RefundCode != null)
                        refund.RefundCode = MaskRefundCode(refund.RefundCode);

                    if (refund.ExternalId != null)
                        refund.ExternalId = MaskExternalId(refund.ExternalId);
                }
            }

            return result;
        }

        [HttpGet("{refundId}")]
        [Authorize(Roles = "Admin,RefundManager,RefundViewer")]
        public ActionResult<Refund> GetRefundDetails(long refundId)
        {
            var refund = _databaseRepository.GetRefundById(refundId);
            if (refund == null)
                return NotFound();

            // Admins get raw values, while RefundManager and RefundViewer get masked codes and ids
            // for the same record.
            if (!User.IsInRole("Admin"))
            {
                if (refund.RefundCode != null)
                    refund.RefundCode = MaskRefundCode(refund.RefundCode);

                if (refund.ExternalId != null)
                    refund.ExternalId = MaskExternalId(refund.ExternalId);
            }

            return refund;
        }

        /// <summary>
        /// The operations are returned as the repository gives them. An unknown refundId is not
        /// turned into a 404 here.
        /// </summary>
        [HttpGet("{refundId}/history")]
        [Authorize(Roles = "Admin,RefundManager,RefundViewer")]
        public IEnumerable<RefundOp> GetRefundHistory(long refundId)
            => _databaseRepository.GetRefundOperations(refundId);

        [HttpPost("{refundId}/block")]
        [Authorize(Roles = "Admin,RefundManager")]
        public IActionResult BlockRefund(long refundId)
        {
            var refund = _databaseRepository.GetRefundById(refundId);
            if (refund == null)
                return NotFound("Возврат не найден.");

            // Blocking is allowed from Active or TemporarilyBlocked. Any other state gives 400
            // without a repository call.
            if (refund.State != RefundStatusEnum.Active && refund.State != RefundStatusEnum.TemporarilyBlocked)
                return BadRequest("Возврат можно заблокировать только в статусе 'Возможен' или 'Временно заблокирован'.");

            _databaseRepository.BlockRefund(refundId);
            return Ok();
        }

        [HttpPost("{refundId}/unblock")]
        [Authorize(Roles = "Admin,RefundManager")]
        public IActionResult UnblockRefund(long refundId)
        {
            var refund = _databaseRepository.GetRefundById(refundId);
            if (refund == null)
                return NotFound("Возврат не найден.");

            // Only TemporarilyBlocked refunds can be unblocked, so an Active refund sent here also
            // gets 400.
            if (refund.State != RefundStatusEnum.TemporarilyBlocked)
                return BadRequest("Разблокировать можно только временно заблокированный возврат.");

            _databaseRepository.UnblockRefund(refundId);
            return Ok();
        }

        [HttpPost("upload")]
        [Authorize(Roles = "Admin")]
        public IActionResult UploadRefund([FromBody] UploadRefundDto dto)
        {
            // The duplicate check runs first, so an existing ExternalId returns 409 even if the
            // terminal is also unknown.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Check if ExternalId already exists
            var existing = _databaseRepository.GetRefundByExternalId(dto.ExternalId);
            if (existing != null)
                return Conflict("Refund with this ExternalId already exists.");

            // Get terminal by InternalId
            var terminal = _databaseRepository.GetTerminalByInternalId((int)dto.TerminalId);
            // The terminal is found by its internal id, taken from dto.TerminalId cast to int. The
            // refund is then stored with terminal.Id, which is a different identifier, and
            // terminal.InternalId also feeds the code generator.
            if (terminal == null)
                return BadRequest("Terminal not found.");

            // Generate RefundCode
            string refundCode = GenCode.GenerateRetCode(terminal.InternalId, dto.DateTime);

            // Create refund
            _databaseRepository.InsertRefund(
                terminalId: terminal.Id,
                info: dto.Info ?? string.Empty,
                text: dto.Text ?? string.Empty,
                refundDate: dto.DateTime,
                sum: dto.Sum,
                state: RefundStatusEnum.Active,
                cardNo: string.Empty,
                code: refundCode,
                externalId: dto.ExternalId
            );

            // The refund is stored with an empty card number, Active state and null Info or Text
            // turned into empty strings. The response is a bare 200, so the generated refund code
            // is not returned.
            return Ok();
        }
    }
}
