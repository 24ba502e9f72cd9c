using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;

using pumaSistem;

namespace pumaMaliyet
{
    public class Masraf
    {
        #region Private Members

        private long m_lngID;
        private string m_strKod;
        private string m_strIsim;
        private bool m_blnMerkez;
        private string m_strMHK;
        private IsletmeFonksiyonu m_objFonksiyon;

        #endregion Private Members

        #region Public Properties

        public long ID
        {
            get { return m_lngID; }
        }
        public string Kod
        {
            get { return m_strKod; }
        }
        public string Isim
        {
            get { return m_strIsim; }
            set { m_strIsim = value; }
        }
        public bool Merkez
        {
            get { return m_blnMerkez; }
            set { m_blnMerkez = value; }
        }
        public string MHK
        {
            get { return m_strMHK; }
            set { m_strMHK = value; }
        }
        public IsletmeFonksiyonu Fonksiyon
        {
            get { return m_objFonksiyon; }
            set { m_objFonksiyon = value; }
        }

        #endregion Public Properties

        #region Constructors

        private void Init()
        {
            m_lngID = 0;
            m_strKod = "";
            m_strIsim = "";
            m_blnMerkez = false;
            m_strMHK = "";
            m_objFonksiyon = IsletmeFonksiyonu.Yok;
        }

