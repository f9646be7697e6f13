/*
 * Records actions in the action_journal table. The factory gives out a journal bound to the
 * caller's connection. AppendAffectedItem collects name/value pairs, and PostEntry inserts one row
 * with those pairs flattened into a single text column, then empties the collection. Every item
 * appended since the last successful post goes into the next row.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zalneza.Common.Utils;

namespace Zalneza.Common.Database
{
    public interface IActionJournal
    {
        void AppendAffectedItem(string name, object value, DbType type);
        void PostEntry(string action, string message);
    }

    public class ActionJournalFactory
    {
        private static readonly ActionJournalFactory instance = new ActionJournalFactory();

        public static ActionJournalFactory DefaultInstance()
        {
            return instance;
        }

        public IActionJournal AcquireActionJournal(string name, IDbConnection connection)
        {
            // The name is not used; each call returns a new journal over the given connection.
            return new ActionJournal(connection);
        }
    }

    /// <summary>
    /// Writes each entry, with the items it affected, to the action_journal table.
    /// </summary>
    public class ActionJournal : IActionJournal
    {
        private readonly IDbConnection connection;
        private readonly Dictionary<string, object> affectedItems = new Dictionary<string, object>();

        public ActionJournal(IDbConnection connection)
        {
            this.connection = connection;
        }

        public void AppendAffectedItem(string name, object value, DbType type)
        {
            // The DbType is not stored. A repeated name overwrites the earlier value, so each name
            // appears once per entry.
            affectedItems[name] = value;
        }

        public void PostEntry(string action, string message)
        {
            using (IDbCommand command = connection.CreateCommand()) {
                command.CommandType = CommandType.Text;
                command.CommandText = "INSERT INTO action_journal (action, message, affected_items) VALUES (@Action, @Message, @Affected)";
                command.AttachParam("Action", action, DbType.String);
                command.AttachParam("Message", message, DbType.String);
                // For example, items id=5 and plan=gold give "id=5; plan=gold", in the
                // dictionary's enumeration order. With no items, the string is empty.
                command.AttachParam("Affected", string.Join("; ", affectedItems.Select(i => i.Key + "=" + i.Value)), DbType.String);
                command.ExecuteNonQuery();
            }
            // The items are cleared only after the insert; if ExecuteNonQuery throws, they remain
            // for the next PostEntry.
            affectedItems.Clear();
        }
    }
}
