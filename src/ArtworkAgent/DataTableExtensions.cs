/*
 * Provides DataTable helpers for building the artwork detail tables. They copy rows by column name
 * between tables with different schemas, set one column on every row, and split rows into groups
 * by the distinct values of chosen columns.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System;
using System.Collections;

namespace ArtworkAgent
{
    static class DataTableExtensions
    {
        /// <summary>
        /// Appends one new row per source row and fills each target column from the source column
        /// of the same name. A DBNull value, or a column the source row lacks (the indexer throws),
        /// becomes an empty string. Source columns that the target lacks are ignored.
        /// </summary>
        public static void AddRows(this DataTable table, IEnumerable<DataRow> rows)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            if (rows == null)
            {
                throw new ArgumentNullException("rows");
            }

            foreach (var row in rows)
            {
                DataRow newRow = table.NewRow();
                table.Rows.Add(newRow);

                foreach (DataColumn col in table.Columns)
                {
                    var colName = col.ColumnName;
                    object value = null;
                    try
                    {
                        value = row[colName];
                        if (value.Equals(DBNull.Value))
                        {
                            value = string.Empty;
                        }
                    }
                    catch
                    {
                        value = string.Empty;
                    }

                    newRow[col] = value;
                }
            }
        }

        /// <summary>
        /// Writes value into columnName on every row. On an empty table it does nothing, and an
        /// unknown column makes the indexer throw.
        /// </summary>
        public static void SetRowValue(this DataTable table, string columnName, object value)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            if (columnName == null)
            {
                throw new ArgumentNullException("columnName");
            }

            foreach (DataRow item in table.Rows)
            {
                item[columnName] = value;
            }
        }

        /// <summary>
        /// Copies the rows into a new table, then yields one group per distinct combination of the
        /// given columns, comparing values as strings. For example, rows (A, red), (A, blue), (A,
        /// red) give a group of two and a group of one. With no columns it yields one group of all
        /// copied rows, and an empty source yields nothing. Filtering runs lazily when a group is
        /// enumerated.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Group<T>(this IEnumerable<T> source, params string[] columnNames) where T : DataRow
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (!source.Any())
            {
                yield break;
            }

            DataTable dataTable = source.CopyToDataTable();

            if (columnNames?.Length > 0)
            {
                DataTable distinctTable = dataTable.AsDataView().ToTable(true, columnNames);
                foreach (DataRow dr in distinctTable.Rows)
                {
                    var filterSource = dataTable.AsEnumerable();
                    foreach (var item in columnNames)
                    {
                        filterSource = filterSource.Where(r => r[item].ToString() == dr[item].ToString());
                    }
                    yield return filterSource.Cast<T>();
                }
                yield break;
            }

            yield return dataTable.AsEnumerable().Cast<T>();
        }
    }
}
