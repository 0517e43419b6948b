/*
 * Checks rules of the server itself: how cells are summed by the Mdx evaluator on the server's
 * cube, and which error texts reach AMO and ADOMD clients when a query or a restore fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.AdomdClient;
using Ssas;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Evaluates the query directly on the server's cube with no extra members and returns the
        /// flat cell list, in which null means that no row matched.
        /// </summary>
        static double?[] Cells(string mdx) => new Mdx(Stand.Server.Cube, new List<Ssas.Member>(), mdx).Select().Cells;

        [Fact]
        public void A_cell_sums_the_matching_rows_and_is_empty_where_none_match()
        {
            // One color on columns and each Calendar Year child on rows gives two cells, one per
            // year.
            Assert.Equal(new double?[] { 980, 300 }, Cells("SELECT {[Product].[Color].[Blue]} ON 0, [Date].[Calendar Year].Children ON 1 FROM [Adventure Works]"));
            // When the slice matches no rows, the single cell is null rather than zero.
            Assert.Equal(new double?[] { null }, Cells("SELECT {[Product].[Color].[Blue]} ON 0 FROM [Adventure Works] WHERE ([Customer].[Customer].&[11002], [Measures].[Internet Sales Amount])"));
        }

        [Fact]
        public void A_query_error_reaches_the_client_with_its_text()
        {
            using AdomdConnection connection = new AdomdConnection("Data Source=http://localhost/xmla/msmdpump.dll;User ID=testuser;Password=testuser");
            connection.Open();
            AdomdCommand command = new AdomdCommand("SELECT [Product].[Color].[Purple] ON 0 FROM [Adventure Works]", connection);
            Assert.Contains("the member 'Purple' was not found", Assert.ThrowsAny<AdomdException>(() => command.ExecuteCellSet()).Message);
        }

        [Fact]
        public void Restore_refuses_a_wrong_password_a_missing_file_and_an_existing_database()
        {
            _ = Stand.Server;
            Directory.CreateDirectory("C:/Backup");
            Server amo = new Server();
            amo.Connect("local");
            // The backup is password-protected so that the first restore below can fail on a wrong
            // password.
            amo.Databases.FindByName(XmlaServer.DatabaseName).Backup(new BackupInfo { File = "C:/Backup/rule.abf", Password = "pw" });
            Assert.Contains("password", Assert.ThrowsAny<AdomdException>(() => amo.Restore(new RestoreInfo { File = "C:/Backup/rule.abf", DatabaseName = "r", Password = "no" })).Message);
            Assert.Contains("not found", Assert.ThrowsAny<AdomdException>(() => amo.Restore(new RestoreInfo { File = "C:/Backup/none.abf", DatabaseName = "r", Password = "pw" })).Message);
            Assert.Contains("already exists", Assert.ThrowsAny<AdomdException>(() => amo.Restore(new RestoreInfo { File = "C:/Backup/rule.abf", DatabaseName = XmlaServer.DatabaseName, Password = "pw" })).Message);
            // None of the failed restores may leave a partially created database behind.
            Assert.Null(amo.Databases.FindByName("r"));
        }
    }
}
