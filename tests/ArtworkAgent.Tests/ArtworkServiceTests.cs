using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;
using Xunit;

namespace ArtworkAgent.Tests
{
    public class ArtworkServiceTests : IDisposable
    {
        readonly string dataFolder;
        readonly TdsServer server;

        public ArtworkServiceTests()
        {
            // xUnit creates a new instance for each test, so the GUID gives every test its own
            // empty databases, apart from parallel or leftover runs.
            dataFolder = Path.Combine(Path.GetTempPath(), "ArtworkAgent.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataFolder);
            // The scripts are read from the Sql folder beside the test assembly, so they must be
            // copied to the build output.
            Execute("OrderDb", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "OrderDb.sql")));
            Execute("ArtworkDb", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "ArtworkDb.sql")));
            // Port 0 lets the operating system pick a free port; Run reads the actual one back
            // through server.Port.
            server = new TdsServer(0, dataFolder);
        }

        public void Dispose()
        {
            server.Dispose();
            // The server is stopped first so that it accepts no new connection to the files being
            // deleted.
            Directory.Delete(dataFolder, true);
        }

        [Fact]
        public void CreatesOneTaskPerProductWithItemsInRowOrderAndReplacesEarlierTasks()
        {
            // Two items carry this 2500-character barcode, so XmlData must go beyond 4000
            // characters, the longest nvarchar short of nvarchar(max), as asserted below.
            string longBarcode = new string('7', 2500);
            AddOrder("M1", "BR001");
            AddProduct("M1", "BR001-TAG", 1, "", "Tag.rdlx", null);
            AddItem("M1", "BR001-TAG", "I1", "10", 20, "S1", "Red", longBarcode);
            // ItemRowNo is text: as strings "10" sorts before "2", so the expected order I2, I1
            // below shows items are ordered by row number as a number.
            AddItem("M1", "BR001-TAG", "I2", "2", 10, "S1", "Red", longBarcode);

            Run("M1");
            // The second run for the same order must replace the first run's task rather than add
            // one, which Assert.Single checks.
            Run("M1");

            List<object[]> tasks = Execute("ArtworkDb", "SELECT ProductName, Status, XmlData FROM ArtworkTask WHERE OrderNo = 'M1'");
            Assert.Single(tasks);
            Assert.Equal("BR001-TAG", tasks[0][0]);
            // SQLite returns integers as long, hence 0L; a type 1 product with a template gets
            // status 0.
            Assert.Equal(0L, tasks[0][1]);
            Assert.True(((string)tasks[0][2]).Length > 4000);
            DataTable items = ReadXml(tasks[0][2]);
            Assert.Equal(new[] { "I2", "I1" }, items.AsEnumerable().Select(r => r["ProductItemNO"].ToString()));
            // TotalQty is the OrderQty total, 20 + 10 = 30, repeated on each item.
            Assert.All(items.AsEnumerable(), r => Assert.Equal("30", r["TotalQty"]));
            Assert.All(items.AsEnumerable(), r => Assert.Equal(longBarcode, r["var007"]));
        }

        [Fact]
        public void RopeOrderWithoutTemplateHasStatusTwoAndOnlyItsColumns()
        {
            AddOrder("M2", "BR001");
            // A null template name skips the Tbl_ProductTpl row, so this product has no template.
            AddProduct("M2", "BR001-ROPE", 1, "", null, null);
            AddItem("M2", "BR001-ROPE", "I1", "1", 5, "S1", "Red", "111");

            Run("M2");

            List<object[]> tasks = Execute("ArtworkDb", "SELECT Status, XmlData FROM ArtworkTask WHERE OrderNo = 'M2'");
            // Same product type as the first test but with no template, so the status is 2 instead
            // of 0.
            Assert.Equal(2L, Assert.Single(tasks)[0]);
            DataTable items = ReadXml(tasks[0][1]);
            Assert.Equal(new[] { "ProductItemNO", "MaximNO", "OrderQty", "ProductCode", "ItemRowId", "CustomerPO", "BrandId", "ProductType", "RdlxFileName", "TotalQty" },
                         items.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // AddItem stores the row id as 'R' || itemRowNo, so itemRowNo "1" becomes "R1".
            Assert.Equal("R1", Assert.Single(items.AsEnumerable())["ItemRowId"]);
        }

        [Fact]
        public void Smt001ShoeBoxLabelIsGroupedByStyleAndColourWithDetailsInItsFormat()
        {
            AddOrder("M3", "SMT001");
            AddProduct("M3", "SMT001-SM-SBL-R3ShoeBoxLabel", 1, "FMT002", "ShoeBox.rdlx", null);
            AddItem("M3", "SMT001-SM-SBL-R3ShoeBoxLabel", "I1", "1", 3, "StyleA", "Red", "111");
            AddItem("M3", "SMT001-SM-SBL-R3ShoeBoxLabel", "I2", "2", 4, "StyleA", "Red", "222");
            AddItem("M3", "SMT001-SM-SBL-R3ShoeBoxLabel", "I3", "3", 5, "StyleA", "Blue", "333");

            Run("M3");

            DataTable groups = ReadXml(Assert.Single(Execute("ArtworkDb", "SELECT XmlData FROM ArtworkTask WHERE OrderNo = 'M3'"))[0]);
            // Three items make two style and colour pairs, StyleA Red (I1, I2) and StyleA Blue
            // (I3), so two group rows, each carrying the full total 3 + 4 + 5 = 12.
            Assert.Equal(2, groups.Rows.Count);
            Assert.All(groups.AsEnumerable(), r => Assert.Equal("12", r["TotalQty"]));

            // Each group's Details column holds its own XML document, parsed again with ReadXml.
            DataTable details = ReadXml(groups.Rows[0]["Details"]);
            Assert.Equal(new[] { "款号", "STYLE_NAME", "COLOR", "PSIZE", "EAN", "QUANTITY" }, details.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "111", "222" }, details.AsEnumerable().Select(r => r["EAN"].ToString()));
            Assert.Equal("333", Assert.Single(ReadXml(groups.Rows[1]["Details"]).AsEnumerable())["EAN"]);
        }

        [Fact]
        public void CareLabelGetsNoTaskButTheOrderGetsOneCarelabelListRow()
        {
            AddOrder("M4", "BR001");
            AddProduct("M4", "BR001-CARE", 4, "", "Care.rdlx", null);
            // Product types 4 and 5 give no task, and the order gets one Tbl_CarelabelList row,
            // not one per product.
            AddProduct("M4", "BR001-CARE2", 5, "", "Care.rdlx", null);
            AddItem("M4", "BR001-CARE", "I1", "1", 5, "S1", "Red", "111");
            AddItem("M4", "BR001-CARE2", "I2", "1", 5, "S1", "Red", "111");

            Run("M4");

            Assert.Empty(Execute("ArtworkDb", "SELECT * FROM ArtworkTask"));
            Assert.Equal("M4", Assert.Single(Execute("ArtworkDb", "SELECT OrderNo FROM Tbl_CarelabelList"))[0]);
        }

        [Fact]
        public void NordarioProductIsSkippedOnlyWhenItHasACustomerPdf()
        {
            AddOrder("M5", "BR001");
            // Same product type, once with a customer PDF name in T_OrderProduct and once with
            // null; only the one without a PDF may get a task.
            AddProduct("M5", "BR001-NOR-PDF", 6, "", "Nor.rdlx", "artwork.pdf");
            AddProduct("M5", "BR001-NOR", 6, "", "Nor.rdlx", null);
            AddItem("M5", "BR001-NOR-PDF", "I1", "1", 5, "S1", "Red", "111");
            AddItem("M5", "BR001-NOR", "I2", "1", 5, "S1", "Red", "111");

            Run("M5");

            Assert.Equal("BR001-NOR", Assert.Single(Execute("ArtworkDb", "SELECT ProductName FROM ArtworkTask"))[0]);
        }

        [Fact]
        public void FailingStatementRollsBackAndKeepsTheEarlierTasks()
        {
            AddOrder("M6", "BR001");
            AddProduct("M6", "BR001-TAG", 1, "", "Tag.rdlx", null);
            AddProduct("M6", "BR001-CARE", 4, "", "Care.rdlx", null);
            AddItem("M6", "BR001-TAG", "I1", "1", 5, "S1", "Red", "111");
            AddItem("M6", "BR001-CARE", "I2", "1", 5, "S1", "Red", "111");
            Run("M6");
            // Marks the existing task and drops the table the second run writes care-label rows
            // to, so that run fails; the assertions show its replacement of the task was rolled
            // back.
            Execute("ArtworkDb", "UPDATE ArtworkTask SET XmlData = 'earlier'; DROP TABLE Tbl_CarelabelList;");

            SqlException ex = Assert.Throws<SqlException>(() => Run("M6"));

            Assert.Contains("Tbl_CarelabelList", ex.Message);
            Assert.Equal("earlier", Assert.Single(Execute("ArtworkDb", "SELECT XmlData FROM ArtworkTask"))[0]);
        }

        void Run(string maximNo)
        {
            string connectStr = "Data Source=localhost," + server.Port + ";User ID=test;Password=test;Initial Catalog=";
            ArtworkService.CreateArtworkTask(maximNo, connectStr + "OrderDb", connectStr + "ArtworkDb");
        }

        void AddOrder(string maximNo, string brandId)
        {
            // Inserts use positional VALUES, so the column order of the tables in the scripts must
            // match these argument lists.
            Execute("OrderDb", "INSERT INTO T_OrderHeader VALUES(@p0, @p1, 'PO-1')", maximNo, brandId);
        }

        void AddProduct(string maximNo, string productCode, int productType, string formatId, string tplName, string custPdf)
        {
            Execute("OrderDb", "INSERT INTO Tbl_Product VALUES(@p0, @p1, @p2)", productCode, productType, formatId);
            // @p0 fills two columns with the product code; a null custPdf is stored as NULL.
            Execute("OrderDb", "INSERT INTO T_OrderProduct VALUES(@p0, @p1, @p0, 1, @p2)", productCode, maximNo, custPdf);
            if (tplName != null)
            {
                Execute("OrderDb", "INSERT INTO Tbl_ProductTpl VALUES(@p0, @p1)", productCode, tplName);
            }
        }

        void AddItem(string maximNo, string productCode, string productItemNo, string itemRowNo, int orderQty, string style, string colour, string barcode)
        {
            // @p1 fills three columns with the product code.
            Execute("OrderDb", "INSERT INTO T_OrderProductItem VALUES(@p0, @p1, @p2, @p1, @p1, @p3, @p4)", productItemNo, productCode, maximNo, itemRowNo, orderQty);
            Execute("OrderDb", "INSERT INTO T_OrderProductItemVarData VALUES(@p0, 'R' || @p1, 'M', @p2, @p3, @p4, NULL)", productItemNo, itemRowNo, colour, barcode, style);
        }

        List<object[]> Execute(string database, string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, database + ".db")))
            using (SqliteCommand cmd = db.CreateCommand())
            {
                db.Open();
                cmd.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    // Null arguments are bound as DBNull so that they store SQL NULL.
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Loads the XML text into a DataSet and returns its first table; a document with no table
        /// makes Tables[0] throw.
        /// </summary>
        static DataTable ReadXml(object xml)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(new StringReader((string)xml));
            return ds.Tables[0];
        }
    }
}
