/*
 * Tests the SWUtilDB helpers, SJDBProperty and the row classes against the person table of
 * DatabaseFixture. All tests of the class share one database, so rows from other tests stay in the
 * table, and queries select by the ids a test inserted itself or by names no other test uses. The
 * checks cover reading values with defaults for missing rows, NULLs and failing queries, schema
 * checks, transactions and their failure paths, BLOB transfer, the SJQuery pool, and a full
 * insert, update, read-back and delete cycle through PelteLinObject.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using PelteLin.NET;
using Xunit;

namespace CDCOCTI.Tests
{
    public class DatabaseTests : IClassFixture<DatabaseFixture>
    {
        private readonly string cs;

        public DatabaseTests(DatabaseFixture fixture)
        {
            cs = fixture.ConnectionString;
        }

        /// <summary>
        /// Inserts a person with fixed values and returns the new identity; n is spliced in as raw
        /// SQL, so passing "NULL" stores a null.
        /// </summary>
        private int Insert(string name, string n)
        {
            return SWUtilDB.execInsertAndGetID(cs, "INSERT INTO person (name, born, score, amount, small, tiny, big, n, active) VALUES ('" + name
                + "', convert(datetime, '2001-02-03 04:05:06', 120), 1.5, 12.25, 300, 7, 5000000000, " + n + ", 1)");
        }

        [Fact]
        public void QueriesGiveValuesOrTheirDefaults()
        {
            int id = Insert("Anna", "41");
            // The row with a NULL n sits between two others, so NULL reads and list reads are both
            // exercised.
            Insert("Null", "NULL");
            Insert("Berta", "43");
            Assert.True(id > 0);
            Assert.Equal("Anna", SWUtilDB.getStringByQuery(cs, "SELECT name FROM person WHERE id = " + id, "name", "?"));
            Assert.Equal("?", SWUtilDB.getStringByQuery(cs, "SELECT name FROM person WHERE id = -1", "name", "?"));
            Assert.Equal(41, SWUtilDB.getIntegerByQuery(cs, "SELECT n FROM person WHERE id = " + id, "n", -1));
            Assert.Equal(-1, SWUtilDB.getIntegerByQuery(cs, "SELECT n FROM person WHERE name = 'Null'", "n", -1));
            // A failing query, here on a table that does not exist, also gives the default instead
            // of throwing.
            Assert.Equal(-1, SWUtilDB.getIntegerByQuery(cs, "SELECT n FROM nowhere", "n", -1));
            Assert.Equal(5000000000L, SWUtilDB.getLongByQuery(cs, "SELECT big FROM person WHERE id = " + id, "big", -1));
            // The three rows just inserted match, with n values 41, NULL and 43. This form leaves
            // the NULL out, while the form below with 2 and false gives 41 and 0.
            Assert.Equal(new List<int> { 41, 43 }, SWUtilDB.getIntegersByQuery(cs, "SELECT n FROM person WHERE id >= " + id + " ORDER BY id", "n", 0));
            Assert.Equal(new List<int> { 41, 0 }, SWUtilDB.getIntegersByQuery(cs, "SELECT n FROM person WHERE id >= " + id + " ORDER BY id", "n", 2, false));
            // execQuery returns the affected row count, 2 here, and -1 when the statement fails.
            Assert.Equal(2, SWUtilDB.execQuery(cs, "UPDATE person SET score = 2 WHERE name IN ('Anna', 'Berta')"));
            Assert.Equal(-1, SWUtilDB.execQuery(cs, "UPDATE nowhere SET x = 1"));
            Assert.True(SWUtilDB.existsRecord(cs, "SELECT id FROM person WHERE name = 'Berta'"));
            Assert.False(SWUtilDB.existsRecord(cs, "SELECT id FROM person WHERE name = 'Cora'"));
        }

        [Fact]
        public void IntegerQueriesReadCountsAndIdentityKeys()
        {
            SWUtilDB.execQuery(cs, "CREATE TABLE city (id INTEGER PRIMARY KEY AUTOINCREMENT, name nvarchar(50))");
            // The table is new, so identities start at 1 and the returned ids are exactly 1 and 2.
            Assert.Equal(1, SWUtilDB.execInsertAndGetID(cs, "INSERT INTO city (name) VALUES ('Bremen')"));
            Assert.Equal(2, SWUtilDB.execInsertAndGetID(cs, "INSERT INTO city (name) VALUES ('Kiel')"));
            Assert.Equal(2, SWUtilDB.getIntegerByQuery(cs, "SELECT COUNT(*) AS n FROM city", "n", -1));
            Assert.Equal(2, SWUtilDB.getIntegerByQuery(cs, "SELECT id FROM city WHERE name = 'Kiel'", "id", -1));
            Assert.Equal(new List<int> { 1, 2 }, SWUtilDB.getIntegersByQuery(cs, "SELECT id FROM city ORDER BY id", "id", 0));
        }

        [Fact]
        public void ExistsChecksLookAtTheSchemaAndTheData()
        {
            SWUtilDB.execQuery(cs, "CREATE TABLE IF NOT EXISTS visit (id INTEGER PRIMARY KEY, person int, CONSTRAINT fk_visit_person FOREIGN KEY (person) REFERENCES person (id))");
            SWUtilDB.execQuery(cs, "CREATE INDEX IF NOT EXISTS ix_person_name ON person (name)");
            // The doubled quote is SQL escaping, so the stored name holds a single quote, and
            // existsData is given that name unescaped.
            Insert("O''Hara", "1");
            using (var con = new SqlConnection(cs))
            {
                con.Open();
                var cmd = new SqlCommand("", con);
                Assert.True(SWUtilDB.existsTable(cmd, "visit"));
                Assert.False(SWUtilDB.existsTable(cmd, "nowhere"));
                Assert.True(SWUtilDB.existsField(cmd, "person", "born"));
                Assert.False(SWUtilDB.existsField(cmd, "person", "died"));
                Assert.True(SWUtilDB.existsIndex(cmd, "person", "ix_person_name"));
                Assert.False(SWUtilDB.existsIndex(cmd, "visit", "ix_person_name"));
                Assert.True(SWUtilDB.existsConstraint(cmd, "fk_visit_person"));
                Assert.False(SWUtilDB.existsConstraint(cmd, "fk_other"));
                Assert.True(SWUtilDB.existsData(cmd, "person", "name", "O'Hara"));
                // Adding the condition n = "2" excludes this row, whose n is 1.
                Assert.False(SWUtilDB.existsData(cmd, "person", "name", "O'Hara", "n", "2"));
            }
        }

        [Fact]
        public void ReaderGettersWidenTheirTypes()
        {
            // This row's n is NULL, so the int getter falls back to the -1 default further down.
            int id = Insert("Cora", "NULL");
            using (var con = new SqlConnection(cs))
            {
                con.Open();
                using (var reader = new SqlCommand("SELECT * FROM person WHERE id = " + id, con).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("Cora", SWUtilDB.getStringFromReader(reader, "name"));
                    Assert.Equal("-", SWUtilDB.getStringFromReader(reader, "nothing", "-"));
                    Assert.Equal(7, SWUtilDB.getIntFromReader(reader, "tiny"));
                    Assert.Equal(300, SWUtilDB.getIntFromReader(reader, "small"));
                    Assert.Equal(-1, SWUtilDB.getIntFromReader(reader, "n", -1));
                    // 5000000000 does not fit an int, so the int getter throws rather than
                    // truncating.
                    Assert.Throws<Exception>(() => SWUtilDB.getIntFromReader(reader, "big"));
                    Assert.Equal(5000000000L, SWUtilDB.getLongFromReader(reader, "big"));
                    Assert.Equal(1.5, SWUtilDB.getFloatFromReader(reader, "score"));
                    // The decimal(10,2) column also reads through the float getter.
                    Assert.Equal(12.25, SWUtilDB.getFloatFromReader(reader, "amount"));
                    Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6), SWUtilDB.getDateTimeFromReader(reader, "born", DateTime.MinValue));
                }
            }
        }

        [Fact]
        public void DatabasePropertyRunsQueriesTransactionsAndBlobs()
        {
            // The connection string is given without credentials; open adds them, and the result
            // must equal the fixture's string.
            var dbp = new SJDBProperty("MSSQL", cs.Replace(";User ID=sa;Password=pw", ""));
            Assert.True(dbp.open("sa", "pw"));
            Assert.Equal(cs, dbp.ConnectionString);
            var quoted = new SJDBProperty("MSSQL", cs.Replace(";User ID=sa;Password=pw", ""));
            // A password containing ';' and a catalog setting must stay one quoted value, so the
            // parsed catalog remains the original one.
            Assert.True(quoted.open("sa", "pw;Initial Catalog=other"));
            var parsed = new SqlConnectionStringBuilder(quoted.ConnectionString);
            Assert.Equal("pw;Initial Catalog=other", parsed.Password);
            Assert.Equal("pelte", parsed.InitialCatalog);
            int id = Insert("Dora", "44");
            Assert.True(dbp.existsRecord("SELECT id FROM person WHERE name = 'Dora'"));
            Assert.Equal(44, dbp.getInt("SELECT n FROM person WHERE id = " + id, "n"));
            Assert.Equal("Dora", dbp.getStr("SELECT name FROM person WHERE id = " + id, "name"));
            Assert.Equal(1.5, dbp.getDouble("SELECT score FROM person WHERE id = " + id, "score"));
            Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6), dbp.getDate("SELECT born FROM person WHERE id = " + id, "born"));
            // Unlike SWUtilDB.execQuery, the property's execQuery lets the SqlException through.
            Assert.Throws<SqlException>(() => dbp.execQuery("UPDATE nowhere SET x = 1"));

            Assert.True(dbp.startTransaction());
            Assert.True(dbp.execQuery("UPDATE person SET n = 45 WHERE id = " + id));
            Assert.True(dbp.commit());
            Assert.True(dbp.startTransaction());
            Assert.True(dbp.execQuery("UPDATE person SET n = 46 WHERE id = " + id));
            Assert.True(dbp.rollback());
            // The rolled-back 46 is gone and the committed 45 remains.
            Assert.Equal(45, dbp.getInt("SELECT n FROM person WHERE id = " + id, "n"));
            Assert.True(dbp.startTransaction());
            Assert.True(dbp.execQuery("UPDATE person SET n = 47 WHERE id = " + id));
            // Closing the transaction's connection makes commit report false, and rollback below
            // as well, and the 47 update is not kept.
            dbp.getConnectionOfTransaction().Close();
            Assert.False(dbp.commit());
            Assert.True(dbp.startTransaction());
            dbp.getConnectionOfTransaction().Close();
            Assert.False(dbp.rollback());
            Assert.Equal(45, dbp.getInt("SELECT n FROM person WHERE id = " + id, "n"));
            // No server listens on a free port, so with a one-second timeout startTransaction
            // fails and returns false.
            dbp.ConnectionString = "Data Source=127.0.0.1," + TestEnv.FreePort() + ";User ID=sa;Password=pw;Connect Timeout=1";
            Assert.False(dbp.startTransaction());
            dbp.ConnectionString = cs;
            Assert.True(dbp.startTransaction());
            Assert.True(dbp.commit());

            string file = Path.Combine(TestEnv.Home, "blob.bin");
            File.WriteAllBytes(file, new byte[] { 0, 1, 254, 255, 10, 13 });
            Assert.True(dbp.storeFileInBLOB("SELECT id, name, data FROM person WHERE id = " + id, "data", file));
            Assert.True(dbp.getBLOBinFile("SELECT data FROM person WHERE id = " + id, "data", file + ".copy"));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(file + ".copy"));
            // A source file that does not exist makes storeFileInBLOB return false, and no such
            // file is created.
            Assert.False(dbp.storeFileInBLOB("SELECT id, name, data FROM person WHERE id = " + id, "data", file + ".missing"));
            Assert.False(File.Exists(file + ".missing"));

            var taken = new List<SJQuery>();
            // Twenty-one queries are taken without freeing any, so the 21st has Index 20 and the
            // next one is a new instance; a freed query is handed out again.
            for (int i = 0; i < 21; i++)
            {
                taken.Add(dbp.SJQuery);
            }
            Assert.Equal(20, taken[20].Index);
            Assert.NotSame(taken[20], dbp.SJQuery);
            taken[3].setFree();
            Assert.Same(taken[3], dbp.SJQuery);
        }

        [Fact]
        public void RowIsInsertedUpdatedReadBackAndDeleted()
        {
            var dbp = new SJDBProperty("MSSQL", cs);
            Assert.True(dbp.open("sa", "pw"));
            var defs = new SWDataFieldDefs("person");
            // id is both a database field and the identity key, so the insert leaves it out and
            // the row is expected to get the generated id back.
            defs.addField("id", PelteLinConstants.INTEGER, PelteLinConstants.FT_DATABASE | PelteLinConstants.FT_DBKEYID);
            defs.addField("name", PelteLinConstants.VARCHAR, PelteLinConstants.FT_DATABASE);
            defs.addField("born", PelteLinConstants.TIMESTAMP, PelteLinConstants.FT_DATABASE);
            defs.addField("amount", PelteLinConstants.NUMERIC, PelteLinConstants.FT_DATABASE);
            defs.addField("active", PelteLinConstants.BOOLEAN, PelteLinConstants.FT_DATABASE);
            var rows = new PelteLinObjects(defs);
            var row = new PelteLinObject();
            row.initObject(rows);
            row.Fields.setStringField("name", "Emma");
            row.Fields.setDateField("born", new DateTime(1999, 12, 31, 23, 59, 58));
            // These are set through AsString, so the text is parsed by each field's datatype.
            row.getFieldByName("amount").AsString = "7.5";
            row.getFieldByName("active").AsString = "1";
            Assert.True(row.storeInRecord(dbp));
            int id = row.getFieldValInteger("id", -1);
            Assert.True(id > 0);

            row.Fields.setStringField("name", "Emma Q");
            // Only the name changed, so this second store is expected to write it to the same
            // record.
            Assert.True(row.storeInRecord(dbp));
            var copy = new PelteLinObject();
            copy.initObject(rows);
            SJQuery q = dbp.SJQuery;
            q.SQL = "SELECT id, name, born, amount, active FROM person WHERE id = " + id;
            q.open();
            Assert.True(q.ResultSet.Read());
            Assert.True(copy.readFromRecord(dbp, q.ResultSet));
            q.setFree();
            // Equal JSON shows that the row read back matches the stored one in every field.
            Assert.Equal(row.toJSON(), copy.toJSON());
            Assert.Equal("Emma Q", copy.getFieldValString("name", ""));

            // After deleteMe, storeInRecord removes the record, as the existence check then
            // confirms.
            copy.deleteMe();
            Assert.True(copy.storeInRecord(dbp));
            Assert.False(dbp.existsRecord("SELECT id FROM person WHERE id = " + id));

            var nowhere = new SWDataFieldDefs("nowhere");
            nowhere.addField("name", PelteLinConstants.VARCHAR, PelteLinConstants.FT_DATABASE);
            var lost = new PelteLinObject();
            lost.initObject(new PelteLinObjects(nowhere));
            lost.Fields.setStringField("name", "Flora");
            // Storing into a table that does not exist fails, and the row still reports its
            // changes because no snapshot was taken.
            Assert.False(lost.storeInRecord(dbp));
            Assert.True(lost.isChanged());
        }
    }
}
