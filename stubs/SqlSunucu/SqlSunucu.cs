// SqlSunucu: a small stand-in for SQL Server, for pumaMaliyet's tests and example only.
// It listens on 127.0.0.1, speaks TDS 7.4 to System.Data.SqlClient and hands every statement to
// SQLite (Microsoft.Data.Sqlite), one SQLite connection per client on one database file.
// It is not SQL Server: no encryption, any login is accepted, and only what the library's calls
// send is served (SQL batches, sp_executesql, transactions, browse-mode metadata for SqlCommandBuilder).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlSunucu
{
    public class Sunucu : IDisposable
    {
        #region Private Members

        private TcpListener m_objDinleyici;
        private string m_strBaglanti;

        #endregion Private Members

        #region Public Properties

        public int Port
        {
            get { return ((IPEndPoint)m_objDinleyici.LocalEndpoint).Port; }
        }

        #endregion Public Properties

        #region Constructors

        // Port 0 takes a free port; a new database file gets the schema script (Sema.sql) run on it
        public Sunucu(int Port, string Dosya)
        {
            m_strBaglanti = new SqliteConnectionStringBuilder { DataSource = Dosya, Pooling = false }.ToString();

            if (!File.Exists(Dosya))
            {
                using (SqliteConnection db = new SqliteConnection(m_strBaglanti))
                {
                    db.Open();
                    SqliteCommand cmd = db.CreateCommand();
                    cmd.CommandText = Baglanti.Cevir(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sema.sql")));
                    cmd.ExecuteNonQuery();
                }
            }

            m_objDinleyici = new TcpListener(IPAddress.Loopback, Port);
            m_objDinleyici.Start();
            new Thread(Dinle) { IsBackground = true }.Start();
        }

        #endregion Constructors

        #region Public Methods

        public void Dispose()
        {
            m_objDinleyici.Stop();
        }

        // SqlSunucu <port> <database file>
        public static void Main(string[] args)
        {
            using (Sunucu s = new Sunucu(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("SqlSunucu listening on 127.0.0.1," + s.Port + " (" + args[1] + ")");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        #endregion Public Methods

        #region Private Methods

        private void Dinle()
        {
            try
            {
                while (true)
                {
                    Baglanti b = new Baglanti(m_objDinleyici.AcceptTcpClient(), m_strBaglanti);
                    new Thread(b.Calis) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        #endregion Private Methods
    }

    // One client connection: reads TDS messages, answers them with token streams
    class Baglanti
    {
        #region Private Members

        private const int PaketBoyu = 4096;
        /// <summary>
        /// Every nvarchar column and the login's collation change use this one fixed collation; SQL
        /// Server sends each column's own collation.
        /// </summary>
        private static readonly byte[] Harmanlama = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        private TcpClient m_objTcp;
        private NetworkStream m_objAkis;
        private SqliteConnection m_objDb;
        private MemoryStream m_objYanit = new MemoryStream();
        private BinaryWriter w;
        private bool m_blnFmtOnly;
        private bool m_blnBrowse;
        private long m_lngIslem; // descriptor of the open transaction, 0 when none
        private long m_lngIslemSayac;

        #endregion Private Members

        #region Constructors

        public Baglanti(TcpClient Tcp, string DbBaglanti)
        {
            m_objTcp = Tcp;
            m_objAkis = Tcp.GetStream();
            m_objDb = new SqliteConnection(DbBaglanti);
            w = new BinaryWriter(m_objYanit, Encoding.Unicode);
        }

        #endregion Constructors

        #region Public Methods

        public void Calis()
        {
            try
            {
                m_objDb.Open();
                byte tip, durum;
                byte[] veri;
                while ((veri = Oku(out tip, out durum)) != null)
                {
                    if ((durum & 0x08) != 0) Sifirla();

                    if (tip == 18) OnGiris();
                    else if (tip == 16) Giris();
                    else if (tip == 1) { int i = BitConverter.ToInt32(veri, 0); Yurut(Encoding.Unicode.GetString(veri, i, veri.Length - i), null, false); }
                    else if (tip == 3) Rpc(veri);
                    else if (tip == 14) IslemIstegi(veri);
                    else Done(0xFD, 0x20, 0, 0); // attention and the rest: acknowledged only

                    Gonder();
                }
            }
            catch (IOException) { }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SqlSunucu: connection dropped: " + ex);
            }
            finally
            {
                m_objDb.Dispose();
                m_objTcp.Dispose();
            }
        }

        // T-SQL that SQLite lacks, as the library and the schema script send it
        public static string Cevir(string sql)
        {
            sql = Regex.Replace(sql, @"bigint\s+identity\s*\(\s*1\s*,\s*1\s*\)\s+primary\s+key", "integer primary key autoincrement", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^\s*if\s+exists\s*\((.*)\)\s*select\s+(.+?)\s+else\s+select\s+(.+?)\s*;?\s*$",
                m => "select case when exists (" + Regex.Replace(m.Groups[1].Value, @"^\s*select\s+top\s+\d+\s", "select ", RegexOptions.IgnoreCase)
                    + ") then " + m.Groups[2].Value + " else " + m.Groups[3].Value + " end;",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Regex.Replace(sql, @"@@IDENTITY", "nullif(last_insert_rowid(),0)", RegexOptions.IgnoreCase);
        }

        #endregion Public Methods

        #region Messages

        private byte[] Oku(out byte Tip, out byte Durum)
        {
            MemoryStream ms = new MemoryStream();
            byte[] baslik = new byte[8];
            Tip = 0; Durum = 0;
            do
            {
                if (m_objAkis.ReadAtLeast(baslik, 8, false) < 8) return null;
                if (ms.Length == 0) { Tip = baslik[0]; Durum = baslik[1]; }
                byte[] govde = new byte[(baslik[2] << 8 | baslik[3]) - 8];
                m_objAkis.ReadExactly(govde);
                ms.Write(govde);
            } while ((baslik[1] & 0x01) == 0);
            return ms.ToArray();
        }

        private void Gonder()
        {
            byte[] veri = m_objYanit.ToArray();
            m_objYanit.SetLength(0);
            int i = 0;
            byte no = 1;
            do
            {
                int n = Math.Min(PaketBoyu - 8, veri.Length - i);
                byte[] paket = new byte[n + 8];
                paket[0] = 4;
                paket[1] = (byte)(i + n == veri.Length ? 1 : 0);
                paket[2] = (byte)((n + 8) >> 8);
                paket[3] = (byte)(n + 8);
                paket[6] = no++;
                Array.Copy(veri, i, paket, 8, n);
                m_objAkis.Write(paket);
                i += n;
            } while (i < veri.Length);
        }

        // PRELOGIN: version 16.0, encryption not supported
        private void OnGiris()
        {
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 0x02 });
        }

        // LOGIN7: any login is accepted (sign-in is not rebuilt)
        private void Giris()
        {
            // The database is always reported as pumaMaliyet, whatever the login asked for; SQL
            // Server switches to the requested database or fails the login.
            EnvChange(1, BVarChar("pumaMaliyet"), BVarChar("master"));
            EnvChange(7, BVarByte(Harmanlama), BVarByte(new byte[0]));
            // The packet size is fixed at 4096 and the size the client asks for is ignored; SQL
            // Server agrees on the requested size within its limits.
            EnvChange(4, BVarChar(PaketBoyu.ToString()), BVarChar(PaketBoyu.ToString()));

            byte[] ad = BVarChar("SqlSunucu");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + ad.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            w.Write(ad);
            w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
            Done(0xFD, 0, 0, 0);
        }

        // RPC: sp_executesql only (ProcID 10 or by name)
        private void Rpc(byte[] veri)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(veri), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            ushort n = r.ReadUInt16();
            string ad = n == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(r.ReadChars(n));
            r.ReadUInt16();

            // The second sp_executesql parameter, the declaration list, is skipped, so declared
            // types and OUTPUT parameters have no effect here; SQL Server checks the list and
            // returns OUTPUT values.
            List<KeyValuePair<string, object>> prm = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string isim = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                prm.Add(new KeyValuePair<string, object>(isim, Deger(r)));
            }

            if (!ad.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || prm.Count == 0)
            {
                Hata("Could not find stored procedure '" + ad + "'.");
                Done(0xFF, 0x02, 0, 0);
            }
            else Yurut((string)prm[0].Value, prm.Skip(2).ToList(), true);

            w.Write((byte)0x79);
            w.Write(0);
            Done(0xFE, 0, 0, 0);
        }

        // Transaction manager request: begin 5, commit 7, rollback 8
        private void IslemIstegi(byte[] veri)
        {
            ushort istek = BitConverter.ToUInt16(veri, BitConverter.ToInt32(veri, 0));
            byte[] yok = BVarByte(new byte[0]);
            if (istek == 5)
            {
                Komut("BEGIN");
                m_lngIslem = ++m_lngIslemSayac;
                EnvChange(8, BVarByte(BitConverter.GetBytes(m_lngIslem)), yok);
            }
            else if (istek == 7 || istek == 8)
            {
                if (m_lngIslem != 0) Komut(istek == 7 ? "COMMIT" : "ROLLBACK");
                EnvChange((byte)(istek == 7 ? 9 : 10), yok, BVarByte(BitConverter.GetBytes(m_lngIslem)));
                m_lngIslem = 0;
            }
            Done(0xFD, 0, 0, 0);
        }

        // The reset-connection flag: what a pooled connection had open is dropped
        private void Sifirla()
        {
            // Only the open transaction and the two SET modes are reset; SQL Server's reset also
            // drops temporary tables and restores the other session options.
            if (m_lngIslem != 0) Komut("ROLLBACK");
            m_lngIslem = 0;
            m_blnFmtOnly = false;
            m_blnBrowse = false;
        }

        #endregion Messages

        #region Statements

        // Runs a batch; SET FMTONLY / NO_BROWSETABLE switch the metadata-only and browse modes between its parts,
        // and inside sp_executesql they last only until it ends
        private void Yurut(string sql, List<KeyValuePair<string, object>> prm, bool Rpc)
        {
            bool fmtOnly = m_blnFmtOnly, browse = m_blnBrowse;
            ushort done = (ushort)(Rpc ? 0xFF : 0xFD);
            int i = 0;
            bool tamam = true;
            foreach (Match m in Regex.Matches(sql, @"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\b\s*;?", RegexOptions.IgnoreCase))
            {
                if (!(tamam = Calistir(sql.Substring(i, m.Index - i), prm, done))) break;
                i = m.Index + m.Length;

                bool ac = m.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
                if (m.Groups[1].Value.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase)) m_blnFmtOnly = ac; else m_blnBrowse = ac;
            }
            if (tamam && Calistir(sql.Substring(i), prm, done) && !Rpc) Done(0xFD, 0, 0, 0);
            if (Rpc) { m_blnFmtOnly = fmtOnly; m_blnBrowse = browse; }
        }

        // One part of a batch; a statement that SQLite refuses is answered with ERROR and a final DONE
        private bool Calistir(string sql, List<KeyValuePair<string, object>> prm, ushort done)
        {
            if (sql.Trim().Trim(';').Trim() == "") return true;
            // Statements run as SQLite SQL after Cevir's few rewrites, so other T-SQL fails with
            // SQLite's error text where SQL Server would run it.
            sql = Cevir(sql);
            long bas = m_objYanit.Length;
            try
            {
                using (SqliteCommand cmd = m_objDb.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (prm != null)
                        foreach (KeyValuePair<string, object> p in prm) cmd.Parameters.AddWithValue(p.Key, p.Value);

                    using (SqliteDataReader rd = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (rd.FieldCount == 0) continue;
                            string[] tip = Sonuc(rd);
                            long satir = 0;
                            while (!m_blnFmtOnly && rd.Read())
                            {
                                w.Write((byte)0xD1);
                                for (int c = 0; c < tip.Length; c++) Yaz(tip[c], rd.GetValue(c));
                                satir++;
                            }
                            Done(done, 0x11, 0xC1, satir);
                        } while (rd.NextResult());

                        if (rd.RecordsAffected >= 0)
                        {
                            string kelime = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToLowerInvariant();
                            Done(done, 0x11, (ushort)(kelime == "insert" ? 0xC3 : kelime == "delete" ? 0xC4 : kelime == "update" ? 0xC5 : 0), rd.RecordsAffected);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                m_objYanit.SetLength(bas);
                Hata(ex.Message);
                Done(done, 0x02, 0, 0);
                return false;
            }
        }

        private void Komut(string sql)
        {
            using (SqliteCommand cmd = m_objDb.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        // COLMETADATA, and in browse mode TABNAME and COLINFO; returns each column's SQL Server type
        private string[] Sonuc(SqliteDataReader rd)
        {
            DataTable sema = rd.GetSchemaTable();
            string[] tip = new string[rd.FieldCount];
            List<string> tablolar = new List<string>();

            w.Write((byte)0x81);
            w.Write((ushort)tip.Length);
            for (int c = 0; c < tip.Length; c++)
            {
                DataRow s = sema.Rows[c];
                string ad = (rd.GetDataTypeName(c) ?? "").ToLowerInvariant();
                // The type comes from SQLite's declared type name, and any name not matched here,
                // such as decimal or money, goes out as nvarchar; SQL Server sends the column's
                // own type.
                tip[c] = ad.Contains("bigint") || ad.Contains("integer") ? "bigint" : ad.Contains("int") ? "int" : ad.Contains("bit") ? "bit"
                    : ad.Contains("float") || ad.Contains("real") || ad.Contains("double") ? "float" : ad.Contains("date") ? "datetime" : "nvarchar";
                bool kimlik = s["IsAutoIncrement"] as bool? == true;

                // every column is sent as nullable, so its values always carry their length
                w.Write(0);
                w.Write((ushort)(0x01 | (kimlik ? 0x10 : 0x04)));
                // Every text column is declared with a maximum of 8000 bytes, whatever length the
                // schema gives it.
                if (tip[c] == "nvarchar") { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Harmanlama); }
                else w.Write(tip[c] == "bigint" ? new byte[] { 0x26, 8 } : tip[c] == "int" ? new byte[] { 0x26, 4 } : tip[c] == "bit" ? new byte[] { 0x68, 1 }
                    : tip[c] == "float" ? new byte[] { 0x6D, 8 } : new byte[] { 0x6F, 8 });
                w.Write(BVarChar(rd.GetName(c)));

                if (s["BaseTableName"] is string t && !tablolar.Contains(t)) tablolar.Add(t);
            }
            if (!m_blnBrowse) return tip;

            MemoryStream ms = new MemoryStream();
            foreach (string t in tablolar) { ms.WriteByte(1); ms.Write(BitConverter.GetBytes((ushort)t.Length)); ms.Write(Encoding.Unicode.GetBytes(t)); }
            w.Write((byte)0xA4);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());

            ms.SetLength(0);
            for (int c = 0; c < tip.Length; c++)
            {
                DataRow s = sema.Rows[c];
                int t = s["BaseTableName"] is string ta ? tablolar.IndexOf(ta) + 1 : 0;
                string kolon = s["BaseColumnName"] as string;
                byte durum = (byte)((t == 0 ? 0x04 : 0) | (s["IsKey"] as bool? == true ? 0x08 : 0) | (kolon != null && kolon != rd.GetName(c) ? 0x20 : 0));
                ms.Write(new byte[] { (byte)(c + 1), (byte)t, durum });
                if ((durum & 0x20) != 0) ms.Write(BVarChar(kolon));
            }
            w.Write((byte)0xA5);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
            return tip;
        }

        #endregion Statements

        #region Values

        // One value of a ROW, in the column's type (nullable forms: INTN, BITN, FLTN, DATETIMN, NVARCHAR)
        private void Yaz(string Tip, object Deger)
        {
            if (Tip == "nvarchar")
            {
                if (Deger == DBNull.Value) { w.Write((ushort)0xFFFF); return; }
                byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(Deger, CultureInfo.InvariantCulture));
                w.Write((ushort)b.Length);
                w.Write(b);
                return;
            }
            if (Deger == DBNull.Value) { w.Write((byte)0); return; }
            switch (Tip)
            {
                case "bigint": w.Write((byte)8); w.Write(Convert.ToInt64(Deger)); break;
                case "int": w.Write((byte)4); w.Write(Convert.ToInt32(Deger)); break;
                case "bit": w.Write((byte)1); w.Write((byte)(Convert.ToInt64(Deger) != 0 ? 1 : 0)); break;
                case "float": w.Write((byte)8); w.Write(Convert.ToDouble(Deger)); break;
                default:
                    DateTime t = DateTime.Parse(Convert.ToString(Deger, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    w.Write((byte)8);
                    w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
            }
        }

        // One RPC parameter value; datetime goes to SQLite as sortable text
        private static object Deger(BinaryReader r)
        {
            byte tip = r.ReadByte();
            if (tip == 0xE7)
            {
                ushort boy = r.ReadUInt16();
                r.ReadBytes(5);
                if (boy != 0xFFFF)
                {
                    ushort n = r.ReadUInt16();
                    return n == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(n));
                }
                if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                MemoryStream ms = new MemoryStream();
                for (uint n = r.ReadUInt32(); n != 0; n = r.ReadUInt32()) ms.Write(r.ReadBytes((int)n));
                return Encoding.Unicode.GetString(ms.ToArray());
            }

            r.ReadByte();
            byte uzunluk = r.ReadByte();
            if (uzunluk == 0) return DBNull.Value;
            switch (tip)
            {
                case 0x26: return uzunluk == 8 ? r.ReadInt64() : uzunluk == 4 ? r.ReadInt32() : uzunluk == 2 ? r.ReadInt16() : (object)r.ReadByte();
                case 0x68: return r.ReadByte() != 0;
                case 0x6D: return uzunluk == 8 ? r.ReadDouble() : r.ReadSingle();
                case 0x6F:
                    DateTime t = new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks((long)Math.Round(r.ReadUInt32() * (double)TimeSpan.TicksPerSecond / 300));
                    return t.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            }
            // Any other parameter type, such as decimal or a binary type, throws here and ends the
            // client's connection through the catch in Calis; SQL Server accepts these types.
            throw new NotSupportedException("TDS type 0x" + tip.ToString("X2") + " is not served");
        }

        #endregion Values

        #region Tokens

        private void EnvChange(byte Tip, byte[] Yeni, byte[] Eski)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + Yeni.Length + Eski.Length));
            w.Write(Tip);
            w.Write(Yeni);
            w.Write(Eski);
        }

        private void Done(ushort Token, ushort Durum, ushort Komut, long Satir)
        {
            w.Write((byte)Token);
            w.Write(Durum);
            w.Write(Komut);
            w.Write(Satir);
        }

        private void Hata(string Mesaj)
        {
            byte[] mesaj = Encoding.Unicode.GetBytes(Mesaj);
            byte[] sunucu = BVarChar("SqlSunucu");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + mesaj.Length + sunucu.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)Mesaj.Length);
            w.Write(mesaj);
            w.Write(sunucu);
            w.Write((byte)0);
            w.Write(1);
        }

        private static byte[] BVarChar(string s)
        {
            byte[] b = new byte[1 + s.Length * 2];
            b[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
            return b;
        }

        private static byte[] BVarByte(byte[] Veri)
        {
            byte[] b = new byte[1 + Veri.Length];
            b[0] = (byte)Veri.Length;
            Veri.CopyTo(b, 1);
            return b;
        }

        #endregion Tokens
    }
}
