/*
 * Provides CRUD endpoints for groups and terminals to Admin and TerminalManager roles, and passes
 * each call to the repository. Terminal creation takes a separate request type without a key, so
 * the controller always creates the API key itself. Key regeneration loads the terminal, replaces
 * its key, writes the whole entity back and returns the new key. Update endpoints take the
 * complete Group or Terminal from the body and pass it on as received.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using SmartCashBack.Common.Models;
using SmartCashBack.Common.Abstractions;
using SmartCashBackEvo.Models;
using System;
using System.Collections.Generic;

namespace SmartCashBackEvo.Controllers
{
    /// <summary>
    /// This input for InsertTerminal has no Id or ApiKey, so both are left to the server. Blocked
    /// is nullable and copied as is, and TimeZone is an int that is not range-checked here.
    /// </summary>
    public class CreateTerminalRequest
    {
        public int GroupId { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public int? Blocked { get; set; }
        public int TimeZone { get; set; }
    }

    [ApiController]
    [Route("api/[controller]")]
    [Authorize(Roles = "Admin,TerminalManager")]
    public class ManagementController : ControllerBase
    {
        private readonly IDatabaseRepository _databaseRepository;
        private readonly UserManager<ApplicationUser> _userManager;

        public ManagementController(IDatabaseRepository databaseRepository, UserManager<ApplicationUser> userManager)
        {
            _databaseRepository = databaseRepository;
            _userManager = userManager;
        }

        // Методы для управления группами
        [HttpGet("groups")]
        public IEnumerable<Group> GetGroups()
            => _databaseRepository.GetGroups();

        [HttpPost("groups")]
        public ActionResult<Group> InsertGroup([FromBody] Group group)
        {
            _databaseRepository.InsertGroup(group);
            // group.Id is read after InsertGroup, so the Location header and route value use
            // whatever Id the object holds once the repository returns. The route points at
            // GetGroups, which takes no id.
            return CreatedAtAction(nameof(GetGroups), new { id = group.Id }, group);
        }

        /// <summary>
        /// Void actions answer 200 with an empty body. Whether a missing group or terminal is
        /// noticed depends only on the repository.
        /// </summary>
        [HttpPut("groups")]
        public void UpdateGroup([FromBody] Group group)
            => _databaseRepository.UpdateGroup(group);

        [HttpDelete("groups/{groupId}")]
        public void DeleteGroup(int groupId)
            => _databaseRepository.DeleteGroup(groupId);

        // Методы для управления терминалами
        [HttpGet("terminals/{groupId}")]
        [Authorize(Roles = "Admin,TerminalManager")]
        public IEnumerable<Terminal> GetTerminals(int groupId)
            => _databaseRepository.GetTerminalsByGroupId(groupId);

        /// <summary>
        /// The action-level roles repeat the class-level ones. Both attributes must pass, so the
        /// allowed set stays Admin or TerminalManager.
        /// </summary>
        [HttpPost("terminals")]
        [Authorize(Roles = "Admin,TerminalManager")]
        public void InsertTerminal([FromBody] CreateTerminalRequest request)
        {
            // Fields are copied one by one from the request. The new terminal gets a fresh key and
            // is inserted without being returned, so the caller must call GenerateNewApiKey to
            // learn a key.
            var terminal = new Terminal
            {
                GroupId = request.GroupId,
                Name = request.Name,
                Info = request.Info,
                Blocked = request.Blocked,
                TimeZone = request.TimeZone,
                ApiKey = GenerateApiKey() // Генерация API-ключа
            };
            _databaseRepository.InsertTerminal(terminal);
        }

        /// <summary>
        /// The body is a full Terminal including ApiKey, so the key sent by the client is passed to
        /// the repository as it is.
        /// </summary>
        [HttpPut("terminals")]
        [Authorize(Roles = "Admin,TerminalManager")]
        public void UpdateTerminal([FromBody] Terminal terminal)
            => _databaseRepository.UpdateTerminal(terminal);

        [HttpDelete("terminals/{terminalId}")]
        [Authorize(Roles = "Admin,TerminalManager")]
        public void DeleteTerminal(long terminalId)
            => _databaseRepository.DeleteTerminal(terminalId);

        [HttpPost("terminals/{terminalId}/generate-apikey")]
        [Authorize(Roles = "Admin,TerminalManager")]
        public IActionResult GenerateNewApiKey(long terminalId)
        {
            // An unknown terminal id returns 404 before any key is created.
            var terminal = _databaseRepository.GetTerminalById(terminalId);
            if (terminal == null)
                return NotFound();

            // The old key is overwritten by the full-entity update below. The new key leaves the
            // server only in this response.
            terminal.ApiKey = GenerateApiKey();
            _databaseRepository.UpdateTerminal(terminal);
            return Ok(new { ApiKey = terminal.ApiKey });
        }

        private static string GenerateApiKey()
        {
            // The N format gives 32 hex digits with no hyphens or braces, taken from a new random
            // Guid on each call.
            return Guid.NewGuid().ToString("N");
        }
    }
}
