/*
 * Routes generic count, create, read, update and delete calls to one of several Database instances
 * held in a static map keyed by database id. InitAsync must run first: it builds and initializes a
 * Database for each given id-to-value pair, then makes sure a System record exists. Each operation
 * has an overload that takes a dbId, and shorter overloads that fill in "biz" as the id and, for
 * queries, an empty condition or null parameters. An id that was never registered makes the
 * dictionary lookup throw KeyNotFoundException.
 */
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.Database
{
    public static class DBUtils
    {
        /// <summary>
        /// Filled only by InitAsync; every operation looks its target database up here by id.
        /// </summary>
        private static IDictionary<String, Database> IdToDB = new Dictionary<string, Database>();

        public async static Task InitAsync(IDictionary<String, String> dbs)
        {
            foreach (var entry in dbs)
            {
                // Each database is registered before its own InitAsync is awaited, and the
                // databases are initialized one after another in enumeration order. Calling
                // InitAsync again with an existing key replaces the earlier instance.
                var database = new Database(entry.Key, entry.Value);
                IdToDB[entry.Key] = database;
                await database.InitAsync();
            }
            // Runs only after every database is initialized. It reads and writes the "biz"
            // database, so dbs must contain that key or this call throws.
            Upgrade();
        }

        private static void Upgrade()
        {
            // If there is no System with id 1, or the one found has an Id of zero or less, a
            // System entity is added to the biz database.
            var system = FetchById<Com.ZalnoVel.Model.DataBaseModel.System>(1);
            if (system == null)
            {
                system = new Model.DataBaseModel.System();
            }
            if (system.Id <= 0)
            {
                Add(system);
            }
        }

        internal static int Count<T>()
        {
            return Count<T>("", null, "biz");
        }

        internal static int Count<T>(string dbId)
        {
            return Count<T>("", null, dbId);
        }

        internal static int Count<T>(string where, IList<object> parameters)
        {
            return Count<T>(where, parameters, "biz");
        }

        internal static int Count<T>(string where, IList<object> parameters, string dbId)
        {
            // Count overloads without a condition pass an empty where string and null parameters
            // down to this call.
            return IdToDB[dbId].Count<T>(where, parameters);
        }

        internal static int Add<T>(T entity) where T : ModelBase
        {
            return Add<T>(entity, "biz");
        }

        internal static bool BatchAdd<T>(ICollection<T> entities) where T : ModelBase
        {
            return BatchAdd<T>(entities, "biz");
        }

        internal static int Add<T>(T entity, string dbId) where T : ModelBase
        {
            return IdToDB[dbId].Add(entity);
        }

        internal static bool BatchAdd<T>(ICollection<T> entities, string dbId) where T : ModelBase
        {
            // An empty or null collection returns true before the dictionary lookup, so it never
            // reaches the database and never fails on an unknown dbId.
            if (entities == null || entities.Count == 0)
            {
                return true;
            }
            // Cast copies the entity references into a new list of ModelBase for the non-generic
            // batch call.
            return IdToDB[dbId].BatchAdd(entities.Cast<ModelBase>().ToList());
        }

        internal static bool Update<T>(T entity) where T : ModelBase
        {
            return Update<T>(entity, "biz");
        }

        internal static bool Update<T>(T entity, string dbId) where T : ModelBase
        {
            return IdToDB[dbId].Update(entity);
        }

        internal static bool BatchUpdate<T>(ICollection<T> entities) where T : ModelBase
        {
            return BatchUpdate<T>(entities, "biz");
        }

        internal static bool BatchUpdate<T>(ICollection<T> entities, string dbId) where T : ModelBase
        {
            if (entities == null || entities.Count == 0)
            {
                return true;
            }
            // Uses the same empty-input shortcut as BatchAdd; otherwise the entities are passed on
            // as a list of ModelBase.
            return IdToDB[dbId].BatchUpdate(entities.Cast<ModelBase>().ToList());
        }

        internal static bool Delete<T>(T entity) where T : ModelBase
        {
            return Delete<T>(entity, "biz");
        }

        internal static bool Delete<T>(T entity, string dbId) where T : ModelBase
        {
            return IdToDB[dbId].Delete(entity);
        }

        internal static bool BatchDelete<T>(ICollection<T> entities) where T : ModelBase
        {
            return BatchDelete<T>(entities, "biz");
        }

        internal static bool BatchDelete<T>(ICollection<T> entities, string dbId) where T : ModelBase
        {
            if (entities == null || entities.Count == 0)
            {
                return true;
            }
            return IdToDB[dbId].BatchDelete(entities.Cast<ModelBase>().ToList());
        }

        internal static bool Delete<T>(string where, IList<object> parameters) where T : ModelBase
        {
            return Delete<T>(where, parameters, "biz");
        }

        internal static bool Delete<T>(string where, IList<object> parameters, string dbId) where T : ModelBase
        {
            // Deletes rows matching a condition rather than a given entity; the result is whatever
            // DeleteWithCondition reports.
            return IdToDB[dbId].DeleteWithCondition<T>(where, parameters);
        }

        internal static T FetchById<T>(int id) where T : ModelBase
        {
            return FetchById<T>(id, "biz");
        }

        internal static T FetchById<T>(int id, string dbId) where T : ModelBase
        {
            // Returns whatever Select yields for the id; Upgrade treats a null result as no row.
            return IdToDB[dbId].Select<T>(id);
        }

        internal static IList<T> FetchAll<T>() where T : ModelBase
        {
            return FetchAll<T>("biz");
        }

        internal static IList<T> FetchAll<T>(string dbId) where T : ModelBase
        {
            return IdToDB[dbId].SelectAll<T>();
        }

        internal static IList<T> Fetch<T>(string where) where T : ModelBase
        {
            return Fetch<T>(where, null, "biz");
        }

        internal static IList<T> Fetch<T>(string where, IList<object> parameters) where T : ModelBase
        {
            return Fetch<T>(where, parameters, "biz"); ;
        }

        internal static IList<T> Fetch<T>(string where, string dbId) where T : ModelBase
        {
            return Fetch<T>(where, null, dbId);
        }

        internal static IList<T> Fetch<T>(string where, IList<object> parameters, string dbId) where T : ModelBase
        {
            return IdToDB[dbId].SelectWithCondition<T>(where, parameters);
        }

        internal static T FetchUnique<T>(string where) where T : ModelBase
        {
            return FetchUnique<T>(where, null, "biz");
        }

        internal static T FetchUnique<T>(string where, IList<object> parameters) where T : ModelBase
        {
            return FetchUnique<T>(where, parameters, "biz");
        }

        internal static T FetchUnique<T>(string where, string dbId) where T : ModelBase
        {
            return FetchUnique<T>(where, null, dbId);
        }

        internal static T FetchUnique<T>(string where, IList<object> parameters, string dbId) where T : ModelBase
        {
            // Loads every matching row before checking the count, so a condition that matches many
            // rows still reads them all before failing.
            var entities = IdToDB[dbId].SelectWithCondition<T>(where, parameters);
            // Zero matches give null, one match gives that entity, and two or more throw; for
            // example, a condition matching rows 3 and 7 throws instead of picking one.
            if (entities.Count > 1)
            {
                throw new Exception("FetchUnique查询返回多个对象，查询类型");
            }
            else if (entities.Count == 0)
            {
                return null;
            }
            return entities[0];
        }
    }
}
