/*
 * Read-only queries for users, customer contacts, items, fields and saved filters. OnTimeItems
 * turns an item type into a table name and id column. GetPageByFilter loads a saved Filter through
 * Filters and joins its SQL text with a caller's extra condition into one WHERE clause.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Telrino.OnTime.DataLayer
{
    public class Users
    {
        public DataSet GetAllDataSet()
        {
            return Db.Fill("SELECT UserId, FirstName, LastName, Email FROM Users");
        }
    }

    public class CustomerContact
    {
        public string Email { get; set; }
    }

    public class CustomerContacts
    {
        public CustomerContact GetByCustomerContactId(int customerContactId, bool includeDetails)
        {
            var row = Db.FirstRow("SELECT Email FROM CustomerContacts WHERE CustomerContactId = @p0", customerContactId);
            // Null when no contact has that id.
            return row == null ? null : new CustomerContact { Email = row["Email"] as string };
        }
    }

    public class OnTimeItem
    {
        public Items.ItemTypes ItemType { get; set; }

        /// <summary>
        /// The item's row, read for tokens and mail bodies.
        /// </summary>
        public DataRow Row { get; set; }
    }

    /// <summary>
    /// The items of one type: table ItemType + "s", id column ItemType + "Id".
    /// </summary>
    public class OnTimeItems
    {
        readonly Items.ItemTypes _itemType;

        OnTimeItems(Items.ItemTypes itemType)
        {
            _itemType = itemType;
        }

        public static OnTimeItems GetOnTimeItems(Items.ItemTypes itemType)
        {
            return new OnTimeItems(itemType);
        }

        /// <summary>
        /// For Defect, Table is "Defects" and IdColumn is "Defects.DefectId".
        /// </summary>
        string Table => _itemType + "s";

        string IdColumn => Table + "." + _itemType + "Id";

        /// <summary>
        /// The LEFT JOIN keeps items with no matching user. Their AssignedToName is NULL, because
        /// || with a NULL operand yields NULL in PostgreSQL.
        /// </summary>
        string SelectWithNames => "SELECT " + Table + ".*, Users.FirstName || ' ' || Users.LastName AS AssignedToName FROM "
                                  + Table + " LEFT JOIN Users ON Users.UserId = " + Table + ".AssignedToId";

        public OnTimeItem GetByItemId(int itemId)
        {
            // Only the id is a parameter; the table name comes from the enum and is concatenated
            // into the SQL.
            var row = Db.FirstRow("SELECT * FROM " + Table + " WHERE " + IdColumn + " = @p0", itemId);
            return row == null ? null : new OnTimeItem { ItemType = _itemType, Row = row };
        }

        public DataSet GetByItemIdWithNames(int itemId)
        {
            return Db.Fill(SelectWithNames + " WHERE " + IdColumn + " = @p0", itemId);
        }

        /// <summary>
        /// The items that match saved filter filterId and sqlFilter (columns behind the table's name);
        /// null when the saved filter does not exist.
        /// </summary>
        public DataSet GetPageByFilter(int userId, int filterId, string sqlFilter)
        {
            var savedFilter = new Filters().GetByFilterId(filterId);
            if (savedFilter == null)
                return null;
            // Starting from "true" lets each non-empty condition be appended with AND. Example:
            // criteria Status = Open and sqlFilter "Priority > 2" give "true AND (Defects.Status =
            // 'Open') AND (Priority > 2)"; with neither, every row is returned.
            var where = "true";
            foreach (var condition in new[] { savedFilter.GetSqlFilterString(Table + "."), sqlFilter })
            {
                if (!string.IsNullOrEmpty(condition))
                    where += " AND (" + condition + ")";
            }
            // The WHERE text is passed as it stands, with no parameters.
            return Db.Fill(SelectWithNames + " WHERE " + where + " ORDER BY " + IdColumn);
        }
    }

    public class Fields
    {
        public DataSet GetByItemType(Items.ItemTypes itemType)
        {
            // Label and ColumnName pairs, which NotificationServices.ReplaceFields uses to fill
            // [Label] placeholders.
            return Db.Fill("SELECT Label, ColumnName FROM Fields WHERE ItemType = @p0", (int)itemType);
        }
    }

    public class Filter
    {
        /// <summary>
        /// Rows with ColumnName, Operator and Value, filled by Filters.GetByFilterId.
        /// </summary>
        internal DataTable Criteria { get; set; }

        /// <summary>
        /// The criteria joined with AND, each column behind prefix and each value that is not a
        /// number quoted: valid both as SQL and as a DataView RowFilter.
        /// </summary>
        public string GetSqlFilterString(string prefix = "")
        {
            var conditions = new List<string>();
            foreach (DataRow row in Criteria.Rows)
            {
                var value = row["Value"].ToString();
                decimal number;
                // Parsing uses the invariant culture and allows only a sign and a decimal point.
                // So "3" and "-2.5" stay bare, while "2,5", "1e3" and "Open" are quoted, and
                // "O'Brien" becomes 'O''Brien'.
                if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                    value = "'" + value.Replace("'", "''") + "'";
                conditions.Add(prefix + row["ColumnName"] + " " + row["Operator"] + " " + value);
            }
            // With no criteria the result is an empty string, which GetPageByFilter skips.
            return string.Join(" AND ", conditions);
        }
    }

    public class Filters
    {
        public Filter GetByFilterId(int filterId)
        {
            // A filter that exists but has no criteria yields an empty table, not null.
            if (Db.FirstRow("SELECT FilterId FROM Filters WHERE FilterId = @p0", filterId) == null)
                return null;
            var criteria = Db.Fill("SELECT ColumnName, Operator, Value FROM FilterCriteria WHERE FilterId = @p0 ORDER BY FilterCriteriaId", filterId);
            return new Filter { Criteria = criteria.Tables[0] };
        }
    }
}
