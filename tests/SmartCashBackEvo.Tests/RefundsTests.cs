/*
 * Drives the refunds API over HTTP against terminals and refunds seeded directly through the
 * repository. The tests cover upload and its rejections, the list with filters and paging, reads
 * of a single refund and its history, the block and unblock state rules, and masking for a viewer
 * role. All tests in the class share one database, so each test uses its own terminal internal ids
 * and external ids.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using SmartCashBack.Common.Models;
using SmartCashBackCommon;

namespace SmartCashBackEvo.Tests;

public class RefundsTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public RefundsTests(AppFactory app) => _app = app;

    private Terminal AddTerminal(int internalId, string name)
    {
        // Terminal ids come from the database, so the row is read back by internal id to learn its
        // Id.
        _app.Repository.InsertTerminal(new Terminal { GroupId = 1, InternalId = internalId, Name = name });
        return _app.Repository.GetTerminalByInternalId(internalId)!;
    }

    private Refund AddRefund(Terminal terminal, string externalId, RefundStatusEnum state = RefundStatusEnum.Active,
        DateTime? at = null, decimal sum = 10m, string card = "", string text = "", string info = "")
    {
        // Every refund seeded here gets this same code string. The viewer test expects it masked
        // down to its last four characters.
        _app.Repository.InsertRefund(terminal.Id, info, text, at ?? new DateTime(2026, 1, 1, 12, 0, 0), sum, state, card, "1234 5678 9012 3456 7890", externalId);
        return _app.Repository.GetRefundByExternalId(externalId)!;
    }

    [Fact]
    public async Task Uploaded_refund_is_listed_shown_and_has_history()
    {
        var terminal = AddTerminal(501, "Upload till");
        var client = await _app.SignedIn("Admin");
        var at = new DateTime(2026, 3, 4, 10, 20, 30);

        var upload = await client.PostAsJsonAsync("api/Refunds/upload",
            new { terminalId = 501, dateTime = at, sum = 12.5m, externalId = "up-1", text = "receipt" });
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);

        var page = await client.GetFromJsonAsync<PagedResult<Refund>>("api/Refunds?id=" + _app.Repository.GetRefundByExternalId("up-1")!.Id);
        var refund = Assert.Single(page!.Items);
        Assert.Equal(("Upload till", RefundStatusEnum.Active, 12.5m, at), (refund.TerminalName, refund.State, refund.Sum, refund.DateTime));
        // Parsing the code back must give the terminal's internal id and the upload time.
        Assert.True(GenCode.TryParseRetCode(refund.RefundCode!, out var code));
        Assert.Equal((501, at), code);
        using (var des = TripleDES.Create())
        {
            // The code is made with the configured key, not the built-in one.
            des.Key = Convert.FromHexString(AppFactory.RefundCodeKey);
            // The code's digits, with spaces removed, are read as a 64-bit number and decrypted as
            // one 8-byte block. The top 17 bits of the result hold the internal id, so shifting
            // right by 47 gives 501.
            var plain = des.DecryptEcb(BitConverter.GetBytes(ulong.Parse(refund.RefundCode!.Replace(" ", ""))), PaddingMode.None);
            Assert.Equal(501ul, BitConverter.ToUInt64(plain) >> 47);
        }

        var shown = await client.GetFromJsonAsync<Refund>($"api/Refunds/{refund.Id}");
        Assert.Equal(refund.RefundCode, shown!.RefundCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/Refunds/999999")).StatusCode);

        var history = await client.GetFromJsonAsync<List<RefundOp>>($"api/Refunds/{refund.Id}/history");
        var op = Assert.Single(history!);
        Assert.Equal(("Upload till", terminal.Id), (op.TerminalName, op.TerminalId));
    }

    [Fact]
    public async Task Upload_refuses_a_repeated_external_id_an_unknown_terminal_and_a_missing_external_id()
    {
        AddTerminal(502, "Rules till");
        var client = await _app.SignedIn("Admin");
        var refund = new { terminalId = 502, dateTime = DateTime.Now, sum = 1m, externalId = "dup" };
        // The first upload succeeds. Sending the same body again is refused as a conflict on its
        // external id.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/Refunds/upload", refund)).StatusCode);

        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("api/Refunds/upload", refund)).StatusCode);
        // An internal id with no terminal and a body without externalId both give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/Refunds/upload",
            new { terminalId = 99999, dateTime = DateTime.Now, sum = 1m, externalId = "other" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/Refunds/upload",
            new { terminalId = 502, dateTime = DateTime.Now, sum = 1m })).StatusCode);
    }

    [Fact]
    public async Task Block_and_unblock_follow_the_state_rules_and_are_recorded()
    {
        var terminal = AddTerminal(503, "Block till");
        var client = await _app.SignedIn("RefundManager");
        var active = AddRefund(terminal, "b-active");
        var temp = AddRefund(terminal, "b-temp", RefundStatusEnum.TemporarilyBlocked);
        var temp2 = AddRefund(terminal, "b-temp2", RefundStatusEnum.TemporarilyBlocked);

        // Unblocking an active refund is refused. Blocking it moves it to Blocked, after which
        // neither block nor unblock is allowed.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"api/Refunds/{active.Id}/unblock", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"api/Refunds/{active.Id}/block", null)).StatusCode);
        Assert.Equal(RefundStatusEnum.Blocked, _app.Repository.GetRefundById(active.Id)!.State);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"api/Refunds/{active.Id}/block", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"api/Refunds/{active.Id}/unblock", null)).StatusCode);

        // From TemporarilyBlocked both actions are allowed: unblock returns the refund to Active
        // and block makes it Blocked.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"api/Refunds/{temp.Id}/unblock", null)).StatusCode);
        Assert.Equal(RefundStatusEnum.Active, _app.Repository.GetRefundById(temp.Id)!.State);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"api/Refunds/{temp2.Id}/block", null)).StatusCode);
        Assert.Equal(RefundStatusEnum.Blocked, _app.Repository.GetRefundById(temp2.Id)!.State);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("api/Refunds/999999/block", null)).StatusCode);

        // The history holds two operations, and the second one's comment carries the block
        // wording.
        var history = _app.Repository.GetRefundOperations(active.Id).Select(o => o.Comment).ToList();
        Assert.Equal(2, history.Count);
        Assert.Contains("заблокирован", history[1]);
    }

    [Fact]
    public async Task Filters_narrow_the_list_and_pages_split_it_newest_first()
    {
        var north = AddTerminal(504, "North station");
        var south = AddTerminal(505, "South station");
        var day = new DateTime(2025, 6, 1, 9, 0, 0);
        // Only f-1 has the card, text and info values and the sum 99.95, and only f-2 is
        // temporarily blocked, so each filter below can single one refund out.
        AddRefund(north, "f-1", at: day, sum: 99.95m, card: "4000111122223333", text: "coffee", info: "promo");
        AddRefund(north, "f-2", RefundStatusEnum.TemporarilyBlocked, day.AddHours(1));
        AddRefund(south, "f-3", at: day.AddDays(1));
        AddRefund(south, "f-4", at: day.AddDays(2));
        var client = await _app.SignedIn("Admin");

        async Task<List<string?>> Find(string query) =>
            (await client.GetFromJsonAsync<PagedResult<Refund>>("api/Refunds?" + query))!.Items.Select(r => r.ExternalId).ToList();

        // Other tests in this class may add refunds too, so the empty query only checks that f-4
        // is present.
        Assert.Contains("f-4", await Find(""));
        // The name, card, text and info filters match substrings. Results come newest first, so
        // f-2, an hour after f-1, is listed before it.
        Assert.Equal(new[] { "f-2", "f-1" }, await Find("terminalName=orth"));
        Assert.Equal(new[] { "f-1" }, await Find("sum=99.95"));
        Assert.Equal(new[] { "f-2", "f-1" }, await Find("date=2025-06-01"));
        Assert.Equal(new[] { "f-2" }, await Find("state=TemporarilyBlocked"));
        Assert.Equal(new[] { "f-1" }, await Find("cardNo=1122&text=ffe&info=rom"));
        // Filters combine: the South terminal on the day after the base day leaves only f-3.
        Assert.Equal(new[] { "f-3" }, await Find("terminalName=South&date=2025-06-02"));

        // The four station refunds, newest first, are f-4, f-3, f-2 and f-1. With page size 3,
        // page 2 holds only the fourth, f-1, while TotalCount still counts all four.
        var page = await client.GetFromJsonAsync<PagedResult<Refund>>("api/Refunds?terminalName=station&pageNumber=2&pageSize=3");
        Assert.Equal(4, page!.TotalCount);
        Assert.Equal("f-1", Assert.Single(page.Items).ExternalId);
    }

    [Fact]
    public async Task A_viewer_sees_codes_and_external_ids_masked()
    {
        var refund = AddRefund(AddTerminal(506, "Mask till"), "external-5678");
        var client = await _app.SignedIn("RefundViewer");

        var shown = await client.GetFromJsonAsync<Refund>($"api/Refunds/{refund.Id}");
        // The viewer sees 20 stars plus the code's last four characters. The external id
        // external-5678 has 13 characters, so it shows as 9 stars followed by 5678.
        Assert.Equal((new string('*', 20) + "7890", "*********5678"), (shown!.RefundCode, shown.ExternalId));
        var listed = Assert.Single((await client.GetFromJsonAsync<PagedResult<Refund>>($"api/Refunds?id={refund.Id}"))!.Items);
        Assert.Equal("*********5678", listed.ExternalId);
    }
}
