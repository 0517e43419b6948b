/*
 * Connects to the local Analysis Services server and backs up each database last updated today to
 * an .abf file. After the user presses Enter, it restores the NewDB backup from this run as
 * backNewDB. Backup and restore build the file path from the same static stamp, so both must run
 * in one process.
 */
using System;
using Microsoft.AnalysisServices;

namespace Backup_Restore
{
    class Ba_Re
    {
        // One stamp for the whole run, so that the restore finds the backup this run wrote of NewDB.
        static long stempel = DateTime.Now.ToFileTime();

        static void Main(string[] args)
        {
            Server serv = new Server();

            serv.Connect("local");
            //create backup if connected to SSAS
            if (serv.Connected)		
            {
                sichern(serv);
                Console.WriteLine("Zum Starten des Wiederherstellens bestätigen Sie mit ENTER");
                Console.ReadLine();
                // The file read here exists only if the backup step wrote it, that is, only if
                // NewDB was last updated today.
                wiederherstellen(serv);
            }
            serv.Disconnect();
            Console.ReadLine();
           
        }
        //create backup
        static void sichern(Server serv)	
        {
            foreach (Database db in serv.Databases)
            {
                //backup (only databases updated today)
                if (db.LastUpdate.Date == DateTime.Today)  
                {
                    // For a database named Sales, this yields C:/Backup/Sales followed by the
                    // stamp's digits and .abf.
                    string backDatei = "C:/Backup/"+db.Name+stempel+".abf";

                    BackupInfo backupinfo = new BackupInfo();
                    backupinfo.File = backDatei;
                    backupinfo.Password = "xxx";

                    db.Backup(backupinfo);
                    Console.WriteLine("Gesichert: " + db.Name);
                }
            }
        }
        //restore Backup
        static void wiederherstellen(Server serv)                              
        {
            RestoreInfo resinfo = new RestoreInfo();
            resinfo.File = "C:/Backup/NewDB"+stempel+".abf";
            resinfo.DatabaseName = "backNewDB";
            // Lets the restore replace an existing backNewDB, so the program can be run more than
            // once.
            resinfo.AllowOverwrite = true;
            resinfo.Password = "xxx";

            serv.Restore(resinfo);
 
            Console.WriteLine("Wiederherstellung beendet");
        }
    }
}