        public Masraf()
        {
            Init();
        }
        public Masraf(long ID, string Kod)
        {
            Init();
            m_lngID = ID;
            m_strKod = Kod;
        }
        public Masraf(SqlConnection scn, SqlTransaction trn, string Kod)
        {
            Init();
            m_strKod = Kod;
            // Single quotes are doubled so the code stays one SQL string literal. The Load result
            // is ignored: if no row matches, the object keeps this Kod with ID 0.
            Load(scn, trn, "Kod='" + m_strKod.ToString().Replace("'", "''") + "'");
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Only the first row is read. An empty SqlWhere means the first row of the whole table.
        /// Returns success for both "Data.Found" and "Data.NotFound", so callers must check the
        /// message. Non-Sql exceptions propagate.
        /// </summary>
        public ResultInfo Load(SqlConnection scn, SqlTransaction trn, string SqlWhere)
        {
            string strResultMessage = "";
            SqlCommand cmd;
            SqlDataReader rdr;
            string sql = "select * from Masraf";

            // Generate proper filter
            if (SqlWhere != "") sql += " where " + SqlWhere;
            sql += ";";

            // Create command
            cmd = new SqlCommand(sql, scn, trn);

            // Fetch the record
            try
            {
                rdr = cmd.ExecuteReader();
            }
            catch (SqlException exc)
            {
                cmd.Dispose();
                return new ResultInfo(false, "DB.SqlSelect", exc);
            }

            if (rdr.Read())
            {
                strResultMessage = "Data.Found";

                // Null columns keep the current field values. The unboxing casts need ID as
                // bigint, Merkez as bit and Fonksiyon as int; any other stored type throws
                // InvalidCastException.
                if (rdr["ID"] != DBNull.Value) m_lngID = (long)rdr["ID"];
                if (rdr["Kod"] != DBNull.Value) m_strKod = rdr["Kod"].ToString();
                if (rdr["Isim"] != DBNull.Value) m_strIsim = rdr["Isim"].ToString();
                if (rdr["Merkez"] != DBNull.Value) m_blnMerkez = (bool)rdr["Merkez"];
                if (rdr["MHK"] != DBNull.Value) m_strMHK = rdr["MHK"].ToString();
                if (rdr["Fonksiyon"] != DBNull.Value) m_objFonksiyon = (IsletmeFonksiyonu)rdr["Fonksiyon"];
            }
            else
                strResultMessage = "Data.NotFound";

            rdr.Close();
            rdr.Dispose();

            return new ResultInfo(true, strResultMessage, null);
        }
        /// <summary>
        /// Kod decides the operation: no matching row means insert, otherwise the first matching
        /// row is updated. On success a NesneKayit entry is written in the same transaction.
        /// </summary>
        public ResultInfo Save(SqlConnection scn, SqlTransaction trn)
        {
            // KayitIslemTipi : 0:Insert / 1:Update / 2:Delete
            NesneKayit.KayitIslemTipi KayitIslemTipi = NesneKayit.KayitIslemTipi.Insert;

            string NesneAdi = "Masraf";
            // A centre is logged as "MasrafMerkezi", any other record as "Masraf".
            if (m_blnMerkez) NesneAdi += "Merkezi";

            string strResultMessage = "";
            bool IsUpdate = false;

            string sql = "select * from Masraf where Kod=@Kod";
            SqlDataAdapter da = new SqlDataAdapter(sql, scn);
            da.SelectCommand.Parameters.AddWithValue("@Kod", m_strKod.ToString());
            // The builder derives the insert and update commands from this select. Each derived
            // command needs trn, because SqlClient rejects commands without the pending
            // transaction of their connection.
            SqlCommandBuilder cb = new SqlCommandBuilder(da);
            da.SelectCommand.Transaction = trn;

            DataTable dt = new DataTable();

            try
            {
                da.Fill(dt);
            }
            catch (SqlException exc)
            {
                dt.Dispose();
                cb.Dispose();
                da.Dispose();
                return new ResultInfo(false, "DB.SqlSelect", exc);
            }

            DataRow dr;
            if (dt.Rows.Count <= 0)
            {
                strResultMessage = "DB.SqlInsert";
                da.InsertCommand = cb.GetInsertCommand();
                da.InsertCommand.Transaction = trn;

                dr = dt.NewRow();
            }
            else
            {
                KayitIslemTipi = NesneKayit.KayitIslemTipi.Update;
                strResultMessage = "DB.SqlUpdate";
                IsUpdate = true;

                da.UpdateCommand = cb.GetUpdateCommand();
                da.UpdateCommand.Transaction = trn;

                dr = dt.Rows[0];
            }

            // ID is written as well, so an update also overwrites the stored ID with m_lngID.
            dr["ID"] = m_lngID;
            dr["Kod"] = m_strKod;
            dr["Isim"] = m_strIsim;
            dr["Merkez"] = m_blnMerkez;
            dr["MHK"] = m_strMHK;
            dr["Fonksiyon"] = m_objFonksiyon;

            // A new row must be added before Update sees it. An existing row is already in the
            // table and is only modified.
            if (!IsUpdate)
                dt.Rows.Add(dr);

            try
            {
                da.Update(dt);
                dt.AcceptChanges();
            }
            catch (SqlException exc)
            {
                dt.Dispose();
                cb.Dispose();
                da.Dispose();
                return new ResultInfo(false, strResultMessage, exc);
            }

            dt.Dispose();
            cb.Dispose();
            da.Dispose();

            // Check ID (in case of insert), see if record added or not
            object oID = null;

            // With ID 0 the generated identity is read back inside the same transaction. If it is
            // still 0 afterwards, the call fails and no NesneKayit entry is written.
            if (m_lngID == 0)
            {
                SqlCommand cmdID = new SqlCommand("select @@IDENTITY", scn, trn);
                try
                {
                    oID = cmdID.ExecuteScalar();
                }
                catch (SqlException exc)
                {
                    cmdID.Dispose();
                    return new ResultInfo(false, "0 ID", exc);
                }
            }

            if (oID != null && oID != DBNull.Value)
                m_lngID = Convert.ToInt64(oID);

            if (m_lngID == 0)
                return new ResultInfo(false, "0 ID", null);

            NesneKayit objNK = new NesneKayit("Masraf", NesneAdi, m_lngID);
            objNK.KayitIslem = KayitIslemTipi;
            objNK.KayitZamani = DateTime.Now;

            return objNK.Save(scn, trn);
        }
        /// <summary>
        /// Returns 1 as soon as one table references this ID, 0 if none do, and -1 on any error.
        /// Tables are checked in order and the first hit stops the scan.
        /// </summary>
        public long InUse(SqlConnection scn, SqlTransaction trn)
        {
            long lResult = 0;
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.Connection = scn;
            cmd.Transaction = trn;

            try
            {
                // Each table is matched on both MasrafMerkeziID and MasrafID, since the same
                // Masraf can be used either as a centre or as an expense.
                cmd.CommandText = "if exists (select top 1 * from CariHareket where MasrafMerkeziID=" + m_lngID.ToString() + " or MasrafID=" + m_lngID.ToString() + ") select 1 else select 0;";
                lResult += Convert.ToInt64(cmd.ExecuteScalar());
                if (lResult > 0)
                {
                    cmd.Dispose();
                    return lResult;
                }

                cmd.CommandText = "if exists (select top 1 * from StokHareket where MasrafMerkeziID=" + m_lngID.ToString() + " or MasrafID=" + m_lngID.ToString() + ") select 1 else select 0;";
                lResult += Convert.ToInt64(cmd.ExecuteScalar());
                if (lResult > 0)
                {
                    cmd.Dispose();
                    return lResult;
                }

                cmd.CommandText = "if exists (select top 1 * from HavuzCari where MasrafMerkeziID=" + m_lngID.ToString() + " or MasrafID=" + m_lngID.ToString() + ") select 1 else select 0;";
                lResult += Convert.ToInt64(cmd.ExecuteScalar());
                if (lResult > 0)
                {
                    cmd.Dispose();
                    return lResult;
                }

                cmd.CommandText = "if exists (select top 1 * from HavuzStok where MasrafMerkeziID=" + m_lngID.ToString() + " or MasrafID=" + m_lngID.ToString() + ") select 1 else select 0;";
                lResult += Convert.ToInt64(cmd.ExecuteScalar());
            }
            catch
            {
                cmd.Dispose();
                return -1;
            }
            cmd.Dispose();

            return lResult;
        }
        /// <summary>
        /// Deletes by Kod, while the log entry uses m_lngID. The entry is written in the same
        /// transaction as the delete.
        /// </summary>
        public ResultInfo Delete(SqlConnection scn, SqlTransaction trn)
        {
            int iCount = 0;

            string sql = "delete from Masraf where Kod=@Kod";
            SqlCommand cmd = new SqlCommand(sql, scn, trn);
            cmd.Parameters.AddWithValue("@Kod", m_strKod.ToString());

            try
            {
                iCount = cmd.ExecuteNonQuery();
            }
            catch (SqlException exc)
            {
                cmd.Dispose();
                return new ResultInfo(false, "DB.SqlDelete", exc);
            }
            cmd.Dispose();

            // Save delete
            string NesneAdi = "Masraf";
            if (m_blnMerkez) NesneAdi += "Merkezi";

            NesneKayit objNK = new NesneKayit("Masraf", NesneAdi, m_lngID);
            objNK.KayitIslem = NesneKayit.KayitIslemTipi.Delete;
            objNK.KayitZamani = DateTime.Now;

            return objNK.Save(scn, trn);
        }

        #endregion Public Methods

        #region Nested Types
        /// <summary>
        /// Values are stored as their int codes, in steps of 100, with Yok = 0 as the default.
        /// </summary>
        public enum IsletmeFonksiyonu
        {
            Yok = 0,
            Tedarik = 100,
            Uretim = 200,
            Pazarlama = 300,
            Finansman = 400,
            InsanKaynaklari = 500,
            Muhasebe = 600,
            ArGe = 700,
            HalklaIliskiler = 800,
            Yonetim = 900
        }
        #endregion Nested Types
    }

