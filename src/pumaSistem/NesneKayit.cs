/*
 * Saves the last change made to one object as a NesneKayit row keyed by TabloAdi, NesneAdi and
 * NesneID. The constructor fixes the key and marks the change as an Insert stamped with the
 * current local time. The caller may change KayitIslem and KayitZamani before calling Save. Save
 * reads the key's rows inside the given transaction and lets a SqlCommandBuilder write either a
 * new row or the first row it found. It reports the outcome as a ResultInfo whose Message names
 * the step that ran or failed.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace pumaSistem
{
    // Bir nesnede yapilan son degisikligin kaydi: nesne basina NesneKayit tablosunda bir satir
    public class NesneKayit
    {
        #region Private Members

        private string m_strTabloAdi;
        private string m_strNesneAdi;
        private long m_lngNesneID;
        private KayitIslemTipi m_objKayitIslem;
        private DateTime m_dtKayitZamani;

        #endregion Private Members

        #region Public Properties

        public KayitIslemTipi KayitIslem
        {
            get { return m_objKayitIslem; }
            set { m_objKayitIslem = value; }
        }
        public DateTime KayitZamani
        {
            get { return m_dtKayitZamani; }
            set { m_dtKayitZamani = value; }
        }

        #endregion Public Properties

        #region Constructors

        public NesneKayit(string TabloAdi, string NesneAdi, long NesneID)
        {
            m_strTabloAdi = TabloAdi;
            m_strNesneAdi = NesneAdi;
            m_lngNesneID = NesneID;
            m_objKayitIslem = KayitIslemTipi.Insert;
            m_dtKayitZamani = DateTime.Now;
        }

        #endregion Constructors

        #region Public Methods

        public ResultInfo Save(SqlConnection scn, SqlTransaction trn)
        {
            string strResultMessage = "";
            bool IsUpdate = false;

            string sql = "select * from NesneKayit where TabloAdi=@TabloAdi and NesneAdi=@NesneAdi and NesneID=" + m_lngNesneID.ToString();
            SqlDataAdapter da = new SqlDataAdapter(sql, scn);
            da.SelectCommand.Parameters.AddWithValue("@TabloAdi", m_strTabloAdi);
            da.SelectCommand.Parameters.AddWithValue("@NesneAdi", m_strNesneAdi);
            SqlCommandBuilder cb = new SqlCommandBuilder(da);
            // A command on a connection with an open local transaction must carry that
            // transaction, or SqlClient throws InvalidOperationException; the insert and update
            // commands below get it for the same reason.
            da.SelectCommand.Transaction = trn;

            DataTable dt = new DataTable();

            try
            {
                da.Fill(dt);
            }
            catch (SqlException exc)
            {
                // Every exit disposes the table, builder and adapter. A select failure returns
                // DB.SqlSelect, and a write failure returns DB.SqlInsert or DB.SqlUpdate.
                dt.Dispose();
                cb.Dispose();
                da.Dispose();
                return new ResultInfo(false, "DB.SqlSelect", exc);
            }

            DataRow dr;
            // No matching row leads to inserting a new row. One or more rows lead to updating the
            // first one, so any further rows with the same key stay untouched.
            if (dt.Rows.Count <= 0)
            {
                strResultMessage = "DB.SqlInsert";
                da.InsertCommand = cb.GetInsertCommand();
                da.InsertCommand.Transaction = trn;

                dr = dt.NewRow();
            }
            else
            {
                strResultMessage = "DB.SqlUpdate";
                IsUpdate = true;

                da.UpdateCommand = cb.GetUpdateCommand();
                da.UpdateCommand.Transaction = trn;

                dr = dt.Rows[0];
            }

            dr["TabloAdi"] = m_strTabloAdi;
            dr["NesneAdi"] = m_strNesneAdi;
            dr["NesneID"] = m_lngNesneID;
            dr["KayitIslem"] = m_objKayitIslem;
            dr["KayitZamani"] = m_dtKayitZamani;

            // Only the new row must be added; Update sends rows by their state, inserting Added
            // rows and updating the Modified row fetched above.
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

            return new ResultInfo(true, strResultMessage, null);
        }

        #endregion Public Methods

        #region Nested Types

        // 0:Insert / 1:Update / 2:Delete
        public enum KayitIslemTipi
        {
            Insert = 0,
            Update = 1,
            Delete = 2
        }

        #endregion Nested Types
    }
}
