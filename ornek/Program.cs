/*
 * Runs the pumaMaliyet objects once against SQL Server inside one transaction. It saves a
 * MaliyetGurup and a Masraf, loads both lists, and saves a MaliyetDagilim and a MaliyetSonuc that
 * point at their IDs. It then asks whether the group is in use. Every call shares one connection
 * and one transaction, and the final commit keeps all rows together. A step that returns a false
 * ResultInfo is only printed, so the run goes on to the commit.
 */
using System;
using System.Data.SqlClient;

using pumaMaliyet;
using pumaSistem;

namespace Ornek
{
    // Goes through the library's work once: Ornek "<connection string>"
    public class Program
    {
        static void Yaz(string Is, ResultInfo ri)
        {
            Console.WriteLine(Is + ": " + ri.Result + " " + ri.Message + (ri.Exception != null ? " " + ri.Exception.Message : ""));
        }

        public static void Main(string[] args)
        {
            // args[0] must hold the connection string; with no argument this throws before
            // anything is opened.
            SqlConnection scn = new SqlConnection(args[0]);
            scn.Open();
            SqlTransaction trn = scn.BeginTransaction();

            MaliyetGurup gurup = new MaliyetGurup(scn, trn, "GRP01");
            gurup.Isim = "Uretim maliyetleri";
            gurup.Aktif = true;
            Yaz("MaliyetGurup.Save", gurup.Save(scn, trn));
            // The group is built again from the code GRP01 after Save, and that object's ID is
            // what the distribution and result rows use below.
            gurup = new MaliyetGurup(scn, trn, "GRP01");

            Masraf merkez = new Masraf(scn, trn, "MM01");
            merkez.Isim = "Uretim masraf merkezi";
            merkez.Merkez = true;
            merkez.Fonksiyon = Masraf.IsletmeFonksiyonu.Uretim;
            Yaz("Masraf.Save", merkez.Save(scn, trn));
            Console.WriteLine("Masraf.ID: " + merkez.ID);

            MaliyetGurupList gurupList = new MaliyetGurupList();
            Yaz("MaliyetGurupList.Load", gurupList.Load(scn, trn, "Aktif=1", "Kod"));
            MasrafList masrafList = new MasrafList();
            Yaz("MasrafList.Load", masrafList.Load(scn, trn, "", "Kod"));

            MaliyetDagilim dagilim = new MaliyetDagilim("Personel", "Masraf", merkez.ID, 2026, 11, gurup.ID);
            dagilim.Yuzde = 40;
            Yaz("MaliyetDagilim.Save", dagilim.Save(scn, trn));

            MaliyetSonuc sonuc = new MaliyetSonuc(2026, 11, merkez.ID, 1);
            sonuc.Hammadde = 1250.5;
            sonuc.Personel = 300;
            sonuc.MaliyetGurupID = gurup.ID;
            Yaz("MaliyetSonuc.Save", sonuc.Save(scn, trn));

            Console.WriteLine("MaliyetGurup.InUse: " + gurup.InUse(scn, trn));

            trn.Commit();
            scn.Close();
        }
    }
}