    public class MasrafList : List<Masraf>
    {
        #region Public Methods

        public void Init()
        {
            Clear();
        }
        /// <summary>
        /// The list is cleared first, so after a failed select it is empty. On success the message
        /// is the row count as text, for example "3" for three rows.
        /// </summary>
        public ResultInfo Load(SqlConnection scn, SqlTransaction trn, string SqlWhere, string SqlOrder)
        {
            Init();

            string sql = "select * from Masraf";
            if (SqlWhere != "") sql += " where " + SqlWhere;
            if (SqlOrder != "") sql += " order by " + SqlOrder;
            sql += ";";

            DataTable dt = new DataTable();

            SqlDataAdapter da = new SqlDataAdapter(sql, scn);
            da.SelectCommand.Transaction = trn;

            try
            {
                da.Fill(dt);
            }
            catch (SqlException exc)
            {
                dt.Dispose();
                da.Dispose();
                return new ResultInfo(false, "DB.SqlSelect", exc);
            }

            da.Dispose();

            string strResultMessage = dt.Rows.Count.ToString();

            foreach (DataRow dr in dt.Rows)
            {
                // ID and Kod are cast without a null check, so a null in either column throws.
                Masraf _item = new Masraf((long)dr["ID"], (string)dr["Kod"]);

                if (dr["Isim"] != DBNull.Value) _item.Isim = (string)dr["Isim"];
                if (dr["Merkez"] != DBNull.Value) _item.Merkez = (bool)dr["Merkez"];
                if (dr["MHK"] != DBNull.Value) _item.MHK = (string)dr["MHK"];
                if (dr["Fonksiyon"] != DBNull.Value) _item.Fonksiyon = (Masraf.IsletmeFonksiyonu)dr["Fonksiyon"];

                this.Add(_item);
            }
            dt.Dispose();

            return new ResultInfo(true, strResultMessage, null);
        }
        /// <summary>
        /// Finds the first item whose Kod matches by case-sensitive ordinal comparison, then looks
        /// up that item's position. Returns -1 if none matches.
        /// </summary>
        public int IndexOf(string Kod)
        {
            foreach (Masraf _item in this)
            {
                bool _isPrimaryKeyFound = true;

                if (_item.Kod != Kod) _isPrimaryKeyFound = false;

                if (_isPrimaryKeyFound) return IndexOf(_item);
            }
            return -1;
        }

        #endregion Public Methods

        #region Overridden Members

        /// <summary>
        /// Returns null instead of throwing when Kod is not in the list.
        /// </summary>
        public virtual Masraf this[string Kod]
        {
            get
            {
                int iIndex = IndexOf(Kod);
                if (iIndex < 0) return null;
                else return this[iIndex];
            }
        }

        #endregion Overridden Members
    }
}
