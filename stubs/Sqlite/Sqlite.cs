// Replacement for the Sqlite component (Sqlite.Database / Sqlite.Statement) that Database.cs calls, handing on to
// SQLitePCLRaw (bundle_e_sqlite3). Parameters bind 1-based, columns read 0-based, as in SQLite.
using System;
using SQLitePCL;

namespace Sqlite
{
    /// <summary>
    /// One connection to an SQLite file (made when missing), serialized so several threads may share it.
    /// </summary>
    public sealed class Database : IDisposable
    {
        private readonly sqlite3 _db;

        static Database()
        {
            Batteries_V2.Init();
        }

        public Database(string path)
        {
            int rc = raw.sqlite3_open_v2(path, out _db,
                raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE | raw.SQLITE_OPEN_FULLMUTEX, null);
            if (rc != raw.SQLITE_OK)
            {
                string message = _db == null ? "rc " + rc : raw.sqlite3_errmsg(_db).utf8_to_string();
                _db?.Dispose();
                throw new InvalidOperationException("SQLite cannot open " + path + ": " + message);
            }
        }

        /// <summary>Row id of the last successful INSERT on this connection.</summary>
        public long LastInsertRowId
        {
            get { return raw.sqlite3_last_insert_rowid(_db); }
        }

        /// <summary>Compiles the first statement of sql; throws with SQLite's message when it cannot.</summary>
        public Statement PrepareStatement(string sql)
        {
            int rc = raw.sqlite3_prepare_v2(_db, sql, out sqlite3_stmt stmt);
            if (rc != raw.SQLITE_OK)
            {
                stmt?.Dispose();
                throw new InvalidOperationException("SQLite error " + rc + ": "
                    + raw.sqlite3_errmsg(_db).utf8_to_string() + " (" + sql + ")");
            }
            return new Statement(stmt);
        }

        public bool Begin()
        {
            return raw.sqlite3_exec(_db, "BEGIN TRANSACTION") == raw.SQLITE_OK;
        }

        public bool Commit()
        {
            return raw.sqlite3_exec(_db, "COMMIT") == raw.SQLITE_OK;
        }

        public bool Rollback()
        {
            return raw.sqlite3_exec(_db, "ROLLBACK") == raw.SQLITE_OK;
        }

        /// <summary>Closes the connection.</summary>
        public void Dispose()
        {
            _db.Dispose();
        }
    }

    /// <summary>A prepared statement; dispose it after use.</summary>
    public sealed class Statement : IDisposable
    {
        private readonly sqlite3_stmt _stmt;

        internal Statement(sqlite3_stmt stmt)
        {
            _stmt = stmt;
        }

        /// <summary>Runs one step; true when it gave a row or finished without error.</summary>
        public bool Execute()
        {
            int rc = raw.sqlite3_step(_stmt);
            return rc == raw.SQLITE_DONE || rc == raw.SQLITE_ROW;
        }

        /// <summary>Steps to the next row; false at the end or on an error.</summary>
        public bool GetNextRow()
        {
            return raw.sqlite3_step(_stmt) == raw.SQLITE_ROW;
        }

        public int BindParameterCount()
        {
            return raw.sqlite3_bind_parameter_count(_stmt);
        }

        public bool BindParamInt(int index, int value)
        {
            return raw.sqlite3_bind_int(_stmt, index, value) == raw.SQLITE_OK;
        }

        public bool BindParamDouble(int index, double value)
        {
            return raw.sqlite3_bind_double(_stmt, index, value) == raw.SQLITE_OK;
        }

        /// <summary>Binds the text; null binds NULL.</summary>
        public bool BindParamText(int index, string value)
        {
            int rc = value == null ? raw.sqlite3_bind_null(_stmt, index) : raw.sqlite3_bind_text(_stmt, index, value);
            return rc == raw.SQLITE_OK;
        }

        public int GetIntAt(int column)
        {
            return raw.sqlite3_column_int(_stmt, column);
        }

        /// <summary>The column's text; null for NULL.</summary>
        public string GetTextAt(int column)
        {
            return raw.sqlite3_column_text(_stmt, column).utf8_to_string();
        }

        public double GetDoubleAt(int column)
        {
            return raw.sqlite3_column_double(_stmt, column);
        }

        public void Dispose()
        {
            _stmt.Dispose();
        }
    }
}
