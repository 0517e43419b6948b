/*
 * Connects to an Analysis Services cube through ADOMD.NET, prints the unique names of the Customer
 * level's properties, then fetches and prints the Customer members that match two member filters.
 * Errors are printed as messages rather than rethrown, the connection is closed in finally, and
 * the console waits for Enter before exiting.
 */
using System;
using System.Linq;
using Microsoft.AnalysisServices.AdomdClient;
using System.Data;

namespace DirekterZugriff
{
    class MetadatenAusgabe
    {
        static void Main(string[] args)
        {
            // Created outside the try block so that finally can still check its state when Open
            // throws.
            AdomdConnection AdomdCon = new AdomdConnection();
            try
            {
                AdomdCon.ConnectionString =
                    "Data Source=http://localhost/xmla/msmdpump.dll;User ID=testuser;Password=testuser;Catalog= Adventure Works DW 2008 SE";
                AdomdCon.Open();
                //Define a reference to the Customer level.
                Level lvlCustomer = AdomdCon.Cubes["Adventure Works"].Dimensions["Customer"]
                            .AttributeHierarchies["Customer"].Levels["Customer"];
                //Iterate through the level properties.
                foreach (LevelProperty prpLevelProperty in lvlCustomer.LevelProperties)
                    Console.WriteLine(prpLevelProperty.UniqueName);
                //Define two member filters.
                MemberFilter[] mbrFilters = new MemberFilter[2];
                mbrFilters[0] = new MemberFilter("Gender",
                        MemberFilterType.Equals, "Female");
                mbrFilters[1] = new MemberFilter("Name",
                        MemberFilterType.Contains, "Maria");
                // Asks for the Gender property to be loaded with each returned member.
                string[] lpPropertyList = { "[Customer].[Customer].[Customer].[Gender]" };
                //Retrieve the filtered collection of members.
                MemberCollection mbrCustomer = lvlCustomer.GetMembers(
                        0, lvlCustomer.MemberCount, lpPropertyList, mbrFilters);
                //Print the member names.
                foreach (Member mbrMember in mbrCustomer)
                    Console.WriteLine(mbrMember.Name);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // The state check skips Close when the connection never opened.
                if (AdomdCon.State == ConnectionState.Open)
                    AdomdCon.Close();
            }
            Console.ReadLine();
        }
    }
}
