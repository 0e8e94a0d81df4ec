/*
 * Builds the artwork tasks for one order. It reads the order's products and their item rows from
 * the order database, turns each product's rows into an XML detail table, and writes the results
 * to the artwork database in one transaction. CreateArtworkTask drives the work. GetGroupRows and
 * GetArtworkDetailMessage shape the per-product detail for the SMT001 formats, and the static maps
 * filled in the static constructor decide which formats and products get that treatment. The
 * order's existing ArtworkTask rows are deleted at the start of the same batch, so running the
 * method again for an order replaces its tasks.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Data;

namespace ArtworkAgent
{
    public class ArtworkService
    {
        /// <summary>
        /// Name of the extra column that holds a nested XML table of mapped item values. It is
        /// filled only for SMT001 products whose FormatId is in formatDetailMessageMap.
        /// </summary>
        const string DetailsColumnName = "Details";

        /// <summary>
        /// Products of these types get no ArtworkTask row. If the order has any of them, it gets a
        /// single Tbl_CarelabelList row instead.
        /// </summary>
        static readonly HashSet<int> carelabelTypeSet;
        /// <summary>
        /// A product of this type is skipped when its first item row already carries a
        /// CustArtWork_PDF value.
        /// </summary>
        static readonly int nordarioType;
        /// <summary>
        /// Maps a FormatId to its detail columns. Each key becomes a column name in the Details
        /// XML, and each value names the item-query column the data is read from.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> formatDetailMessageMap;
        /// <summary>
        /// Maps a ProductCode to the columns whose distinct value combinations split its item rows
        /// into groups, one detail row per group. Products not listed stay as one group.
        /// </summary>
        static readonly Dictionary<string, string[]> productGroupMessageMap;

        static ArtworkService()
        {
            carelabelTypeSet = new HashSet<int> { 4, 5 };
            nordarioType = 6;

            formatDetailMessageMap = new Dictionary<string, Dictionary<string, string>> 
            {
                { "FMT001", new Dictionary<string, string>
                    {
                        { "款号", "ItemRowId"},
                        { "SZ", "var004"},
                        { "COLOR", "var006"},
                        { "BARCODE", "var007"},
                        { "UNITS", "OrderQty"},
                    }
                },
                { "FMT002", new Dictionary<string, string>
                    {
                        { "款号", "ItemRowId" },
                        { "STYLE_NAME", "var012" },
                        { "COLOR", "var006" },
                        { "PSIZE", "var004" },
                        { "EAN", "var007" },
                        { "QUANTITY", "OrderQty" },
                    }
                },
                { "FMT003", new Dictionary<string, string>
                    {
                        { "款号", "ItemRowId" },
                        { "SZ", "var004" },
                        { "STYLE", "var012" },
                        { "COLOR", "var006" },
                        { "BARCODE", "var007" },
                        { "ORIGINAL_PAIRS", "OrderQty" },
                    }
                },
                { "FMT004", new Dictionary<string, string>
                    {
                        { "款号", "ItemRowId" },
                        { "STYLE_NAME", "var012" },
                        { "COLOR", "var006" },
                        { "SIZES", "var004" },
                        { "SIZE_RATIO", "var021" },
                        { "Carton Id", "var007" },
                        { "Quantity", "OrderQty" },
                    }
                },
            };

            productGroupMessageMap = new Dictionary<string, string[]> 
            {
                { "SMT001-SM-SBL-R3ShoeBoxLabel", new string[] { "var012", "var006" } },
                { "SMT001-SM-SSL-R3ShoeLabel", new string[] { "var012", "var006" } },
            };
        }

		/// <summary>
		/// Rebuilds the ArtworkTask rows for order maximNo. All SQL is collected in
		/// cmdBatchExecuteList and runs only at the end, in one transaction on the artwork
		/// database. A failure while reading or building therefore leaves earlier tasks untouched,
		/// and a failure in the batch also rolls back the delete. If no product has a positive
		/// quantity, the batch holds only the DELETE, so the order's tasks are simply cleared.
		/// </summary>
		public static void CreateArtworkTask(string maximNo, string orderDbConnectStr, string artworkDbConnectStr)
		{
            bool CreateCarelabel = false;

            // Returns one row per ordered product with positive quantity. Its BrandId, ProductType
            // and FormatId drive the decisions in the loop below.
            string selectMaximSql = @"
SELECT  oh.MaximNO, oh.BrandId, oh.CustomerPO, p.ProductCode, p.ProductType, p.FormatId
FROM    T_OrderHeader oh INNER JOIN
        T_OrderProduct op ON oh.MaximNO = op.MaximNO INNER JOIN
        Tbl_Product p ON op.ProductCode = p.ProductCode
WHERE   oh.MaximNO = @MaximNO AND op.OrderQty > 0";

            // Returns one row per item with positive quantity, carrying every variable-data column
            // (ov.*). TplName and RdlxFileName are backslash paths built from the brand and the
            // product code with its "BrandId-" prefix removed; for example, BrandId B1 and
            // ProductCode B1-X9 give RdlxFileName \B1\X9\X9.rpx. TplName is NULL when no template
            // row matches. Rows are sorted by product and then by numeric ItemRowNO, and that
            // order carries into the XML.
            string selectColumnsSql = @"
SELECT  oi.ProductItemNO, oi.MaximNO, oi.OrderQty, oi.ProductCode, oh.CustomerPO, oh.BrandId, p.ProductType, p.FormatId,
        '\\' + oh.BrandId + '\\' + REPLACE(p.ProductCode, oh.BrandId + '-', '') + '\\ART' + tpl.TplName TplName,
        '\\' + oh.BrandId + '\\' + REPLACE(p.ProductCode, oh.BrandId + '-', '') + '\\' + REPLACE(p.ProductCode, oh.BrandId + '-', '') + '.rpx' RdlxFileName,
        op.CustArtWork_PDF, ov.*
FROM    T_OrderHeader oh INNER JOIN
        T_OrderProduct op ON oh.MaximNO = op.MaximNO INNER JOIN
		T_OrderProductItem oi ON op.OrderProductNO = oi.OrderProductNO INNER JOIN
		T_OrderProductItemVarData ov ON oi.ProductItemNO = ov.ProductItemNO INNER JOIN
		Tbl_Product p ON oi.ProductCode = p.ProductCode LEFT JOIN
        Tbl_ProductTpl tpl ON oi.ProductTplCode = tpl.ProductTplCode
WHERE   oh.MaximNO = @MaximNO AND oi.OrderQty > 0
ORDER BY oi.ProductCode, CONVERT(int, oi.ItemRowNO)";

            using (DBHelper orderDbHelper = new DBHelper(orderDbConnectStr))
			{
                DataTable tblProduct = orderDbHelper.ExecuteTable(selectMaximSql, new { MaximNO = maximNo });
                // The brand comes from the first product row and applies to the whole order. It is
                // null when the order has no qualifying product.
                string brandId = tblProduct.AsEnumerable().FirstOrDefault()?["BrandId"].ToString();

                // ToDictionary throws if the first query returns the same ProductCode twice, which
                // stops the run before anything is written.
                var productTypeMap = tblProduct.AsEnumerable().ToDictionary(k => k["ProductCode"].ToString(), v => Convert.ToInt32(v["ProductType"]));

                DataTable tblOrderPid = orderDbHelper.ExecuteTable(selectColumnsSql, new { MaximNO = maximNo });

                var cmdBatchExecuteList = new List<KeyValuePair<string, object>>();
                // The delete goes first in the batch so that the inserts below replace the order's
                // earlier tasks rather than add to them.
                cmdBatchExecuteList.Add(new KeyValuePair<string, object>("DELETE FROM ArtworkTask WHERE OrderNo=@MaximNO", new { MaximNO = maximNo }));

                //插入主表
                foreach (DataRow dr in tblProduct.Rows)
                {
                    string productCode = dr["ProductCode"].ToString();
                    string formatId = dr["FormatId"].ToString();

                    //插入水洗唛列表
                    if (carelabelTypeSet.Contains(productTypeMap[productCode]))
                    {
                        CreateCarelabel = true;
                        continue;
                    }

                    DataRow[] rows = tblOrderPid.AsEnumerable().Where(r => r["MaximNO"].ToString() == maximNo && r["ProductCode"].ToString() == productCode).ToArray();
                    // Skips a product that has no item rows. Also skips a product of nordarioType
                    // whose first item row already has a CustArtWork_PDF value.
                    if (rows.Length == 0 || (productTypeMap[productCode] == nordarioType && !string.IsNullOrWhiteSpace(rows[0]["CustArtWork_PDF"].ToString())))
                    {
                        continue;	//Nordario款号需匹配PDF，以下操作不执行
                    }

                    int status = 0;
                    // Clone copies only the column schema, so tableDetail starts empty but has
                    // every column of the item query.
                    DataTable tableDetail = tblOrderPid.Clone();
                    //如果TplName是空，单独表示为制绳工单
                    if (string.IsNullOrWhiteSpace(rows[0]["TplName"].ToString()))
                    {
                        // ToTable on the empty view keeps only these columns, so ItemRowId is the
                        // only variable-data column left in the XML. Status 2 marks these tasks;
                        // all other tasks keep status 0.
                        tableDetail = tableDetail.AsDataView().ToTable(false, "ProductItemNO", "MaximNO", "OrderQty", "ProductCode", "ItemRowId", "CustomerPO", "BrandId", "ProductType", "RdlxFileName");
                        status = 2;
                    }

                    //处理详情
                    if (brandId == "SMT001" && formatDetailMessageMap.ContainsKey(formatId))
                    {
                        tableDetail.Columns.Add(DetailsColumnName);

                        // Each group adds one detail row. The group's first row supplies the
                        // ordinary columns, and Details holds the XML of every row in the group.
                        // For SMT001-SM-SBL-R3ShoeBoxLabel, rows whose (var012, var006) values are
                        // (A, red), (A, red) and (A, blue) produce two detail rows, and the first
                        // has a two-row Details table.
                        foreach (var groupRows in GetGroupRows(productCode, rows))
                        {
                            tableDetail.AddRows(new DataRow[] { groupRows.First() });
                            // The row just appended is the last one, so its Details value is set
                            // through index Count - 1. AddRows left that cell empty because the
                            // source row has no Details column.
                            tableDetail.Rows[tableDetail.Rows.Count - 1][DetailsColumnName] = GetArtworkDetailMessage(formatDetailMessageMap[formatId], groupRows);
                        }
                    }
                    else
                    {
                        // AddRows copies by column name, so in the template-less case only the
                        // reduced columns are filled. Any DBNull becomes an empty string.
                        tableDetail.AddRows(rows);
                    }
                    tableDetail.Columns.Add("TotalQty");
                    // TotalQty is the sum of OrderQty over all of the product's item rows, not
                    // over one group, and the same value is written on every detail row. For
                    // example, quantities 100, 50 and 30 give 180 on each row. int.Parse throws on
                    // a value that is not an integer string.
                    tableDetail.SetRowValue("TotalQty", rows.Sum(r => int.Parse(r["OrderQty"].ToString())));
                    
                    // The table is wrapped in its own DataSet so that GetXml serializes only this
                    // product's detail rows into XmlData.
                    DataSet dsOneProduct = new DataSet();
                    dsOneProduct.Tables.Add(tableDetail);
                    cmdBatchExecuteList.Add(new KeyValuePair<string, object>("INSERT INTO ArtworkTask(OrderNo,ProductName,XmlData,Status)VALUES(@MaximNO,@ProductName,@XmlData,@Status)",
                       new
                       {
                           MaximNO = maximNo,
                           ProductName = productCode,
                           XmlData = dsOneProduct.GetXml(),
                           Status = status,
                       }));
                }

                //插入水洗唛列表
                if (CreateCarelabel)
                {
                    // Only one care-label row is added per order, however many care-label products
                    // it has.
                    cmdBatchExecuteList.Add(new KeyValuePair<string, object>("INSERT INTO Tbl_CarelabelList(OrderNo)VALUES(@MaximNO)", new { MaximNO = maximNo }));
                }

                using (DBHelper artworkDbHelper = new DBHelper(artworkDbConnectStr))
                {
                    // The batch runs on a separate connection string, the artwork database, not
                    // the one the rows were read from.
                    artworkDbHelper.ExecuteTransaction(cmdBatchExecuteList);
                }
			}
		}

        /// <summary>
        /// Turns a group of item rows into the XML of a new table whose columns are the map's keys.
        /// For each key, every row takes the value of the source column named by that key's value.
        /// A missing source column makes the row indexer throw, which aborts the whole task run.
        /// </summary>
        static string GetArtworkDetailMessage(Dictionary<string, string> columnMap, IEnumerable<DataRow> rows)
        {
            if (columnMap == null)
            {
                throw new ArgumentNullException("columnMap");
            }

            if (rows == null)
            {
                throw new ArgumentNullException("rows");
            }

            DataTable table = new DataTable();
            foreach (var colName in columnMap.Keys)
            {
                table.Columns.Add(colName);
            }

            foreach (DataRow row in rows)
            {
                DataRow newRow = table.NewRow();
                table.Rows.Add(newRow);

                foreach (var kv in columnMap)
                {
                    newRow[kv.Key] = row[kv.Value];
                }
            }

            DataSet ds = new DataSet { Tables = { table } };
            return ds.GetXml();
        }


        /// <summary>
        /// Splits a product's item rows into groups. Products listed in productGroupMessageMap are
        /// grouped by the distinct values of their listed columns; all other products come back as
        /// a single group holding every row. Grouped rows belong to a copied table, not to
        /// tblOrderPid.
        /// </summary>
        static IEnumerable<IEnumerable<DataRow>> GetGroupRows(string productCode, IEnumerable<DataRow> rows)
        {
            if (productGroupMessageMap.ContainsKey(productCode))
            {
                return rows.Group(productGroupMessageMap[productCode]);
            }
            else
            {
                return new IEnumerable< DataRow>[]{ rows };
            }
        }
    }
}
