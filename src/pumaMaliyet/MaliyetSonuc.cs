/*
 * Maps rows of the MaliyetSonuc table to objects and moves them between memory and SQL Server,
 * always over a connection and transaction that the caller supplies. Each row is identified by
 * four values: MaliyetYil, MaliyetAy, UretimYeriID and UrunID. MaliyetSonuc loads one row by a
 * filter and saves or deletes its own row by that key. Save and Delete first pass the first day of
 * the key's month to Araclar.SistemKilitKontrol. MaliyetSonucList fills itself from a filtered,
 * ordered select and finds items by the four-part key with a linear scan. The database methods
 * report a caught SqlException as a failed ResultInfo rather than throwing, and the message string
 * carries an outcome code or a row count.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;

using pumaSistem;

namespace pumaMaliyet
{
    /// <summary>
    /// Holds one row. The four key values have getters only, so only the constructors or Load can
    /// set them. The other fourteen figures are freely settable.
    /// </summary>
    public class MaliyetSonuc
    {
        #region Private Members

        /// <summary>
        /// Save and Delete build their where clause from these four fields, so they alone decide
        /// which database row is written or removed.
        /// </summary>
        private int m_intMaliyetYil;
        private int m_intMaliyetAy;
        private long m_lngUretimYeriID;
        private long m_lngUrunID;

        /// <summary>
        /// All figures start at 0 through Init. Save writes 0, not NULL, for any figure that was
        /// never set or loaded.
        /// </summary>
        private double m_dblHammadde;
        private double m_dblPersonel;
        private double m_dblMasraf;
        private double m_dblSatinAlma;
        private double m_dblUretilen;
        private double m_dblBirimMaliyet;
        private double m_dblSatilan;
        private double m_dblFire;
        private double m_dblHibe;
        private double m_dblSayimFarki;
        private double m_dblOrtalamaSatisFiyati;
        private double m_dblKarZarar;
        private double m_dblKarZararYuzde;
        private long m_lngMaliyetGurupID;

        #endregion Private Members

        #region Public Properties

        public int MaliyetYil
        {
            get { return m_intMaliyetYil; }
        }
        public int MaliyetAy
        {
            get { return m_intMaliyetAy; }
        }
        public long UretimYeriID
        {
            get { return m_lngUretimYeriID; }
        }
        public long UrunID
        {
            get { return m_lngUrunID; }
        }
        public double Hammadde
        {
            get { return m_dblHammadde; }
            set { m_dblHammadde = value; }
        }
        public double Personel
        {
            get { return m_dblPersonel; }
            set { m_dblPersonel = value; }
        }
        public double Masraf
        {
            get { return m_dblMasraf; }
            set { m_dblMasraf = value; }
        }
        public double SatinAlma
        {
            get { return m_dblSatinAlma; }
            set { m_dblSatinAlma = value; }
        }
        public double Uretilen
        {
            get { return m_dblUretilen; }
            set { m_dblUretilen = value; }
        }
        public double BirimMaliyet
        {
            get { return m_dblBirimMaliyet; }
            set { m_dblBirimMaliyet = value; }
        }
        public double Satilan
        {
            get { return m_dblSatilan; }
            set { m_dblSatilan = value; }
        }
        public double Fire
        {
            get { return m_dblFire; }
            set { m_dblFire = value; }
        }
        public double Hibe
        {
            get { return m_dblHibe; }
            set { m_dblHibe = value; }
        }
        public double SayimFarki
        {
            get { return m_dblSayimFarki; }
            set { m_dblSayimFarki = value; }
        }
        public double OrtalamaSatisFiyati
        {
            get { return m_dblOrtalamaSatisFiyati; }
            set { m_dblOrtalamaSatisFiyati = value; }
        }
        public double KarZarar
        {
            get { return m_dblKarZarar; }
            set { m_dblKarZarar = value; }
        }
        public double KarZararYuzde
        {
            get { return m_dblKarZararYuzde; }
            set { m_dblKarZararYuzde = value; }
        }
        public long MaliyetGurupID
        {
            get { return m_lngMaliyetGurupID; }
            set { m_lngMaliyetGurupID = value; }
        }

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Every constructor calls this first, so any field not given by an argument or filled by
        /// Load stays 0.
        /// </summary>
        private void Init()
        {
            m_intMaliyetYil = 0;
            m_intMaliyetAy = 0;
            m_lngUretimYeriID = 0;
            m_lngUrunID = 0;

            m_dblHammadde = 0;
            m_dblPersonel = 0;
            m_dblMasraf = 0;
            m_dblSatinAlma = 0;
            m_dblUretilen = 0;
            m_dblBirimMaliyet = 0;
            m_dblSatilan = 0;
            m_dblFire = 0;
            m_dblHibe = 0;
            m_dblSayimFarki = 0;
            m_dblOrtalamaSatisFiyati = 0;
            m_dblKarZarar = 0;
            m_dblKarZararYuzde = 0;
            m_lngMaliyetGurupID = 0;

        }

        public MaliyetSonuc()
        {
            Init();
        }
        /// <summary>
        /// Sets the key without touching the database. MaliyetSonucList.Load uses this constructor
        /// and then fills the figures through the property setters.
        /// </summary>
        public MaliyetSonuc(int MaliyetYil, int MaliyetAy, long UretimYeriID, long UrunID)
        {
            Init();

            m_intMaliyetYil = MaliyetYil;
            m_intMaliyetAy = MaliyetAy;
            m_lngUretimYeriID = UretimYeriID;
            m_lngUrunID = UrunID;
        }
        /// <summary>
        /// After setting the key, loads the matching row. The ResultInfo from Load is not kept, so
        /// when no row matches, the figures keep their Init zeros.
        /// </summary>
        public MaliyetSonuc(SqlConnection scn, SqlTransaction trn, int MaliyetYil, int MaliyetAy, long UretimYeriID, long UrunID)
        {
            Init();

            m_intMaliyetYil = MaliyetYil;
            m_intMaliyetAy = MaliyetAy;
            m_lngUretimYeriID = UretimYeriID;
            m_lngUrunID = UrunID;

            // Builds a where clause of four equality tests. For example, with UretimYeriID 3 and
            // UrunID 17 the clause ends in "and UretimYeriID=3 and UrunID=17".
            Load(scn, trn, "MaliyetYil=" + m_intMaliyetYil.ToString() + " and MaliyetAy=" + m_intMaliyetAy.ToString() + " and UretimYeriID=" + m_lngUretimYeriID.ToString() + " and UrunID=" + m_lngUrunID.ToString());
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// SqlWhere is appended as given after " where ", and an empty string means no filter at
        /// all. Only the first returned row is read, and any further rows are ignored. Returns true
        /// with "Data.Found" or "Data.NotFound", or false with "DB.SqlSelect" when executing the
        /// command throws a SqlException.
        /// </summary>
        public ResultInfo Load(SqlConnection scn, SqlTransaction trn, string SqlWhere)
        {
            string strResultMessage = "";
            SqlCommand cmd;
            SqlDataReader rdr;
            string sql = "select * from MaliyetSonuc";

            // Generate proper filter
            if (SqlWhere != "") sql += " where " + SqlWhere;
            sql += ";";

            // Create command
            cmd = new SqlCommand(sql, scn, trn);

            // Fetch the record
            try
            {
                // Only a SqlException is caught here; any other exception propagates to the
                // caller.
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

                // A NULL column leaves the current field unchanged, so calling Load again on the
                // same object can mix old and new values. The casts unbox, so column types must be
                // exactly int, bigint and float. A real column arrives as System.Single, and the
                // (double) cast on it throws InvalidCastException.
                if (rdr["MaliyetYil"] != DBNull.Value) m_intMaliyetYil = (int)rdr["MaliyetYil"];
                if (rdr["MaliyetAy"] != DBNull.Value) m_intMaliyetAy = (int)rdr["MaliyetAy"];
                if (rdr["UretimYeriID"] != DBNull.Value) m_lngUretimYeriID = (long)rdr["UretimYeriID"];
                if (rdr["UrunID"] != DBNull.Value) m_lngUrunID = (long)rdr["UrunID"];

                if (rdr["Hammadde"] != DBNull.Value) m_dblHammadde = (double)rdr["Hammadde"];
                if (rdr["Personel"] != DBNull.Value) m_dblPersonel = (double)rdr["Personel"];
                if (rdr["Masraf"] != DBNull.Value) m_dblMasraf = (double)rdr["Masraf"];
                if (rdr["SatinAlma"] != DBNull.Value) m_dblSatinAlma = (double)rdr["SatinAlma"];
                if (rdr["Uretilen"] != DBNull.Value) m_dblUretilen = (double)rdr["Uretilen"];
                if (rdr["BirimMaliyet"] != DBNull.Value) m_dblBirimMaliyet = (double)rdr["BirimMaliyet"];
                if (rdr["Satilan"] != DBNull.Value) m_dblSatilan = (double)rdr["Satilan"];
                if (rdr["Fire"] != DBNull.Value) m_dblFire = (double)rdr["Fire"];
                if (rdr["Hibe"] != DBNull.Value) m_dblHibe = (double)rdr["Hibe"];
                if (rdr["SayimFarki"] != DBNull.Value) m_dblSayimFarki = (double)rdr["SayimFarki"];
                if (rdr["OrtalamaSatisFiyati"] != DBNull.Value) m_dblOrtalamaSatisFiyati = (double)rdr["OrtalamaSatisFiyati"];
                if (rdr["KarZarar"] != DBNull.Value) m_dblKarZarar = (double)rdr["KarZarar"];
                if (rdr["KarZararYuzde"] != DBNull.Value) m_dblKarZararYuzde = (double)rdr["KarZararYuzde"];
                if (rdr["MaliyetGurupID"] != DBNull.Value) m_lngMaliyetGurupID = (long)rdr["MaliyetGurupID"];
            }
            else
                strResultMessage = "Data.NotFound";

            // The reader is closed before returning because an open reader holds the connection.
            // Without that, the caller's next command on the same connection would fail.
            rdr.Close();
            rdr.Dispose();

            return new ResultInfo(true, strResultMessage, null);
        }
        /// <summary>
        /// Inserts the row if the key is absent, otherwise updates it. Every column is written from
        /// the fields. The message is "DB.SqlInsert" or "DB.SqlUpdate" on both success and failure,
        /// or "DB.SqlSelect" when the lookup fails.
        /// </summary>
        public ResultInfo Save(SqlConnection scn, SqlTransaction trn)
        {
            // new DateTime throws ArgumentOutOfRangeException unless the year is 1 to 9999 and the
            // month is 1 to 12. An object from the parameterless constructor, with year 0 and
            // month 0, therefore throws here before any database work. When the check returns
            // true, nothing is written.
            if (Araclar.SistemKilitKontrol(scn, trn, new DateTime(m_intMaliyetYil, m_intMaliyetAy, 1, 0, 0, 0))) return new ResultInfo(false, "SistemKilit", null);

            string strResultMessage = "";
            bool IsUpdate = false;

            // The number of rows this select returns decides below whether to insert or update.
            string sql = "select * from MaliyetSonuc where MaliyetYil=" + m_intMaliyetYil.ToString() + " and MaliyetAy=" + m_intMaliyetAy.ToString() + " and UretimYeriID=" + m_lngUretimYeriID.ToString() + " and UrunID=" + m_lngUrunID.ToString();
            SqlDataAdapter da = new SqlDataAdapter(sql, scn);
            // SqlCommandBuilder derives the insert and update SQL from this select's schema.
            // GetUpdateCommand needs the result to include a primary key or unique column, or it
            // throws InvalidOperationException.
            SqlCommandBuilder cb = new SqlCommandBuilder(da);
            // Fill runs inside the caller's transaction. The generated insert or update command is
            // given trn separately below.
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
            // The message is chosen before writing, so a failure in da.Update reports which of the
            // two operations was attempted.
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

                // If several rows matched, only the first is overwritten.
                dr = dt.Rows[0];
            }

            dr["MaliyetYil"] = m_intMaliyetYil;
            dr["MaliyetAy"] = m_intMaliyetAy;
            dr["UretimYeriID"] = m_lngUretimYeriID;
            dr["UrunID"] = m_lngUrunID;

            dr["Hammadde"] = m_dblHammadde;
            dr["Personel"] = m_dblPersonel;
            dr["Masraf"] = m_dblMasraf;
            dr["SatinAlma"] = m_dblSatinAlma;
            dr["Uretilen"] = m_dblUretilen;
            dr["BirimMaliyet"] = m_dblBirimMaliyet;
            dr["Satilan"] = m_dblSatilan;
            dr["Fire"] = m_dblFire;
            dr["Hibe"] = m_dblHibe;
            dr["SayimFarki"] = m_dblSayimFarki;
            dr["OrtalamaSatisFiyati"] = m_dblOrtalamaSatisFiyati;
            dr["KarZarar"] = m_dblKarZarar;
            dr["KarZararYuzde"] = m_dblKarZararYuzde;
            dr["MaliyetGurupID"] = m_lngMaliyetGurupID;

            // A new row must be added to the table so the adapter sees it as Added. An existing
            // row edited in place is already marked Modified.
            if (!IsUpdate)
                dt.Rows.Add(dr);

            try
            {
                // Update sends one insert or update statement for the changed row. AcceptChanges
                // then marks the table's rows as unchanged.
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
        public long InUse(SqlConnection scn, SqlTransaction trn)
        {
            return 0;
        }
        /// <summary>
        /// Applies the same lock check as Save, then deletes by the four-part key.
        /// </summary>
        public ResultInfo Delete(SqlConnection scn, SqlTransaction trn)
        {
            if (Araclar.SistemKilitKontrol(scn, trn, new DateTime(m_intMaliyetYil, m_intMaliyetAy, 1, 0, 0, 0))) return new ResultInfo(false, "SistemKilit", null);

            int iCount = 0;

            string sql = "delete from MaliyetSonuc where MaliyetYil=" + m_intMaliyetYil.ToString() + " and MaliyetAy=" + m_intMaliyetAy.ToString() + " and UretimYeriID=" + m_lngUretimYeriID.ToString() + " and UrunID=" + m_lngUrunID.ToString();
            SqlCommand cmd = new SqlCommand(sql, scn, trn);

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

            // The message is the number of rows affected, for example "1". It is "0" when nothing
            // matched, which still counts as success.
            return new ResultInfo(true, iCount.ToString(), null);
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Holds MaliyetSonuc items in the order the select returned them. Lookups by key are linear
    /// scans.
    /// </summary>
    public class MaliyetSonucList : List<MaliyetSonuc>
    {
        #region Public Methods

        public void Init()
        {
            Clear();
        }
        /// <summary>
        /// Clears the list first, so a failed select leaves it empty. SqlWhere and SqlOrder are
        /// appended as given, and an empty string skips that clause. On success the message is the
        /// row count, for example "3" for three rows.
        /// </summary>
        public ResultInfo Load(SqlConnection scn, SqlTransaction trn, string SqlWhere, string SqlOrder)
        {
            Init();

            string sql = "select * from MaliyetSonuc";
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

            // The adapter is no longer needed once the table is filled. The table itself is
            // disposed after the rows have been copied.
            da.Dispose();

            string strResultMessage = dt.Rows.Count.ToString();

            foreach (DataRow dr in dt.Rows)
            {
                // The key columns are unboxed without a DBNull check, so a NULL key value throws
                // InvalidCastException. The other columns are checked, and a NULL leaves that
                // figure at 0.
                MaliyetSonuc _item = new MaliyetSonuc((int)dr["MaliyetYil"], (int)dr["MaliyetAy"], (long)dr["UretimYeriID"], (long)dr["UrunID"]);

                if (dr["Hammadde"] != DBNull.Value) _item.Hammadde = (double)dr["Hammadde"];
                if (dr["Personel"] != DBNull.Value) _item.Personel = (double)dr["Personel"];
                if (dr["Masraf"] != DBNull.Value) _item.Masraf = (double)dr["Masraf"];
                if (dr["SatinAlma"] != DBNull.Value) _item.SatinAlma = (double)dr["SatinAlma"];
                if (dr["Uretilen"] != DBNull.Value) _item.Uretilen = (double)dr["Uretilen"];
                if (dr["BirimMaliyet"] != DBNull.Value) _item.BirimMaliyet = (double)dr["BirimMaliyet"];
                if (dr["Satilan"] != DBNull.Value) _item.Satilan = (double)dr["Satilan"];
                if (dr["Fire"] != DBNull.Value) _item.Fire = (double)dr["Fire"];
                if (dr["Hibe"] != DBNull.Value) _item.Hibe = (double)dr["Hibe"];
                if (dr["SayimFarki"] != DBNull.Value) _item.SayimFarki = (double)dr["SayimFarki"];
                if (dr["OrtalamaSatisFiyati"] != DBNull.Value) _item.OrtalamaSatisFiyati = (double)dr["OrtalamaSatisFiyati"];
                if (dr["KarZarar"] != DBNull.Value) _item.KarZarar = (double)dr["KarZarar"];
                if (dr["KarZararYuzde"] != DBNull.Value) _item.KarZararYuzde = (double)dr["KarZararYuzde"];
                if (dr["MaliyetGurupID"] != DBNull.Value) _item.MaliyetGurupID = (long)dr["MaliyetGurupID"];

                this.Add(_item);
            }
            dt.Dispose();

            return new ResultInfo(true, strResultMessage, null);
        }
        /// <summary>
        /// Returns the position of the first item whose four key values all match, or -1. The inner
        /// IndexOf(_item) call is List's own method. MaliyetSonuc does not override Equals, so that
        /// call matches by reference and finds this same item.
        /// </summary>
        public int IndexOf(int MaliyetYil, int MaliyetAy, long UretimYeriID, long UrunID)
        {
            foreach (MaliyetSonuc _item in this)
            {
                bool _isPrimaryKeyFound = true;

                if (_item.MaliyetYil != MaliyetYil) _isPrimaryKeyFound = false;
                if (_item.MaliyetAy != MaliyetAy) _isPrimaryKeyFound = false;
                if (_item.UretimYeriID != UretimYeriID) _isPrimaryKeyFound = false;
                if (_item.UrunID != UrunID) _isPrimaryKeyFound = false;

                if (_isPrimaryKeyFound) return IndexOf(_item);
            }
            return -1;
        }

        #endregion Public Methods

        #region Overridden Members

        /// <summary>
        /// Looks up an item by its four key values. Returns null instead of throwing when no item
        /// matches, so callers must check the result.
        /// </summary>
        public virtual MaliyetSonuc this[int MaliyetYil, int MaliyetAy, long UretimYeriID, long UrunID]
        {
            get
            {
                int iIndex = IndexOf(MaliyetYil, MaliyetAy, UretimYeriID, UrunID);
                if (iIndex < 0) return null;
                else return this[iIndex];
            }
        }

        #endregion Overridden Members
    }
}
