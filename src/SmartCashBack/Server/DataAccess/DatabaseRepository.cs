/*
 * Stores groups, terminals, refunds with their history, and one mail-settings row in SQLite; most
 * public methods build a single SQL text and hand it to Query, Execute or Scalar. Those three open
 * a fresh connection for each call, bind parameters through CreateCommand and dispose the
 * connection on return, so no connection or transaction spans two calls. CreateCommand writes
 * DateTime as DateFormat text and enums as integers, and Query reads them back the same way, so
 * the two must stay in step. Every refund insert, block or unblock also appends a history row
 * through AddOperation.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SmartCashBack.Common.Abstractions;
using SmartCashBack.Common.Models;
using SmartCashBackCommon;

namespace SmartCashBack.Server.DataAccess;

/// <summary>
/// IDatabaseRepository over a SQLite file with plain ADO.NET. Values go in as parameters named after
/// the properties of the object handed in; rows come out by column name, so a query that joins the
/// terminal's name fills TerminalName and others leave it null.
/// </summary>
public class DatabaseRepository : IDatabaseRepository
{
    /// <summary>
    /// The one text form for dates in both directions; it is fixed-width and year first, so
    /// SQLite's text comparison orders stored dates in time, which the day range in GetRefunds and
    /// the session expiration check rely on.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// LEFT JOIN keeps refunds whose terminal row is gone; their TerminalName comes back null, and
    /// a terminalName filter leaves them out because LIKE on NULL is not true.
    /// </summary>
    private const string RefundFrom = "FROM Refunds r LEFT JOIN Terminals t ON t.Id = r.TerminalId";

    /// <summary>
    /// Only the string is kept; each call opens and disposes its own connection from it.
    /// </summary>
    private readonly string _connectionString;

    public DatabaseRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Creates the tables of Schema.sql, shipped inside this assembly, where they are missing.
    /// </summary>
    public void CreateSchema()
    {
        // The whole script runs as one command text, so all of its statements go through a single
        // Execute.
        using var stream = typeof(DatabaseRepository).Assembly.GetManifestResourceStream("SmartCashBack.Schema.sql")!;
        Execute(new StreamReader(stream).ReadToEnd());
    }

    public IEnumerable<Group> GetGroups() => Query<Group>("SELECT * FROM Groups ORDER BY Id");

    /// <summary>
    /// Both statements run in one command on one connection, so last_insert_rowid() returns this
    /// insert's id; ExecuteScalar yields it as a long, which is narrowed to int.
    /// </summary>
    public void InsertGroup(Group group) =>
        group.Id = Convert.ToInt32(Scalar("INSERT INTO Groups (Name) VALUES (@Name); SELECT last_insert_rowid();", group));

    public void UpdateGroup(Group group) => Execute("UPDATE Groups SET Name = @Name WHERE Id = @Id", group);

    public void DeleteGroup(int groupId) => Execute("DELETE FROM Groups WHERE Id = @groupId", new { groupId });

    public IEnumerable<Terminal> GetTerminalsByGroupId(int groupId) =>
        Query<Terminal>("SELECT * FROM Terminals WHERE GroupId = @groupId ORDER BY Id", new { groupId });

    public Terminal? GetTerminalById(long terminalId) =>
        Query<Terminal>("SELECT * FROM Terminals WHERE Id = @terminalId", new { terminalId }).FirstOrDefault();

    public Terminal? GetTerminalByInternalId(int internalId) =>
        Query<Terminal>("SELECT * FROM Terminals WHERE InternalId = @internalId", new { internalId }).FirstOrDefault();

    /// <summary>
    /// A null key binds as DBNull, and SessionKey = NULL is never true, so a null key returns null.
    /// DateTime.Now goes in as local-time DateFormat text and is compared with the stored
    /// expiration as text.
    /// </summary>
    public Terminal? GetTerminalBySessionKey(string? sessionKey) =>
        Query<Terminal>(
            "SELECT * FROM Terminals WHERE SessionKey = @sessionKey AND (SessionKeyExpiration IS NULL OR SessionKeyExpiration > @now)",
            new { sessionKey, now = DateTime.Now }).FirstOrDefault();

    /// <summary>
    /// The terminal's own property names bind the parameters; Id is neither inserted nor read back,
    /// so terminal.Id keeps the value it had.
    /// </summary>
    public void InsertTerminal(Terminal terminal) =>
        Execute("INSERT INTO Terminals (GroupId, InternalId, Name, Info, Blocked, TimeZone, SessionKey, SessionKeyExpiration, ApiKey) " +
            "VALUES (@GroupId, @InternalId, @Name, @Info, @Blocked, @TimeZone, @SessionKey, @SessionKeyExpiration, @ApiKey)", terminal);

    public void UpdateTerminal(Terminal terminal) =>
        Execute("UPDATE Terminals SET GroupId = @GroupId, InternalId = @InternalId, Name = @Name, Info = @Info, Blocked = @Blocked, " +
            "TimeZone = @TimeZone, SessionKey = @SessionKey, SessionKeyExpiration = @SessionKeyExpiration, ApiKey = @ApiKey WHERE Id = @Id", terminal);

    public void DeleteTerminal(long terminalId) => Execute("DELETE FROM Terminals WHERE Id = @terminalId", new { terminalId });

    /// <summary>
    /// Each filter that is given narrows the list: terminalName, cardNo, text and info match a part of
    /// the field, date matches its calendar day, state a RefundStatusEnum member name. Newest first.
    /// </summary>
    public PagedResult<Refund> GetRefunds(long? id, string? terminalName, string? sum, DateTime? date, string? state,
        string? cardNo, string? text, string? info, int pageNumber, int pageSize)
    {
        // Each entry pairs "was this filter supplied" with its SQL; an empty string counts as not
        // supplied, and only supplied entries are joined with AND.
        var filters = new (bool Given, string Sql)[]
        {
            (id != null, "r.Id = @id"),
            (!string.IsNullOrEmpty(terminalName), "t.Name LIKE '%' || @terminalName || '%'"),
            (!string.IsNullOrEmpty(sum), "r.Sum = @sum"),
            (date != null, "r.DateTime >= @dayStart AND r.DateTime < @dayEnd"),
            (!string.IsNullOrEmpty(state), "r.State = @state"),
            (!string.IsNullOrEmpty(cardNo), "r.CardNo LIKE '%' || @cardNo || '%'"),
            (!string.IsNullOrEmpty(text), "r.Text LIKE '%' || @text || '%'"),
            (!string.IsNullOrEmpty(info), "r.Info LIKE '%' || @info || '%'"),
        };
        var where = string.Join(" AND ", filters.Where(f => f.Given).Select(f => f.Sql));
        // With no filters there is no WHERE at all; the same text serves the page query and the
        // count, so both see the same rows.
        var from = where.Length == 0 ? RefundFrom : $"{RefundFrom} WHERE {where}";
        // Every value is bound even for filters left out, and the SQL simply doesn't use those.
        // sum parses with the invariant culture, so "12.50" is read as 12.50 and text that is not
        // a number throws FormatException. A state naming no member becomes -1, which no member
        // has, so the list comes back empty. Any time on day D gives the range D 00:00:00 up to,
        // but not including, D+1 00:00:00. Page 3 with a size of 20 gives an offset of (3 - 1) *
        // 20 = 40.
        var args = new
        {
            id, terminalName, cardNo, text, info,
            sum = string.IsNullOrEmpty(sum) ? (decimal?)null : decimal.Parse(sum, CultureInfo.InvariantCulture),
            dayStart = date?.Date,
            dayEnd = date?.Date.AddDays(1),
            state = Enum.TryParse<RefundStatusEnum>(state, out var status) ? (int)status : -1,
            pageSize,
            offset = (pageNumber - 1) * pageSize
        };

        // Items and TotalCount come from two separate queries on two connections; ordering by
        // DateTime and then Id keeps pages stable when times tie.
        return new PagedResult<Refund>
        {
            Items = Query<Refund>($"SELECT r.*, t.Name AS TerminalName {from} ORDER BY r.DateTime DESC, r.Id DESC LIMIT @pageSize OFFSET @offset", args),
            TotalCount = Convert.ToInt32(Scalar($"SELECT COUNT(*) {from}", args)),
            PageNumber = pageNumber,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// Uses the same join as the list, so TerminalName is filled; when no row matches, the result
    /// is null.
    /// </summary>
    public Refund? GetRefundById(long refundId) =>
        Query<Refund>($"SELECT r.*, t.Name AS TerminalName {RefundFrom} WHERE r.Id = @refundId", new { refundId }).FirstOrDefault();

    public Refund? GetRefundByExternalId(string externalId) =>
        Query<Refund>($"SELECT r.*, t.Name AS TerminalName {RefundFrom} WHERE r.ExternalId = @externalId", new { externalId }).FirstOrDefault();

    /// <summary>
    /// Returns the history oldest first, with ties broken by Id; the LEFT JOIN keeps operations
    /// whose terminal is gone.
    /// </summary>
    public IEnumerable<RefundOp> GetRefundOperations(long refundId) =>
        Query<RefundOp>("SELECT o.*, t.Name AS TerminalName FROM RefundOps o LEFT JOIN Terminals t ON t.Id = o.TerminalId " +
            "WHERE o.RefundId = @refundId ORDER BY o.DataTime, o.Id", new { refundId });

    public void InsertRefund(long terminalId, string info, string text, DateTime refundDate, decimal sum,
        RefundStatusEnum state, string cardNo, string code, string externalId)
    {
        // CreateCommand binds state as its integer and refundDate as DateFormat text.
        var refundId = Scalar("INSERT INTO Refunds (TerminalId, Info, Text, DateTime, Sum, State, CardNo, RefundCode, ExternalId) " +
            "VALUES (@terminalId, @info, @text, @refundDate, @sum, @state, @cardNo, @code, @externalId); SELECT last_insert_rowid();",
            new { terminalId, info, text, refundDate, sum, state, cardNo, code, externalId });
        // The history row is written with the new id on a separate connection, after the insert
        // has finished.
        AddOperation(Convert.ToInt64(refundId), "Возврат загружен");
    }

    /// <summary>
    /// Neither method checks the current state, so each call rewrites it and logs another history
    /// row.
    /// </summary>
    public void BlockRefund(long refundId) => SetState(refundId, RefundStatusEnum.Blocked, "Возврат заблокирован");

    public void UnblockRefund(long refundId) => SetState(refundId, RefundStatusEnum.Active, "Возврат разблокирован");

    /// <summary>
    /// Reads only row Id 1, the row that SaveEmailSettings writes; with no such row the result is
    /// null.
    /// </summary>
    public EmailSettings? GetEmailSettings() => Query<EmailSettings>("SELECT * FROM EmailSettings WHERE Id = 1").FirstOrDefault();

    /// <summary>
    /// The whole row is written every time, so a property left null is stored as NULL.
    /// </summary>
    public void SaveEmailSettings(EmailSettings settings) =>
        Execute("INSERT OR REPLACE INTO EmailSettings (Id, SmtpServer, SmtpPort, EnableSsl, SmtpUsername, SmtpPassword, FromEmail) " +
            "VALUES (1, @SmtpServer, @SmtpPort, @EnableSsl, @SmtpUsername, @SmtpPassword, @FromEmail)", settings);

    private void SetState(long refundId, RefundStatusEnum state, string comment)
    {
        // For an id with no refund this updates nothing, and AddOperation then inserts nothing,
        // because its SELECT finds no row.
        Execute("UPDATE Refunds SET State = @state WHERE Id = @refundId", new { refundId, state });
        AddOperation(refundId, comment);
    }

    /// <summary>
    /// Records in the refund's history what was done, on the refund's own terminal.
    /// </summary>
    private void AddOperation(long refundId, string comment) =>
        Execute("INSERT INTO RefundOps (RefundId, DataTime, TerminalId, Comment) SELECT Id, @now, TerminalId, @comment FROM Refunds WHERE Id = @refundId",
            new { refundId, now = DateTime.Now, comment });

    /// <summary>
    /// Reads each row into a new T, matching properties to columns by name; properties without a
    /// column, and NULL values, keep T's defaults. Values are converted by the property's type:
    /// integers become enums, DateFormat text becomes DateTime (other text throws FormatException),
    /// and the rest go through Convert.ChangeType, so a long Id column fills an int property.
    /// </summary>
    private List<T> Query<T>(string sql, object? args = null) where T : new()
    {
        using var connection = Open();
        using var command = CreateCommand(connection, sql, args);
        using var reader = command.ExecuteReader();
        // The matching properties are worked out once from the reader's columns, before any row is
        // read.
        var properties = typeof(T).GetProperties().Where(p => reader.HasColumn(p.Name)).ToList();
        var items = new List<T>();
        while (reader.Read())
        {
            var item = new T();
            foreach (var property in properties)
            {
                var value = reader[property.Name];
                if (value is DBNull)
                    continue;
                // Unwraps Nullable<> so that a DateTime? or an enum? property is converted like
                // its plain type.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(item, type.IsEnum ? Enum.ToObject(type, value)
                    : type == typeof(DateTime) ? DateTime.ParseExact((string)value, DateFormat, CultureInfo.InvariantCulture)
                    : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
            items.Add(item);
        }
        return items;
    }

    private void Execute(string sql, object? args = null)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, sql, args);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first column of the first row, or null when no row comes back.
    /// </summary>
    private object? Scalar(string sql, object? args)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, sql, args);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// The caller owns the open connection that is returned and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, object? args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Adds one @Name parameter per public property of args, and none when args is null. The
        // conversions mirror Query: null becomes DBNull, DateTime becomes DateFormat text, and any
        // enum becomes its int.
        foreach (var property in args?.GetType().GetProperties() ?? [])
        {
            command.Parameters.AddWithValue("@" + property.Name, property.GetValue(args) switch
            {
                null => DBNull.Value,
                DateTime dateTime => dateTime.ToString(DateFormat, CultureInfo.InvariantCulture),
                Enum status => Convert.ToInt32(status),
                var value => value
            });
        }
        return command;
    }
}
