namespace AMO_db

{
    using System;


    using Microsoft.AnalysisServices;



    class datenbanken

    {

        static void Main(string[] args)

        {

            // Schritt 1: Server-Objekt erstellen und verbinden

            Server srv = new Server();

            srv.Connect("local");



            // Schritt 2: Datenbanken auflisten

            if (srv.Connected == true)

            {

                foreach (Database db in srv.Databases)

                {

                    Console.WriteLine(db.Name);

                }

    

                // Schritt 3: Prüfen, ob die Datenbank "NewDB" existiert, ggf löschen

                Database dbd = srv.Databases.FindByName("NewDB");

                if (dbd != null)

                {

                    // An existing "NewDB" is dropped first, because adding a database whose name
                    // is already in the collection would collide with it.
                    dbd.Drop();

                }



                // Schritt 4: Neue Datenbank erstellen

                Database d = srv.Databases.Add("NewDB");

                // Update sends the new database to the server; Process runs only after that, since
                // the server has no such object until then.
                d.Update();

                d.Process();

            }



            // Schritt 5: Verbindung zum Server trennen

            srv.Disconnect();

            // Keeps the console open after disconnecting; ReadLine returns on Enter.
            Console.ReadLine();

        }

    }

}
