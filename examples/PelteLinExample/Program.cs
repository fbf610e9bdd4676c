// Example: PelteLin.NET used as a caller would. The database part needs the SQL Server stand-in
// (README); its connection string is the first argument.
using System;
using System.Threading;
using System.Windows.Forms;
using PelteLin.NET;

namespace PelteLinExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Each line prints a value next to its round trip, so the two can be compared by eye.
            string encoded = PelteLin64.encode64("Hello, PelteLin!");
            Console.WriteLine("encode64: " + encoded + " -> decode64: " + PelteLin64.decode64(encoded));
            string secret = PelteLin64.encryptBase64(encoded, "Key0815");
            Console.WriteLine("encryptBase64: " + secret + " -> decryptBase64: " + PelteLin64.decryptBase64(secret, "Key0815"));
            Console.WriteLine("getLongIntAsBase64(4711, 6): " + PelteLin64.getLongIntAsBase64(4711, 6) + " -> " + PelteLin64.getBase64AsLongInt(PelteLin64.getLongIntAsBase64(4711, 6)));

            var counts = new CountHelpers();
            counts.Start("import", "reading rows");
            Thread.Sleep(20);
            counts.Split("import", "half");
            counts.IncrementCounter("import", "rows");
            // The same counter is named here in upper case, so the printed count shows how
            // CountHelpers matches names that differ only in case.
            counts.IncrementCounter("IMPORT", "rows");
            counts.End("import");
            Console.WriteLine("CountHelpers: rows " + counts.GetCounter("import", "rows") + " in " + counts.GetDuration("import").TotalMilliseconds + " ms");

            // From the StringExtensions code: Left(5) gives "Pelte", Right(3) gives "Lin", and
            // MD5Hash gives the hash bytes as hex pairs joined by dashes (BitConverter.ToString).
            // AddIfNotEmpty gives "a;b" because "a" is not empty.
            Console.WriteLine("StringExtensions: " + "PelteLin".Left(5) + " " + "PelteLin".Right(3) + " " + "abc".MD5Hash() + " " + "a".AddIfNotEmpty("b", ";"));

            var combo = new ComboBox();
            combo.Items.AddRange(new object[] { "red", "green" });
            // "blue" is not among the items, so the printed text, item count and first item show
            // what SetTextInCombo does with such a value.
            SWUtilForm.SetTextInCombo(combo, "blue");
            Console.WriteLine("SetTextInCombo: " + combo.Text + " (" + combo.Items.Count + " items, first " + combo.Items[0] + ")");

            // The database part runs only when a connection string is given as the first argument.
            if (args.Length > 0)
            {
                SWUtilDB.execQuery(args[0], "CREATE TABLE IF NOT EXISTS city (id INTEGER PRIMARY KEY AUTOINCREMENT, name nvarchar(50), founded datetime)");
                // The returned id is put into the next query's text, so that query reads back the
                // row just inserted.
                int id = SWUtilDB.execInsertAndGetID(args[0], "INSERT INTO city (name, founded) VALUES ('Bremen', " + SWUtilDB.asSQLDateString(new DateTime(782, 1, 1)) + ")");
                Console.WriteLine("SWUtilDB: city " + id + " is " + SWUtilDB.getStringByQuery(args[0], "SELECT name FROM city WHERE id = " + id, "name", "?"));

                var dbp = new SJDBProperty("MSSQL", args[0]);
                // open is called before storeInRecord uses dbp at 673.
                dbp.open("", "");
                var defs = new SWDataFieldDefs("city");
                // The flags are combined with |, so the id field carries both FT_DATABASE and
                // FT_DBKEYID.
                defs.addField("id", PelteLinConstants.INTEGER, PelteLinConstants.FT_DATABASE | PelteLinConstants.FT_DBKEYID);
                defs.addField("name", PelteLinConstants.VARCHAR, PelteLinConstants.FT_DATABASE);
                defs.addField("founded", PelteLinConstants.DATE, PelteLinConstants.FT_DATABASE);
                var row = new PelteLinObject();
                // initObject is given the field definitions before any field is set, and the names
                // passed to setStringField and setDateField are the ones declared in defs.
                row.initObject(new PelteLinObjects(defs));
                row.Fields.setStringField("name", "Hamburg");
                row.Fields.setDateField("founded", new DateTime(808, 1, 1));
                row.storeInRecord(dbp);
                Console.WriteLine("PelteLinObject: stored " + row.toJSON());
            }
        }
    }
}
