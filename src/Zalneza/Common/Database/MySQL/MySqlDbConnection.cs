/*
 * Wraps a MySqlConnector connection behind IDbConnection so that every command it creates is a
 * ProcedureCommand. Before each execute, that command turns text values of Boolean parameters into
 * bits. For stored procedures, it also adds NULL for every IN parameter the caller did not attach,
 * learning the procedure's parameter names through ProcedureParameters. That lookup runs on a
 * separate connection, and its result is cached by procedure name in a static dictionary shared by
 * all instances.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySqlConnector;

namespace Zalneza.Common.Database.MySQL
{
    /// <summary>
    /// A MySQL (MariaDB) connection whose stored-procedure commands send NULL for each procedure
    /// parameter the caller did not attach, as SQL Server procedures default them, and Boolean
    /// parameters given as text as bits.
    /// </summary>
    public sealed class MySqlDbConnection : IDbConnection
    {
        /// <summary>
        /// Keyed case-insensitively by procedure name. An entry stays for the life of the process
        /// and is never refreshed.
        /// </summary>
        private static readonly Dictionary<string, string[]> procedureParameters = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly MySqlConnection connection;
        /// <summary>
        /// Kept so that ProcedureParameters can open a second connection with the same settings,
        /// leaving the caller's connection free to run the command itself.
        /// </summary>
        private readonly string connectionString;

        public MySqlDbConnection(string connectionString)
        {
            this.connectionString = connectionString;
            connection = new MySqlConnection(connectionString);
        }

        public string ConnectionString { get { return connection.ConnectionString; } set { connection.ConnectionString = value; } }
        public int ConnectionTimeout { get { return connection.ConnectionTimeout; } }
        public string Database { get { return connection.Database; } }
        public ConnectionState State { get { return connection.State; } }
        public IDbTransaction BeginTransaction() { return connection.BeginTransaction(); }
        public IDbTransaction BeginTransaction(IsolationLevel il) { return connection.BeginTransaction(il); }
        public void ChangeDatabase(string databaseName) { connection.ChangeDatabase(databaseName); }
        public void Close() { connection.Close(); }
        public void Open() { connection.Open(); }
        public void Dispose() { connection.Dispose(); }
        /// <summary>
        /// Every command from this connection goes through the wrapper, so AttachMissing runs
        /// before each execute.
        /// </summary>
        public IDbCommand CreateCommand() { return new ProcedureCommand(this, connection.CreateCommand()); }

        private string[] ProcedureParameters(string procedure)
        {
            // The lock spans the query as well, so concurrent first calls for a procedure wait and
            // the schema is queried once per name.
            lock (procedureParameters) {
                string[] names;
                // A cached empty array also counts as a hit. A procedure the schema does not list
                // therefore gets no defaults, and it is not queried again.
                if (procedureParameters.TryGetValue(procedure, out names)) { return names; }
                List<string> found = new List<string>();
                using (MySqlConnection lookup = new MySqlConnection(connectionString))
                using (MySqlCommand query = lookup.CreateCommand()) {
                    lookup.Open();
                    // Only IN parameters of the current DATABASE() are listed, in declared order.
                    // OUT and INOUT parameters never get a NULL default.
                    query.CommandText = "SELECT PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @Name AND PARAMETER_MODE = 'IN' ORDER BY ORDINAL_POSITION";
                    query.Parameters.AddWithValue("@Name", procedure);
                    using (MySqlDataReader reader = query.ExecuteReader()) {
                        while (reader.Read()) { found.Add(reader.GetString(0)); }
                    }
                }
                names = found.ToArray();
                procedureParameters[procedure] = names;
                return names;
            }
        }

        private sealed class ProcedureCommand : IDbCommand
        {
            private readonly MySqlDbConnection owner;
            private readonly MySqlCommand command;

            public ProcedureCommand(MySqlDbConnection owner, MySqlCommand command)
            {
                this.owner = owner;
                this.command = command;
            }

            public string CommandText { get { return command.CommandText; } set { command.CommandText = value; } }
            public int CommandTimeout { get { return command.CommandTimeout; } set { command.CommandTimeout = value; } }
            public CommandType CommandType { get { return command.CommandType; } set { command.CommandType = value; } }
            /// <summary>
            /// Reports the wrapper rather than the inner connection; the setter has no effect.
            /// </summary>
            public IDbConnection Connection { get { return owner; } set { } }
            /// <summary>
            /// The underlying MySqlParameterCollection. AttachParam's CreateParameter yields
            /// MySqlParameters, which the casts in AttachMissing depend on.
            /// </summary>
            public IDataParameterCollection Parameters { get { return command.Parameters; } }
            /// <summary>
            /// A transaction that is not a MySqlTransaction throws InvalidCastException here.
            /// </summary>
            public IDbTransaction Transaction { get { return command.Transaction; } set { command.Transaction = (MySqlTransaction)value; } }
            public UpdateRowSource UpdatedRowSource { get { return command.UpdatedRowSource; } set { command.UpdatedRowSource = value; } }
            public void Cancel() { command.Cancel(); }
            public IDbDataParameter CreateParameter() { return command.CreateParameter(); }
            public void Prepare() { command.Prepare(); }
            public void Dispose() { command.Dispose(); }
            /// <summary>
            /// Every execute path calls AttachMissing first. A second execution adds nothing twice,
            /// because the attached names are gathered again each time.
            /// </summary>
            public int ExecuteNonQuery() { AttachMissing(); return command.ExecuteNonQuery(); }
            public IDataReader ExecuteReader() { AttachMissing(); return command.ExecuteReader(); }
            public IDataReader ExecuteReader(CommandBehavior behavior) { AttachMissing(); return command.ExecuteReader(behavior); }
            public object ExecuteScalar() { AttachMissing(); return command.ExecuteScalar(); }

            private void AttachMissing()
            {
                // As SQL Server does, a Boolean parameter given as text ("true", "1") goes as a bit.
                foreach (MySqlParameter parameter in command.Parameters) {
                    // Values that are not strings are left as given.
                    string text = parameter.Value as string;
                    if (parameter.DbType == DbType.Boolean && text != null) {
                        // "" becomes NULL. "1", "true", "yes" and "y", in any case and with spaces
                        // trimmed, become true through BooleanFilter; any other text becomes
                        // false.
                        parameter.Value = text.Length == 0 ? (object)DBNull.Value : bool.Parse(Utils.Utilities.BooleanFilter(text));
                    }
                }
                // Text commands stop here and never trigger the schema lookup.
                if (command.CommandType != CommandType.StoredProcedure) { return; }
                // Names are compared without their leading '@' and ignoring case, so "@ClientId"
                // counts as the schema's "clientid".
                HashSet<string> attached = new HashSet<string>(command.Parameters.Cast<MySqlParameter>()
                    .Select(p => p.ParameterName.TrimStart('@')), StringComparer.OrdinalIgnoreCase);
                // For a stored procedure, CommandText is the procedure name, and so it is also the
                // cache key.
                foreach (string name in owner.ProcedureParameters(command.CommandText)) {
                    // Each missing name is appended with DBNull after the caller's own parameters.
                    if (!attached.Contains(name)) { command.Parameters.AddWithValue("@" + name, DBNull.Value); }
                }
            }
        }
    }
}
