/*
 * Holds the mapping for one model type: its SQL name and alias, each Column paired with its
 * property, and the key column. Database fills the mapping through the indexer while parsing, then
 * reads Columns, PKColumn and Instance to build SQL and move values. Instance builds one template
 * through the parameterless constructor and hands out clones of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Com.ZalnoVel.Model.DataBaseModel;

namespace Com.ZalnoVel.Service.Database
{
    public sealed class Table
    {
        private Type _PersistentType;
        private Column _PKColumn;
        private ModelBase _Instance;

        /// <summary>
        /// Column uses reference equality, so the keys are the exact Column objects that
        /// ParseColumns created.
        /// </summary>
        private IDictionary<Column, PropertyInfo> _columnToProperty = new Dictionary<Column, PropertyInfo>();

        public Table(Type type)
        {
            _PersistentType = type;
        }

        public string Name { get; set; }

        public string Alias { get; set; }

        public ModelBase Instance
        {
            get
            {
                if (_Instance == null)
                {
                    ConstructorInfo defaultConstructor = null;
                    // Searches only the declared constructors. If none is parameterless,
                    // defaultConstructor stays null and the Invoke below throws.
                    IEnumerable<ConstructorInfo> constructors = _PersistentType.GetTypeInfo().DeclaredConstructors;
                    foreach (var item in constructors)
                    {
                        ParameterInfo[] parameters = item.GetParameters();
                        if (parameters == null || parameters.Count() == 0)
                        {
                            defaultConstructor = item;
                            break;
                        }
                    }
                    _Instance = defaultConstructor.Invoke(new object[0]) as ModelBase;
                }
                return _Instance.Clone() as ModelBase;
            }
        }

        public PropertyInfo this[Column column]
        {
            get
            {
                if (!_columnToProperty.ContainsKey(column))
                    return null;
                else
                    return _columnToProperty[column];
            }
            set
            {
                // Assigning a column that is already present throws, so each Column maps to one
                // property.
                if (_columnToProperty.ContainsKey(column))
                    throw new Exception("exisit column");
                _columnToProperty[column] = value;
            }
        }

        public List<Column> Columns
        {
            get
            {
                // Returns a new list on every read, in key enumeration order.
                return _columnToProperty.Keys.ToList<Column>();
            }
        }

        public Column PKColumn
        {
            get
            {
                // The key column is cached once found. While none exists, the search reruns on
                // each read and returns null.
                if (_PKColumn == null)
                {
                    foreach (var item in _columnToProperty)
                    {
                        if (item.Key.IsPrimaryKey)
                        {
                            _PKColumn = item.Key;
                            break;
                        }
                    }
                }
                return _PKColumn;
            }
        }
    }
}
