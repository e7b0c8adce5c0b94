/*
 * Maps model classes to SQLite tables through reflection, then runs create, insert, select,
 * update, delete and count statements for them. InitAsync loads the BizModel assembly. ParseTables
 * then records a Table for each exported ModelBase subclass whose DBAttribute names this
 * database's id. InitTables issues a CREATE TABLE IF NOT EXISTS for each recorded table, so
 * initialization has to finish before any data call can find its table. Every data method looks
 * its Table up in _TypeToTable, builds the SQL text from that table's column list and binds values
 * by position according to each column's SqlType. Rows are read back into clones of the table's
 * template instance, and the batch methods wrap one statement per entity in a transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Com.ZalnoVel.Model.DataBaseModel;
using System.Reflection;
using Com.ZalnoVel.Common;
using Sqlite;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Common.Attributes;

namespace Com.ZalnoVel.Service.Database
{
	public class Database
	{
		/// <summary>
		/// Every statement is prepared on this engine, and its Begin, Commit and Rollback calls
		/// drive the batch transactions.
		/// </summary>
		private Sqlite.Database _dbEngine;
		private string _dbFullPath;
		/// <summary>
		/// Matched against DBAttribute names, so only models tagged with this id get tables in this
		/// database.
		/// </summary>
		private string _dbId;
		/// <summary>
		/// Keyed by exact runtime type, so passing an instance of a type that was never registered
		/// makes the dictionary lookup throw KeyNotFoundException.
		/// </summary>
		private IDictionary<Type, Table> _TypeToTable = new Dictionary<Type, Table>();

		public Database(string dbid, string dbpath)
		{
			_dbId = dbid;
			_dbFullPath = dbpath;
			// Only the engine is created here; no table is known until InitAsync has run.
			_dbEngine = new Sqlite.Database(dbpath);
		}

		/// <summary>
		/// Nothing inside is awaited, so the whole body runs synchronously. Parsing must come first
		/// because InitTables only walks the tables that ParseTables recorded.
		/// </summary>
		public async Task InitAsync()
		{
            // Model classes are searched for only in the assembly named BizModel.
            var assembly = Assembly.Load(new AssemblyName("BizModel"));
            ParseTables(assembly);
            InitTables();//create table if not exits
        }


		/// <summary>
		/// IF NOT EXISTS leaves an existing table as it is, so columns added to a model later are
		/// not added to a table created earlier.
		/// </summary>
		private void InitTables()
		{
			foreach (var item in this._TypeToTable)
			{
				string sql = BuilderCreateSQL(item.Value);
				Execute(sql);
			}
		}

		/// <summary>
		/// The TableAttribute supplies the SQL name and the alias. A qualifying type must carry
		/// TableAttribute, because its Name and Alias are read without a null check.
		/// </summary>
		protected virtual void ParseTables(Assembly assembly)
		{
			IEnumerable<Type> exportedTypes = assembly.ExportedTypes;
			foreach (Type type in exportedTypes)
			{
				if (type.GetTypeInfo().IsSubclassOf(typeof(ModelBase)) && IsOwnedTable(type))
				{
					//get table info
					TableAttribute tableAttr =
						type.GetTypeInfo().GetCustomAttribute(typeof(TableAttribute)) as TableAttribute;
					var t = new Table(type);
					t.Name = tableAttr.Name;
					t.Alias = tableAttr.Alias;
					_TypeToTable[type] = t;
					//parse columns
					ParseColumns(t, type);
				}
			}
		}

		/// <summary>
		/// Adds a Column for each ColumnAttribute on the properties declared at this level, then
		/// repeats the same work on the base type. The subclass's own columns are therefore added
		/// before its inherited ones.
		/// </summary>
		protected virtual void ParseColumns(Table table, Type type)
		{
			if (type == typeof(ICloneable))
				return;
			IEnumerable<PropertyInfo> properties = type.GetTypeInfo().DeclaredProperties;
			foreach (var item in properties)
			{
				IEnumerable<Attribute> attributes = item.GetCustomAttributes();
				foreach (var attr in attributes)
				{
					ColumnAttribute colAttr = attr as ColumnAttribute;
					if (colAttr != null)
					{
						Column col = new Column();
						// Names are lowercased here, so the generated SQL and the PKColumn lookups
						// all use lowercase column names.
						col.Name = colAttr.Name.ToLower();
						col.Type = colAttr.Type;
						col.IsPrimaryKey = colAttr.IsPrimaryKey;
						// Column has no equality override, so each new Column is a distinct key
						// and every ColumnAttribute found yields its own entry.
						table[col] = item;
					}
				}
			}
			//find parent properties
			ParseColumns(table, type.GetTypeInfo().BaseType);
		}

		/// <summary>
		/// Returns true as soon as any DBAttribute on the type has a Name equal to _dbId. The
		/// comparison is ordinal and case-sensitive.
		/// </summary>
		private bool IsOwnedTable(Type type)
		{
			bool result = false;
			IEnumerable<DBAttribute> dbattributes = type.GetTypeInfo().GetCustomAttributes(typeof(DBAttribute)) as IEnumerable<DBAttribute>;
			foreach (var item in dbattributes)
			{
				if (item.Name.Equals(_dbId))
				{
					result = true;
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// True for any type deriving from ModelBase, which is the same test ParseTables applies
		/// inline.
		/// </summary>
		private bool IsDataBaseClass(Type type)
		{
			if (type.GetTypeInfo().IsSubclassOf(typeof(ModelBase)))
				return true;
			else
				return false;
		}

		/// <summary>
		/// For a table users with columns id (INT, key) and name (TEXT), this produces CREATE TABLE
		/// IF NOT EXISTS users(id INTEGER PRIMARY KEY,name TEXT).
		/// </summary>
		protected string BuilderCreateSQL(Table table)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("CREATE TABLE IF NOT EXISTS ");
			sb.Append(table.Name);
			sb.Append("(");
			foreach (var item in table.Columns)
			{
				sb.Append(item.Name);
				sb.Append(" ");
				sb.Append(ToSqlType(item.Type));
				if (item.IsPrimaryKey)
				{
					// An INTEGER PRIMARY KEY column becomes SQLite's rowid alias, which is what
					// lets Add treat LastInsertRowId as the new key. This holds only when
					// ToSqlType returned INTEGER for the column.
					sb.Append(" PRIMARY KEY");   //自增主键
				}
				sb.Append(",");
			}
			// Removes the trailing comma. A table with no columns would push Length to -1, and
			// that assignment throws.
			sb.Length = sb.Length - 1;
			sb.Append(")");
			return sb.ToString();
		}

		/// <summary>
		/// Joins every column name, key included, in Columns order. ParseToInstance reads results
		/// by that same position.
		/// </summary>
		private string SelectList(Table table)
		{
			StringBuilder sb = new StringBuilder();
			foreach (var item in table.Columns)
			{
				sb.Append(item.Name);
				sb.Append(",");
			}
			sb.Length = sb.Length - 1;
			return sb.ToString();
		}

		/// <summary>
		/// Gives the insert column list, which is every name except the primary key.
		/// </summary>
		private string SelectListNoId(Table table)
		{
			StringBuilder sb = new StringBuilder();
			foreach (var item in table.Columns)
			{
				if (!item.IsPrimaryKey)
				{
					sb.Append(item.Name);
					sb.Append(",");
				}
			}
			// Same trim as above. A table with only a primary key column leaves nothing to trim and throws here.
			sb.Length = sb.Length - 1;
			return sb.ToString();
		}

		/// <summary>
		/// Emits one ? for each non-key column, so the count matches SelectListNoId; two data
		/// columns give ?,?.
		/// </summary>
		private string InsertBindList(Table table)
		{
			StringBuilder sb = new StringBuilder();
			foreach (var item in table.Columns)
			{
				if (!item.IsPrimaryKey)
				{
					sb.Append("?");
					sb.Append(",");
				}
			}
			sb.Length = sb.Length - 1;
			return sb.ToString();
		}

		/// <summary>
		/// Produces name= ? pairs for the non-key columns, for example name= ?,age= ? when there
		/// are two of them.
		/// </summary>
		private string UpdateBindList(Table table)
		{
			StringBuilder sb = new StringBuilder();
			foreach (var item in table.Columns)
			{
				if (!item.IsPrimaryKey)
				{
					sb.Append(item.Name);
					sb.Append("= ?");
					sb.Append(",");
				}
			}
			sb.Length = sb.Length - 1;
			return sb.ToString();
		}

		/// <summary>
		/// The key is left out so SQLite assigns it. For users(id key, name, age) the result is
		/// INSERT INTO users(name,age) VALUES (?,?).
		/// </summary>
		protected string BuilderInsertSQL(Table table)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("INSERT INTO ");
			sb.Append(table.Name);
			sb.Append("(");
			sb.Append(SelectListNoId(table));
			sb.Append(")");
			sb.Append(" VALUES (");
			sb.Append(InsertBindList(table));
			sb.Append(")");
			return sb.ToString();
		}

		/// <summary>
		/// Produces, for example, SELECT id,name FROM users WHERE id = ?. PKColumn is dereferenced,
		/// so a table without a key column throws here.
		/// </summary>
		protected string BuilderSelectSQL(Table table)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("SELECT ");
			sb.Append(SelectList(table));
			sb.Append(" FROM ");
			sb.Append(table.Name);
			sb.Append(" WHERE ");
			sb.Append(table.PKColumn.Name);
			sb.Append(" = ?");
			return sb.ToString();
		}

		/// <summary>
		/// The SET list has one ? per non-key column and the WHERE clause adds a final ? for the
		/// key, so n data columns mean n+1 placeholders.
		/// </summary>
		protected string BuilderUpdateSQL(Table table)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("UPDATE ");
			sb.Append(table.Name);
			sb.Append(" SET ");
			sb.Append(UpdateBindList(table));
			sb.Append(" WHERE ");
			sb.Append(table.PKColumn.Name);
			sb.Append(" = ?");
			return sb.ToString();
		}

		/// <summary>
		/// Deletes by key only, and the caller binds the entity's Id as the single parameter.
		/// </summary>
		protected string BuilderDeleteSQL(Table table)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("DELETE FROM ");
			sb.Append(table.Name);
			sb.Append(" WHERE ");
			sb.Append(table.PKColumn.Name);
			sb.Append(" = ?");
			return sb.ToString();
		}

		/// <summary>
		/// DATE_TIME is stored as TEXT. Any unmatched type gives an empty string, and the column is
		/// then declared without a type.
		/// </summary>
		protected string ToSqlType(Type clrType)
		{
			if (clrType.Equals(SqlType.INT))
			{
				return "INTEGER";
			}
			else if (clrType.Equals(SqlType.FLOAT))
			{
				return "REAL";
			}
			else if (clrType.Equals(SqlType.TEXT))
			{
				return "TEXT";
			}
			else if (clrType.Equals(SqlType.DATE_TIME))
			{
				return "TEXT";
			}
			else if (clrType.Equals(SqlType.BOOLEAN))
			{
				// BindInstance stores booleans as 0 or 1, and ParseToInstance maps any non-zero
				// value back to true.
				return "BOOLEAN";
			}
			else return "";
        }
        /// <summary>
        /// Prepares, runs and disposes one statement that has no bound parameters, and returns the
        /// engine's success flag.
        /// </summary>
        protected bool Execute(string sql)
		{
            Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
            var done = stmt.Execute();
            stmt.Dispose();
            return done;
        }


        /// <summary>
        /// Binds parameter i+1 from the i-th entry of table.Columns, so parameters and columns are
        /// paired purely by position, starting from the first column. Each value is converted by
        /// its column's SqlType: booleans become 0 or 1, dates become text, and a null or empty
        /// string is bound as empty text. A column of any other type leaves its parameter unbound.
        /// </summary>
        private void BindInstance(Statement stmt, Table table, ModelBase entity)
		{
			//bind parameters
			int paramCount = stmt.BindParameterCount();
			if (paramCount > table.Columns.Count())
			{
				throw new Exception("bindparamcount error");
			}
			for (int i = 0; i < paramCount; i++)
			{
				var index = i + 1;
				// Columns builds a new list from the dictionary keys on each call.
				var column = table.Columns[i];
				Type clrType = column.Type;
				if (clrType == SqlType.BOOLEAN)
				{
					stmt.BindParamInt(index, Convert.ToInt32((bool)table[column].GetValue(entity)));
				}
				else if (clrType == SqlType.INT)
				{
					// Unboxing with (int) requires the property to return exactly an int. A null
					// value throws NullReferenceException and a boxed long throws
					// InvalidCastException.
					stmt.BindParamInt(index, (int)table[column].GetValue(entity));
				}
				else if (clrType == SqlType.FLOAT)
				{
					stmt.BindParamDouble(index, (double)table[column].GetValue(entity));
				}
				else if (clrType == SqlType.TEXT)
				{
					var o = table[column].GetValue(entity) as string;
					// A null string is stored as '' rather than as SQL NULL.
					if (string.IsNullOrEmpty(o))
						o = "";
					stmt.BindParamText(index, o);
				}
				else if (clrType == SqlType.DATE_TIME)
				{
					// Dates are written as the text from DateTimeUtils.ToBBString, and
					// ParseToInstance turns that text back with DateTimeUtils.ParseDBDateTime.
					DateTime p = (DateTime)table[column].GetValue(entity);
					var valdate = DateTimeUtils.ToBBString(p);
					stmt.BindParamText(index, valdate);
				}
			}
		}

		//Add
		public int Add(ModelBase entity)
		{
            // Inserts one entity and writes the new key back to entity.Id. On success the key is
            // the connection's last insert rowid cast to int.
            Table table = _TypeToTable[entity.GetType()];
            //1.build insert sql
            string sql = this.BuilderInsertSQL(table);
            //2.bind parameters and add insert record
            Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
            this.BindInstance(stmt, table, entity);
            var success = stmt.Execute();
            // -1 marks a failed insert, both in the return value and in entity.Id.
            int newKey = -1;
            if (success)
        newKey = (int)_dbEngine.LastInsertRowId;
            stmt.Dispose();
            //3.fill id
            entity.Id = newKey;
            return newKey;
        }

		/// <summary>
		/// All entities must share the first one's runtime type, since one table and one SQL string
		/// are used. An empty collection throws at ElementAt(0). Returns false after rolling back.
		/// </summary>
		public bool BatchAdd(ICollection<ModelBase> entities)
		{
            Table table = _TypeToTable[entities.ElementAt<ModelBase>(0).GetType()];
            //1.build insert sql
            string sql = this.BuilderInsertSQL(table);
            //2.bind parameters and add insert record
            _dbEngine.Begin();//开启事件
            bool success = true;
            // A statement is prepared and disposed for each entity. The first Execute that returns
            // false ends the loop and leads to Rollback.
            foreach (var entity in entities)
            {
                Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
                this.BindInstance(stmt, table, entity);
                success = stmt.Execute();
                stmt.Dispose();
                if (!success)
                    break;
            }
            if (success == true)
            {
                // Commits only when the insert reported success for every entity.
                _dbEngine.Commit();
            }
            else
            {
                _dbEngine.Rollback();
            }
            // Unlike Add, this method does not write the new keys back to the entities.
            return success;
        }

		//Select
		public T Select<T>(int id) where T : ModelBase
		{
			//1.build select sql
			Table table = _TypeToTable[typeof(T)];
			// Instance returns a clone of a cached template, so each call fills its own object.
			ModelBase entity = table.Instance;
			string sql = BuilderSelectSQL(table);
            Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
            //2.bind parameters select data and fill entity
            stmt.BindParamInt(1, id);
            // Only the first matching row is read. When there is no row, the method returns null.
            bool hasRow = stmt.GetNextRow();
            if (hasRow)
			{
				ParseToInstance(table, stmt, entity);
			}
			else
			{
				entity = null;
			}
			stmt.Dispose();
			return entity as T;
		}

		/// <summary>
		/// Reads result column i into the property of table.Columns[i], so the SELECT list must
		/// come from SelectList over the same column order. Booleans are read as integers where 0
		/// means false, and dates are parsed from text. Columns of any other type leave their
		/// property untouched.
		/// </summary>
		private void ParseToInstance(Table table, Statement stmt, ModelBase entity)
		{
			IList<Column> columns = table.Columns;
			Type clrType = null;
			for (int i = 0; i < columns.Count(); i++)
			{
				Column column = columns[i];
				clrType = column.Type;
				if (clrType.Equals(SqlType.INT))
				{
					int value = stmt.GetIntAt(i);
					table[column].SetValue(entity, value);
				}
				else if (clrType.Equals(SqlType.TEXT))
				{
					string value = stmt.GetTextAt(i);
					table[column].SetValue(entity, value);
				}
				else if (clrType.Equals(SqlType.FLOAT))
				{
					 // GetDoubleAt returns a double, so a FLOAT property must be declared double
					 // for SetValue to accept the value.
					 var value = stmt.GetDoubleAt(i);
					table[column].SetValue(entity, value);
				}
				else if (clrType.Equals(SqlType.BOOLEAN))
				{
					int value = stmt.GetIntAt(i);
					table[column].SetValue(entity, (value == 0 ? false : true));
				}
				else if (clrType.Equals(SqlType.DATE_TIME))
				{
					string value = stmt.GetTextAt(i);
					table[column].SetValue(entity, DateTimeUtils.ParseDBDateTime(value));
				}
			}
		}

		//Update
		public bool Update(ModelBase entity)
		{
            // Builds the keyed UPDATE, binds the entity's values through BindInstance and returns
            // the flag that Execute reports.
            Table table = _TypeToTable[entity.GetType()];
            //build update sql
            string sql = this.BuilderUpdateSQL(table);
            //create the statement and bind the values to update
            Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
            //bind parameters
            this.BindInstance(stmt, table, entity);
            //execute the update
            var updated = stmt.Execute();
            stmt.Dispose();
            return updated;
        }

		/// <summary>
		/// Follows the same transaction pattern as BatchAdd. Every entity must share the first
		/// entity's runtime type, an empty collection throws at ElementAt(0), and the first failed
		/// update rolls back the earlier ones in the batch.
		/// </summary>
		public bool BatchUpdate(ICollection<ModelBase> entities)
		{
            Table table = _TypeToTable[entities.ElementAt<ModelBase>(0).GetType()];
            //build update sql
            string sql = this.BuilderUpdateSQL(table);
            _dbEngine.Begin();//开启事件
            bool success = true;
            foreach (var item in entities)
            {
                //create the statement and bind the values to update
                Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
                //bind parameters
                this.BindInstance(stmt, table, item);
                //execute the update
                success = stmt.Execute();
                stmt.Dispose();
                if (!success)
                    break;
            }
            if (success == true)
            {
                _dbEngine.Commit();
            }
            else
            {
                _dbEngine.Rollback();
            }
            return success;
        }

		//Delete
		public bool Delete(ModelBase entity)
		{   //build delete sql
            // Only entity.Id is bound, so no other part of the entity affects which row is
            // removed.
            Table table = _TypeToTable[entity.GetType()];
			string sql = BuilderDeleteSQL(table);
			//create the statement and bind the value of the primary key
			Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
			//bind parameters
			stmt.BindParamInt(1, entity.Id);
			//execute the delete
			var deleted = stmt.Execute();
            stmt.Dispose();
            return deleted;
        }

		/// <summary>
		/// The table comes from the first entity, so every Id in the collection is deleted from
		/// that one table inside a single transaction. The transaction commits only if every delete
		/// reports success.
		/// </summary>
		public bool BatchDelete(ICollection<ModelBase> entities)
		{
            Table table = _TypeToTable[entities.ElementAt<ModelBase>(0).GetType()];
            string sql = this.BuilderDeleteSQL(table);
            bool success = true;
            _dbEngine.Begin();//开启事件
            foreach (var item in entities)
            {
                //create the statement and bind the value of the primary key
                Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
                stmt.BindParamInt(1, item.Id);
                //execute the delete
                success = stmt.Execute();
                stmt.Dispose();
                if (!success)
                    break;
            }
            if (success == true)
            {
                _dbEngine.Commit();
            }
            else
            {
                _dbEngine.Rollback();
            }
            return success;
        }

        /// <summary>
        /// The where text is appended raw after WHERE, and BindParam fills its ? markers in order.
        /// Because the alias follows the table name, the condition can use it: with table books and
        /// alias b, the text "b.size &gt; ?" gives SELECT COUNT(id) FROM books  b WHERE b.size &gt;
        /// ?.
        /// </summary>
        public int Count<T>(string where, IList<object> parameters)
        {
            Table table = _TypeToTable[typeof(T)];
            string sql = "SELECT COUNT(" + table.PKColumn.Name + ") FROM " + table.Name + "  " + table.Alias;
            if (!string.IsNullOrEmpty(where))
            {
                sql += " WHERE " + where;
            }
            return ExecuteScalar(sql, parameters);
        }

        /// <summary>
        /// Returns the first column of the first row as an int, or 0 when the query yields no row.
        /// </summary>
        public int ExecuteScalar(string sql,IList<object> parameters)
        {
            Statement stmt = _dbEngine.PrepareStatement(sql);
            BindParam(stmt, parameters);
            bool hasRow = stmt.GetNextRow();
            int count = 0;
            if (hasRow)
            {
                count = stmt.GetIntAt(0);
            }
            stmt.Dispose();
            return count;
        }

		/// <summary>
		/// Appends the optional raw where clause, binds the parameters by position and turns each
		/// row into a fresh clone of the table's template. An empty result gives an empty list,
		/// never null.
		/// </summary>
		public IList<T> SelectWithCondition<T>(string where, IList<object> parameters) where T : ModelBase
        {
            Table table = _TypeToTable[typeof(T)];
            string sql = "SELECT " + this.SelectList(table) + " FROM " + table.Name + "  " + table.Alias;
            if (!string.IsNullOrEmpty(where))
            {
                sql += " WHERE " + where;
            }
            Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
            //bind parameter
            this.BindParam(stmt, parameters);
            //build the results
            var hasRow = stmt.GetNextRow();
            IList<T> listEntity = new List<T>();
            while (hasRow)
            {
                ModelBase entity = table.Instance;
                ParseToInstance(table, stmt, entity);
                listEntity.Add((T)entity);
                hasRow = stmt.GetNextRow();
            }
            stmt.Dispose();
            //return results
            return listEntity;
        }

        /// <summary>
        /// Null for both arguments skips the WHERE clause and the BindParam loop.
        /// </summary>
        public IList<T> SelectAll<T>() where T : ModelBase
        {
            return this.SelectWithCondition<T>(null, null);
        }

		//Delete
		public bool DeleteWithCondition<T>(string where, IList<object> parameters) where T : ModelBase
		{
            Table table = _TypeToTable[typeof(T)];
            // Unlike Count and SelectWithCondition, no alias is added here, so the where text
            // cannot qualify columns with the alias.
            string sql = "DELETE FROM " + table.Name;
            // A null or empty where deletes every row of the table.
            if (!string.IsNullOrEmpty(where))
            {
                sql += " WHERE " + where;
            }
            Sqlite.Statement stmt = _dbEngine.PrepareStatement(sql);
            //Bind the values into the DELETE statement
            BindParam(stmt, parameters);
            var done = stmt.Execute();
            stmt.Dispose();
            return done ;
        }

        /// <summary>
        /// Each value's runtime type picks the bind call; a DateTime is bound as text in the
        /// column's format. Values of other types are silently left unbound, and a null element
        /// throws.
        /// </summary>
        private void BindParam(Statement stmt,IList<object> parameters)
        {
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Count(); i++)
                {
                    var index = i + 1;
                    var val = parameters[i];
                    var clrType = val.GetType();
                    if (clrType.Equals(SqlType.INT))
                    {
                        stmt.BindParamInt(index, (int)val);
                    }
                    else if (clrType.Equals(SqlType.FLOAT))
                    {
                        stmt.BindParamDouble(index, (double)val);
                    }
                    else if (clrType.Equals(SqlType.TEXT))
                    {
                        stmt.BindParamText(index, (string)val);
                    }
                    else if (clrType.Equals(SqlType.DATE_TIME))
                    {
                        // Uses the same text conversion that BindInstance applies to DATE_TIME
                        // columns, so a bound date is compared with stored values as text.
                        stmt.BindParamText(index, DateTimeUtils.ToBBString((DateTime)val));
                    }
                    else if (clrType.Equals(SqlType.BOOLEAN))
                    {
                        stmt.BindParamInt(index, Convert.ToInt32((bool)val));
                    }
                }
            }
        }
    }
}
