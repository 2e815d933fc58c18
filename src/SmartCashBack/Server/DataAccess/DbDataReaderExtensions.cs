/*
 * Extension that checks whether a data reader's current result set has a named column, ignoring
 * letter case.
 */
using System.Data.Common;

namespace SmartCashBack.Server.DataAccess;

public static class DbDataReaderExtensions
{
    public static bool HasColumn(this DbDataReader reader, string columnName)
    {
        for (int i = 0; i < reader.FieldCount; i++)
        {
            // Ordinal case-insensitive compare, so "id" matches a column named "Id".
            if (reader.GetName(i).Equals(columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
