/*
 * Maps rows of the MaliyetGurup table, identified by their Kod string, to objects holding ID,
 * Isim, Aktif and Rapor. Load copies the first matching row into the fields. Save updates the row
 * with the same Kod or inserts a new one, and Delete removes rows by Kod. All three use the
 * caller's connection and transaction and report through pumaSistem.ResultInfo. InUse reports
 * whether StokKarti, MaliyetDagilim or MaliyetSonuc refer to the record's ID. MaliyetGurupList
 * loads many records with a filter and order and looks them up by Kod.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace pumaMaliyet
{
    public class MaliyetGurup
    {
        /// <summary>
        /// ID is set only by Load or the list constructor and is never written by Save, so a newly
        /// inserted object keeps ID 0 in memory until it is loaded again.
        /// </summary>
        long m_lngID;
        string m_strKod;
        string m_strIsim;
        bool m_blnAktif;
        bool m_blnRapor;

        public long ID { get { return m_lngID; } }
        public string Kod { get { return m_strKod; } }
        public string Isim { get { return m_strIsim; } set { m_strIsim = value; } }
        public bool Aktif { get { return m_blnAktif; } set { m_blnAktif = value; } }
        public bool Rapor { get { return m_blnRapor; } set { m_blnRapor = value; } }

        void Init()
        {
            m_lngID = 0;
            m_strKod = "";
            m_strIsim = "";
            m_blnAktif = false;
            m_blnRapor = false;
        }
        public MaliyetGurup() { Init(); }
        public MaliyetGurup(long ID, string Kod)
        {
            Init();
            m_lngID = ID;
            m_strKod = Kod;
        }
        /// <summary>
        /// Looks the record up by Kod. If no row has that Kod, ID stays 0 and the other fields keep
        /// their defaults; Load's ResultInfo is not kept.
        /// </summary>
        public MaliyetGurup(SqlConnection scn, SqlTransaction trn, string Kod)
        {
            Init();
            m_strKod = Kod;
            // Inner single quotes are doubled, so a Kod of a'b is written as 'a''b' in the filter.
            Load(scn, trn, "Kod='" + m_strKod.ToString().Replace("'", "''") + "'");
        }
        /// <summary>
        /// Copies only the first returned row into the fields, and a NULL column leaves the current
        /// value unchanged. The result is true with Data.Found or Data.NotFound, and false with
        /// DB.SqlSelect only when ExecuteReader throws a SqlException.
        /// </summary>
        public pumaSistem.ResultInfo Load(SqlConnection scn, SqlTransaction trn, string SqlWhere)
        {
            string sMsg = "";

            string sCmd = "select * from MaliyetGurup";
            if (SqlWhere != "") sCmd = sCmd + " where " + SqlWhere;
            sCmd += ";";

            SqlCommand cmd = new SqlCommand(sCmd, scn, trn);
            SqlDataReader rd;

            try
            {
                rd = cmd.ExecuteReader();
            }
            catch (SqlException ex)
            {
                cmd.Dispose();
                return new pumaSistem.ResultInfo(false, "DB.SqlSelect", ex);
            }

            if (rd.Read())
            {
                sMsg = "Data.Found";
                // These unboxing casts need ID as bigint and Aktif and Rapor as bit; any other
                // column type throws InvalidCastException, which is not caught.
                if (rd["ID"] != DBNull.Value) m_lngID = (long)rd["ID"];
                if (rd["Kod"] != DBNull.Value) m_strKod = rd["Kod"].ToString();
                if (rd["Isim"] != DBNull.Value) m_strIsim = rd["Isim"].ToString();
                if (rd["Aktif"] != DBNull.Value) m_blnAktif = (bool)rd["Aktif"];
                if (rd["Rapor"] != DBNull.Value) m_blnRapor = (bool)rd["Rapor"];
            }
            else sMsg = "Data.NotFound";

            rd.Close();
            rd.Dispose();
            return new pumaSistem.ResultInfo(true, sMsg, null);
        }
        /// <summary>
        /// Kod is the lookup key: if no row has this Kod a row is inserted, and otherwise the first
        /// row found is updated. ID is never assigned here, so an update keeps the row's stored ID.
        /// </summary>
        public pumaSistem.ResultInfo Save(SqlConnection scn, SqlTransaction trn)
        {
            string sMsg = "";
            bool bFlag = false;

            string sCmd = "select * from MaliyetGurup where Kod=@Kod";
            SqlDataAdapter da = new SqlDataAdapter(sCmd, scn);
            da.SelectCommand.Parameters.AddWithValue("@Kod", m_strKod.ToString());
            SqlCommandBuilder bld = new SqlCommandBuilder(da);
            da.SelectCommand.Transaction = trn;

            DataTable table = new DataTable();
            DataRow row;

            try
            {
                da.Fill(table);
            }
            catch (SqlException ex)
            {
                table.Dispose();
                bld.Dispose();
                da.Dispose();
                return new pumaSistem.ResultInfo(false, "DB.SqlSelect", ex);
            }

            if (table.Rows.Count <= 0)
            {
                sMsg = "DB.SqlInsert";
                da.InsertCommand = bld.GetInsertCommand();
                da.InsertCommand.Transaction = trn;

                row = table.NewRow();
            }
            else
            {
                sMsg = "DB.SqlUpdate";
                bFlag = true;
                da.UpdateCommand = bld.GetUpdateCommand();
                da.UpdateCommand.Transaction = trn;

                row = table.Rows[0];
            }

            row["Kod"] = m_strKod;
            row["Isim"] = m_strIsim;
            row["Aktif"] = m_blnAktif;
            row["Rapor"] = m_blnRapor;

            // Only the new row is added; an existing row is already in the table, and the
            // assignments above mark it modified, which drives the update.
            if (!bFlag) table.Rows.Add(row);

            try
            {
                da.Update(table);
                table.AcceptChanges();
            }
            catch (SqlException ex)
            {
                table.Dispose();
                bld.Dispose();
                da.Dispose();
                return new pumaSistem.ResultInfo(false, sMsg, ex);
            }

            table.Dispose();
            bld.Dispose();
            da.Dispose();

            return new pumaSistem.ResultInfo(true, sMsg, null);
        }
        /// <summary>
        /// Checks three tables in turn and stops at the first one that references this ID. The
        /// result is 0 when no table does, 1 when one does, and -1 when any query throws any
        /// exception. Example: with no StokKarti row but a MaliyetDagilim row whose GurupID equals
        /// ID, the total goes 0 then 1 and returns without querying MaliyetSonuc.
        /// </summary>
        public long InUse(SqlConnection scn, SqlTransaction trn)
        {
            long lngInUse = 0;
            SqlCommand cmd = new SqlCommand();

            cmd.CommandType = CommandType.Text;
            cmd.Connection = scn;
            cmd.Transaction = trn;

            try
            {
                // Each query yields 1 or 0 through if exists, and the method returns as soon as
                // the total is above zero, so lngInUse never exceeds 1.
                cmd.CommandText = "if exists (select top 1 * from StokKarti where MaliyetGurupID=" + m_lngID.ToString() + ") select 1 else select 0;";
                lngInUse = lngInUse + Convert.ToInt64(cmd.ExecuteScalar());
                if (lngInUse > 0) { cmd.Dispose(); return lngInUse; }

                cmd.CommandText = "if exists (select top 1 * from MaliyetDagilim where GurupID=" + m_lngID.ToString() + ") select 1 else select 0;";
                lngInUse = lngInUse + Convert.ToInt64(cmd.ExecuteScalar());
                if (lngInUse > 0) { cmd.Dispose(); return lngInUse; }

                cmd.CommandText = "if exists (select top 1 * from MaliyetSonuc where MaliyetGurupID=" + m_lngID.ToString() + ") select 1 else select 0;";
                lngInUse = lngInUse + Convert.ToInt64(cmd.ExecuteScalar());
                if (lngInUse > 0) { cmd.Dispose(); return lngInUse; }
            }
            catch
            {
                cmd.Dispose();
                return -1;
            }

            cmd.Dispose();

            return lngInUse;
        }
        /// <summary>
        /// Removes rows by Kod alone, regardless of ID, and does not call InUse. On success the
        /// message is the affected row count, "0" when no row had this Kod.
        /// </summary>
        public pumaSistem.ResultInfo Delete(
            SqlConnection scn,
            SqlTransaction trn)
        {
            int iRes = 0;

            string sCmd = "delete from MaliyetGurup where Kod=@Kod";
            SqlCommand cmd = new SqlCommand(sCmd, scn, trn);
            cmd.Parameters.AddWithValue("@Kod", m_strKod.ToString());

            try
            {
                iRes = cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                cmd.Dispose();
                return new pumaSistem.ResultInfo(false, "DB.SqlDelete", ex);
            }

            cmd.Dispose();

            return new pumaSistem.ResultInfo(true, iRes.ToString(), null);
        }
    }
    /// <summary>
    /// Load clears the list first, so each call replaces the previous contents.
    /// </summary>
    public class MaliyetGurupList : List<MaliyetGurup>
    {
        public void Init() { this.Clear(); }

        /// <summary>
        /// SqlWhere and SqlOrder are inserted as SQL text, and an empty string omits that clause.
        /// On success the message is the row count as text.
        /// </summary>
        public pumaSistem.ResultInfo Load(
            SqlConnection scn,
            SqlTransaction trn,
            string SqlWhere,
            string SqlOrder)
        {
            Init();

            string sCmd = "select * from MaliyetGurup";
            if (SqlWhere != "") sCmd = sCmd + " where " + SqlWhere;
            if (SqlOrder != "") sCmd = sCmd + " order by " + SqlOrder;
            sCmd += ";";

            DataTable table = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(sCmd, scn);
            da.SelectCommand.Transaction = trn;
            try
            {
                da.Fill(table);
            }
            catch (SqlException ex)
            {
                table.Dispose();
                da.Dispose();
                return new pumaSistem.ResultInfo(false, "DB.SqlSelect", ex);
            }
            da.Dispose();

            string sMsg = table.Rows.Count.ToString();
            MaliyetGurup obj;

            foreach (DataRow rw in table.Rows)
            {
                // ID and Kod are cast without a NULL check, so a NULL in either one throws. Isim,
                // Aktif and Rapor keep their empty or false defaults when NULL.
                obj = new MaliyetGurup(
                    (long)rw["ID"],
                    (string)rw["Kod"]);
                if (rw["Isim"] != DBNull.Value) obj.Isim = (string)rw["Isim"];
                if (rw["Aktif"] != DBNull.Value) obj.Aktif = (bool)rw["Aktif"];
                if (rw["Rapor"] != DBNull.Value) obj.Rapor = (bool)rw["Rapor"];
                Add(obj);
            }

            table.Dispose();

            return new pumaSistem.ResultInfo(true, sMsg, null);
        }
        /// <summary>
        /// Returns the position of the first entry whose Kod is an ordinal, case-sensitive match,
        /// or -1 when none matches.
        /// </summary>
        public int IndexOf(
            string Kod)
        {
            bool bFlag;

            foreach (MaliyetGurup o in this)
            {
                bFlag = true;
                if (o.Kod != Kod) bFlag = false;

                if (bFlag) return IndexOf(o);
            }

            return -1;
        }
        /// <summary>
        /// Returns null when no entry has this Kod, instead of throwing as the integer indexer does
        /// for an index that is out of range.
        /// </summary>
        public virtual MaliyetGurup this[
            string Kod]
        {
            get
            {
                int i = IndexOf(Kod);
                if (i < 0) return null; else return this[i];
            }
        }
    }
}
