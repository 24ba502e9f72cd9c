/*
 * Runs xUnit tests against the cost classes and their lists through a SQL server process that the
 * fixture starts on a fresh database file. Each test passes its work to Islem, which opens a
 * connection, begins a transaction, runs the lambda, and then commits or rolls back. Most tests
 * roll back so their rows are discarded. The save-and-load tests commit, so a second Islem on a
 * new connection can read what the first one wrote. Tamam checks every ResultInfo the same way, so
 * each check comes down to its expected message.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Xunit;

using pumaMaliyet;
using pumaSistem;

namespace pumaMaliyet.Tests
{
    // The SQL Server stand-in from stubs/, started once for these tests on a new database file
    public class SunucuFixture : IDisposable
    {
        /// <summary>
        /// A GUID in the file name gives each fixture its own database file, and Dispose deletes
        /// that file again.
        /// </summary>
        public string Dosya = Path.Combine(Path.GetTempPath(), "pumaMaliyet-" + Guid.NewGuid().ToString("N") + ".db");
        public SqlSunucu.Sunucu Sunucu;
        public string Baglanti;

        public SunucuFixture()
        {
            // The connection string takes its port from Sunucu.Port after construction, not from
            // the 0 passed in here.
            Sunucu = new SqlSunucu.Sunucu(0, Dosya);
            // Every test connection uses this SQL login string, with a ten-second connect timeout.
            Baglanti = "Data Source=127.0.0.1," + Sunucu.Port + ";User ID=sa;Password=sa;Connect Timeout=10";
        }
        /// <summary>
        /// Pooled connections are cleared first and the server is disposed next, so the file is
        /// deleted only after everything using it has closed.
        /// </summary>
        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            Sunucu.Dispose();
            File.Delete(Dosya);
        }
    }

    /// <summary>
    /// IClassFixture shares one SunucuFixture across every test in this class, so rows committed by
    /// one test stay visible to the others. This is why each test uses its own codes, such as G1,
    /// L1 and M1.
    /// </summary>
    public class MaliyetTests : IClassFixture<SunucuFixture>
    {
        private string m_strBaglanti;

        /// <summary>
        /// Only the connection string is kept from the fixture, and each Islem call opens its own
        /// connection from it.
        /// </summary>
        public MaliyetTests(SunucuFixture f) { m_strBaglanti = f.Baglanti; }

        // As a caller does: open, begin, call the classes, commit (or roll back)
        private void Islem(Action<SqlConnection, SqlTransaction> Is, bool Commit = true)
        {
            using (SqlConnection scn = new SqlConnection(m_strBaglanti))
            {
                scn.Open();
                SqlTransaction trn = scn.BeginTransaction();
                Is(scn, trn);
                if (Commit) trn.Commit(); else trn.Rollback();
            }
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row as a boxed object, so callers
        /// convert it or compare it with a boxed value.
        /// </summary>
        private static object Sql(SqlConnection scn, SqlTransaction trn, string sql)
        {
            using (SqlCommand cmd = new SqlCommand(sql, scn, trn)) return cmd.ExecuteScalar();
        }

        /// <summary>
        /// A passing call has no exception, a true Result and the exact Message. That message is
        /// "DB.SqlInsert" or "DB.SqlUpdate" from Save, "Data.Found" or "Data.NotFound" from Load,
        /// or the row count as text from Delete and list Load.
        /// </summary>
        private static void Tamam(ResultInfo ri, string Mesaj)
        {
            Assert.Null(ri.Exception);
            Assert.True(ri.Result);
            Assert.Equal(Mesaj, ri.Message);
        }

        [Fact]
        public void MaliyetGurup_KaydedilirGuncellenirYuklenirSilinir()
        {
            // Both saves use one object. The first save inserts, and once the row exists the
            // second save reports an update.
            Islem((scn, trn) =>
            {
                MaliyetGurup g = new MaliyetGurup(0, "G1");
                g.Isim = "Birinci";
                Tamam(g.Save(scn, trn), "DB.SqlInsert");
                g.Isim = "Yeni isim";
                g.Aktif = true;
                Tamam(g.Save(scn, trn), "DB.SqlUpdate");
            });
            // A new connection after the commit proves the update reached the database. The
            // key-taking constructor fills ID and the fields by Kod.
            Islem((scn, trn) =>
            {
                MaliyetGurup g = new MaliyetGurup(scn, trn, "G1");
                Assert.True(g.ID > 0);
                Assert.Equal("Yeni isim", g.Isim);
                Assert.True(g.Aktif);
                Assert.False(g.Rapor);
                Tamam(g.Load(scn, trn, "Kod='G1'"), "Data.Found");
                // Delete reports "1", the number of rows removed, and a later Load by the same
                // code finds nothing.
                Tamam(g.Delete(scn, trn), "1");
                Tamam(new MaliyetGurup().Load(scn, trn, "Kod='G1'"), "Data.NotFound");
            });
        }

        [Fact]
        public void MaliyetGurupList_FiltreVeSirayla()
        {
            Islem((scn, trn) =>
            {
                foreach (string kod in new[] { "L1", "L2", "X1" }) Tamam(new MaliyetGurup(0, kod).Save(scn, trn), "DB.SqlInsert");
                MaliyetGurupList list = new MaliyetGurupList();
                // The filter keeps L1 and L2, and the descending order puts L2 at index 0 and L1
                // at index 1. X1 is not loaded, so IndexOf gives -1 and the indexer gives null.
                Tamam(list.Load(scn, trn, "Kod like 'L%'", "Kod desc"), "2");
                Assert.Equal("L2", list[0].Kod);
                Assert.Equal(1, list.IndexOf("L1"));
                Assert.Equal("L1", list["L1"].Kod);
                Assert.True(list["L1"].ID > 0);
                Assert.Equal(-1, list.IndexOf("X1"));
                Assert.Null(list["X1"]);
            }, false);
        }

        [Fact]
        public void MaliyetGurup_InUse()
        {
            Islem((scn, trn) =>
            {
                new MaliyetGurup(0, "U1").Save(scn, trn);
                MaliyetGurup g = new MaliyetGurup(scn, trn, "U1");
                Assert.Equal(0, g.InUse(scn, trn));

                // The raw insert references the group from StokKarti, which makes InUse count 1.
                Sql(scn, trn, "insert into StokKarti (MaliyetGurupID) values (" + g.ID + ")");
                Assert.Equal(1, g.InUse(scn, trn));
                // Clearing StokKarti means the next count of 1 comes only from the MaliyetSonuc
                // row that references the group.
                Sql(scn, trn, "delete from StokKarti");

                MaliyetSonuc s = new MaliyetSonuc(2026, 5, 1, 1);
                s.MaliyetGurupID = g.ID;
                s.Save(scn, trn);
                Assert.Equal(1, g.InUse(scn, trn));
            }, false);
        }

        [Fact]
        public void MaliyetDagilim_KaydedilirYuklenirListelenirSilinir()
        {
            Islem((scn, trn) =>
            {
                // Six values form the key. The second save with the same key is an update, while
                // changing only DonemAy from 3 to 4 gives a separate insert.
                MaliyetDagilim d = new MaliyetDagilim("Personel", "Masraf", 7, 2026, 3, 2);
                d.Yuzde = 25;
                Tamam(d.Save(scn, trn), "DB.SqlInsert");
                d.Yuzde = 40.5;
                Tamam(d.Save(scn, trn), "DB.SqlUpdate");
                Tamam(new MaliyetDagilim("Personel", "Masraf", 7, 2026, 4, 2).Save(scn, trn), "DB.SqlInsert");

                Assert.Equal(40.5, new MaliyetDagilim(scn, trn, "Personel", "Masraf", 7, 2026, 3, 2).Yuzde);

                MaliyetDagilimList list = new MaliyetDagilimList();
                // Both rows have NesneID 7. Sorting by DonemAy descending puts the row with
                // DonemAy 4 first, and a key with DonemAy 5 is absent.
                Tamam(list.Load(scn, trn, "NesneID=7", "DonemAy desc"), "2");
                Assert.Equal(4, list[0].DonemAy);
                Assert.Equal(40.5, list["Personel", "Masraf", 7, 2026, 3, 2].Yuzde);
                Assert.Null(list["Personel", "Masraf", 7, 2026, 5, 2]);

                Tamam(d.Delete(scn, trn), "1");
                MaliyetDagilim yok = new MaliyetDagilim("Personel", "Masraf", 7, 2026, 3, 2);
                Tamam(yok.Load(scn, trn, "NesneID=7 and DonemAy=3"), "Data.NotFound");
            }, false);
        }

        [Fact]
        public void MaliyetSonuc_KaydedilirYuklenirListelenirSilinir()
        {
            Islem((scn, trn) =>
            {
                // Four values form the key, and a negative KarZararYuzde is expected to round-trip
                // unchanged.
                MaliyetSonuc s = new MaliyetSonuc(2026, 6, 10, 20);
                s.Hammadde = 100.25;
                s.KarZararYuzde = -3.5;
                s.MaliyetGurupID = 9;
                Tamam(s.Save(scn, trn), "DB.SqlInsert");
                s.Personel = 55;
                Tamam(s.Save(scn, trn), "DB.SqlUpdate");

                MaliyetSonuc y = new MaliyetSonuc(scn, trn, 2026, 6, 10, 20);
                Assert.Equal(100.25, y.Hammadde);
                Assert.Equal(55, y.Personel);
                Assert.Equal(-3.5, y.KarZararYuzde);
                Assert.Equal(9, y.MaliyetGurupID);

                MaliyetSonucList list = new MaliyetSonucList();
                Tamam(list.Load(scn, trn, "UretimYeriID=10", "UrunID"), "1");
                Assert.Equal(55, list[2026, 6, 10, 20].Personel);
                // Changing only the month in the key gives -1, because IndexOf matches all four
                // parts.
                Assert.Equal(-1, list.IndexOf(2026, 7, 10, 20));

                Tamam(s.Delete(scn, trn), "1");
                Tamam(new MaliyetSonuc().Load(scn, trn, "UretimYeriID=10"), "Data.NotFound");
            }, false);
        }

        [Fact]
        public void MaliyetSonuc_KilitliDonemReddedilirAcikDonemGecer()
        {
            Islem((scn, trn) =>
            {
                // Rows are inserted directly into SistemKilit. Per SistemKilitKontrol, a date
                // counts as locked when some KilitTarihi is equal to it or later.
                using (SqlCommand cmd = new SqlCommand("insert into SistemKilit (KilitTarihi) values (@Tarih)", scn, trn))
                {
                    cmd.Parameters.AddWithValue("@Tarih", new DateTime(2025, 3, 31));
                    cmd.ExecuteNonQuery();
                }

                MaliyetSonuc kilitli = new MaliyetSonuc(2025, 3, 1, 1);
                // A locked Save fails with Message "SistemKilit" and writes no row. Delete in the
                // same period is refused with the same message.
                ResultInfo ri = kilitli.Save(scn, trn);
                Assert.False(ri.Result);
                Assert.Equal("SistemKilit", ri.Message);
                Assert.Equal(0L, Sql(scn, trn, "select count(*) from MaliyetSonuc where MaliyetYil=2025"));
                Assert.Equal("SistemKilit", kilitli.Delete(scn, trn).Message);

                // The month after the lock passes the check, so both insert and delete succeed.
                Tamam(new MaliyetSonuc(2025, 4, 1, 1).Save(scn, trn), "DB.SqlInsert");
                Tamam(new MaliyetSonuc(2025, 4, 1, 1).Delete(scn, trn), "1");
            }, false);
        }

        [Fact]
        public void Masraf_KaydedilirGuncellenirSilinirVeNesneKaydiYazilir()
        {
            // This query reads the NesneKayit entry that Masraf writes for the record.
            string kayit = "select KayitIslem from NesneKayit where TabloAdi='Masraf' and NesneAdi='MasrafMerkezi' and NesneID=";
            // The object is declared outside both Islem calls, so the second call can compare its
            // ID.
            Masraf m = new Masraf(0, "M1");
            Islem((scn, trn) =>
            {
                m.Isim = "Merkez";
                m.Merkez = true;
                m.Fonksiyon = Masraf.IsletmeFonksiyonu.Pazarlama;
                Tamam(m.Save(scn, trn), "DB.SqlInsert");
                Assert.True(m.ID > 0);
                // KayitIslem is 0 after the insert and 1 after the update. Because the count stays
                // at one row, the update changes the existing entry and does not add another.
                Assert.Equal(0, Convert.ToInt32(Sql(scn, trn, kayit + m.ID)));

                m.MHK = "770";
                Tamam(m.Save(scn, trn), "DB.SqlUpdate");
                Assert.Equal(1, Convert.ToInt32(Sql(scn, trn, kayit + m.ID)));
                Assert.Equal(1L, Sql(scn, trn, "select count(*) from NesneKayit where NesneID=" + m.ID));
            });
            Islem((scn, trn) =>
            {
                Masraf y = new Masraf(scn, trn, "M1");
                Assert.Equal(m.ID, y.ID);
                Assert.Equal("770", y.MHK);
                Assert.Equal(Masraf.IsletmeFonksiyonu.Pazarlama, y.Fonksiyon);

                Assert.True(y.Delete(scn, trn).Result);
                // After the delete the same entry reads 2, and the Masraf row itself is gone.
                Assert.Equal(2, Convert.ToInt32(Sql(scn, trn, kayit + m.ID)));
                Assert.Equal(0L, Sql(scn, trn, "select count(*) from Masraf where Kod='M1'"));
            });
        }

        [Fact]
        public void MasrafList_FiltreVeSirayla()
        {
            Islem((scn, trn) =>
            {
                foreach (string kod in new[] { "ML2", "ML1", "MX" }) Tamam(new Masraf(0, kod).Save(scn, trn), "DB.SqlInsert");
                MasrafList list = new MasrafList();
                // Ascending order by Kod puts ML1 at index 0. MX is filtered out, so its lookup
                // gives null.
                Tamam(list.Load(scn, trn, "Kod like 'ML%'", "Kod"), "2");
                Assert.Equal(0, list.IndexOf("ML1"));
                Assert.Equal("ML2", list["ML2"].Kod);
                Assert.Null(list["MX"]);
            }, false);
        }

        [Fact]
        public void Masraf_InUse()
        {
            Islem((scn, trn) =>
            {
                Masraf m = new Masraf(0, "MU");
                m.Save(scn, trn);
                Assert.Equal(0, m.InUse(scn, trn));
                // A CariHareket row pointing at the record through MasrafMerkeziID counts as a
                // use.
                Sql(scn, trn, "insert into CariHareket (MasrafMerkeziID) values (" + m.ID + ")");
                Assert.Equal(1, m.InUse(scn, trn));
                Sql(scn, trn, "delete from CariHareket");
                // A HavuzStok row counts as a use through MasrafID, but not through KarsiDepoID.
                Sql(scn, trn, "insert into HavuzStok (KarsiDepoID) values (" + m.ID + ")");
                Assert.Equal(0, m.InUse(scn, trn));
                Sql(scn, trn, "insert into HavuzStok (MasrafID) values (" + m.ID + ")");
                Assert.Equal(1, m.InUse(scn, trn));
            }, false);
        }

        [Fact]
        public void VeritabaniHatasi_ResultInfoOlarakDoner()
        {
            Islem((scn, trn) =>
            {
                // Database errors come back inside ResultInfo and are not thrown. An unknown
                // column gives "DB.SqlSelect" with the SqlException attached.
                ResultInfo ri = new MaliyetGurupList().Load(scn, trn, "YokKolon=1", "");
                Assert.False(ri.Result);
                Assert.Equal("DB.SqlSelect", ri.Message);
                Assert.IsType<SqlException>(ri.Exception);

                // Dropping the table makes Delete fail, which gives "DB.SqlDelete" with the
                // SqlException attached.
                Sql(scn, trn, "drop table MaliyetDagilim");
                ri = new MaliyetDagilim("P", "M", 1, 2026, 1, 1).Delete(scn, trn);
                Assert.False(ri.Result);
                Assert.Equal("DB.SqlDelete", ri.Message);
                Assert.IsType<SqlException>(ri.Exception);
            }, false);
        }
    }
}
