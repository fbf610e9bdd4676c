/*
 * Tests of row objects built from field definitions: SQL text for insert and update, change
 * tracking and reset, sorting by a field, JSON round trips and the state after deleting. Rows()
 * defines a table named person with an integer key id and three data fields. Row() initializes a
 * row from that collection and adds it before setting its fields.
 */
using System;
using PelteLin.NET;
using Xunit;

namespace CDCOCTI.Tests
{
    public class PelteLinObjectTests
    {
        /// <summary>
        /// The statements are only built and compared as text; these tests never execute them.
        /// </summary>
        private readonly SJDBProperty dbp = new SJDBProperty("MSSQL", "Data Source=127.0.0.1");

        private static PelteLinObjects Rows()
        {
            var defs = new SWDataFieldDefs("person");
            // The id field carries the key flag, so inserts leave it out and updates use it in the
            // WHERE clause.
            defs.addField("id", PelteLinConstants.INTEGER, PelteLinConstants.FT_DATABASE | PelteLinConstants.FT_DBKEYID);
            defs.addField("name", PelteLinConstants.VARCHAR, PelteLinConstants.FT_DATABASE);
            defs.addField("born", PelteLinConstants.DATE, PelteLinConstants.FT_DATABASE);
            defs.addField("score", PelteLinConstants.DOUBLE, PelteLinConstants.FT_DATABASE);
            return new PelteLinObjects(defs);
        }

        private static PelteLinObject Row(PelteLinObjects rows, string name, string score)
        {
            var row = new PelteLinObject();
            row.initObject(rows);
            rows.Add(row);
            row.Fields.setStringField("name", name);
            row.Fields.setDateField("born", new DateTime(1990, 2, 3));
            // The score is set through its text form, so parsing of values such as "1.5", "-1" and
            // "3.25" is tested as well.
            row.getFieldByName("score").AsString = score;
            return row;
        }

        [Fact]
        public void NewRowInsertsWithoutIdentityKey()
        {
            var row = Row(Rows(), "O'Brien", "1.5");
            string sql = "";
            // The key is left out, the quote in O'Brien is doubled, the date is written as
            // yyyy-MM-dd, and an identity query is appended to read back the new id.
            Assert.Equal(1, row.Fields.buildInsertStmt(dbp, "person", ref sql));
            Assert.Equal("INSERT INTO person (name, born, score) VALUES ('O''Brien', '1990-02-03', 1.5);SELECT @@IDENTITY AS id", sql);
        }

        [Fact]
        public void ChangedFieldIsUpdatedAndCanBeReset()
        {
            var row = Row(Rows(), "Anna", "2");
            row.Fields.valueToIDField(7);
            // setOrgData takes the current values as the stored state, so the row counts as
            // unchanged and the update text is empty.
            row.setOrgData();
            Assert.False(row.isChanged());
            Assert.Equal("", row.Fields.buildUpdateStmt(dbp, "person"));
            row.Fields.setStringField("name", "Berta");
            Assert.True(row.isChanged());
            // Only the changed field is in SET, and the key 7 is in WHERE.
            Assert.Equal("UPDATE person SET name = 'Berta' WHERE id = 7", row.Fields.buildUpdateStmt(dbp, "person"));
            // resetData restores the values saved by setOrgData, so the row counts as unchanged
            // again.
            row.resetData();
            Assert.False(row.isChanged());
            Assert.Equal("Anna", row.getFieldValString("name", "?"));
            Assert.Equal("7", row.IDString);
        }

        [Fact]
        public void RowsSortBySortfieldBothWays()
        {
            var rows = Rows();
            Row(rows, "a", "3.25");
            Row(rows, "b", "-1");
            Row(rows, "c", "3.5");
            // MaxIdx is the last index: 2 for three rows.
            Assert.Equal(2, rows.MaxIdx);
            rows.Sortfield = "score";
            rows.Sort();
            // Scores compare as numbers: -1, 3.25 and 3.5 give the order b, a, c.
            Assert.Equal("b a c", rows[0].getFieldValString("name", "") + " " + rows[1].getFieldValString("name", "") + " " + rows[2].getFieldValString("name", ""));
            rows.SortAscending = false;
            rows.Sort();
            Assert.Equal("c", rows[0].getFieldValString("name", ""));

            var close = Rows();
            close.Sortfield = "score";
            // Values 0.0001 apart and values 6,000,000 apart both compare in the right order.
            Assert.True(Row(close, "p", "0.0001").CompareTo(Row(close, "q", "0.0002")) < 0);
            Assert.True(Row(close, "r", "3000000").CompareTo(Row(close, "s", "-3000000")) > 0);
        }

        [Fact]
        public void JsonRoundTripsTheValues()
        {
            var rows = Rows();
            // The name holds a quote and a backslash, which JSON text must escape, as well as a
            // comma and a colon, which separate JSON members.
            var row = Row(rows, "Anna \"A\", B: C\\D", "2.75");
            var copy = new PelteLinObject();
            copy.initObject(rows);
            // fromJSON fills a row initialized from the same definitions as the source row.
            copy.fromJSON(row.toJSON());
            Assert.Equal(row.toJSON(), copy.toJSON());
            Assert.Equal("Anna \"A\", B: C\\D", copy.getFieldValString("name", ""));
            Assert.Equal(new DateTime(1990, 2, 3), copy.getFieldValDate("born", DateTime.MinValue));
            Assert.Equal(2.75, copy.getFieldValDouble("score", 0));
        }

        [Fact]
        public void DeleteMeMarksNewAndStoredRows()
        {
            var rows = Rows();
            var fresh = Row(rows, "a", "1");
            fresh.deleteMe();
            // A row that was only created becomes OS_DELETED.
            Assert.Equal(PelteLinConstants.OS_DELETED, fresh.State);
            var stored = Row(rows, "b", "1");
            stored.State = PelteLinConstants.OS_NORM;
            stored.deleteMe();
            // A row in state OS_NORM becomes OS_DELETE instead.
            Assert.Equal(PelteLinConstants.OS_DELETE, stored.State);
        }
    }
}
