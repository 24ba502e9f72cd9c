/*
 * Maps rows of the MaliyetDagilim table to objects that carry a Yuzde value, with each row
 * identified by six columns: MaliyetTip, NesneTip, NesneID, DonemYil, DonemAy and GurupID. A
 * single object reads its row through Load, which the loading constructor calls. Save updates the
 * matching row or inserts a new one, and Delete removes rows with the same key. All three run on
 * the caller's connection and transaction. MaliyetDagilimList fills itself from a filtered,
 * ordered select and finds entries by the same six-part key. A SqlException is returned as a false
 * pumaSistem.ResultInfo rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace pumaMaliyet
{
    public class MaliyetDagilim
    {
        /// <summary>
        /// The six key fields have getters only, so outside code changes a key only through a
        /// constructor or Load; Yuzde is the one settable value.
        /// </summary>
        string m_strMaliyetTip;
        string m_strNesneTip;
        long m_lngNesneID;
        int m_intDonemYil;
        int m_intDonemAy;
        long m_lngGurupID;
        double m_dblYuzde;

        public string MaliyetTip { get { return m_strMaliyetTip; } }
        public string NesneTip { get { return m_strNesneTip; } }
        public long NesneID { get { return m_lngNesneID; } }
        public int DonemYil { get { return m_intDonemYil; } }
        public int DonemAy { get { return m_intDonemAy; } }
        public long GurupID { get { return m_lngGurupID;} }
        public double Yuzde { get { return m_dblYuzde; } set { m_dblYuzde = value; } }

        /// <summary>
        /// Every constructor calls this first, so any field not assigned afterwards holds an empty
        /// string or zero.
        /// </summary>
        void Init()
        {
            m_strMaliyetTip = "";
            m_strNesneTip = "";
            m_lngNesneID = 0;
            m_intDonemYil = 0;
            m_intDonemAy = 0;
            m_lngGurupID = 0;
            m_dblYuzde = 0;
        }
        public MaliyetDagilim() { Init(); }
        public MaliyetDagilim(
            string MaliyetTip,
            string NesneTip,
            long NesneID,
            int DonemYil,
            int DonemAy,
            long GurupID)
        {
            Init();
            m_strMaliyetTip = MaliyetTip;
            m_strNesneTip = NesneTip;
            m_lngNesneID = NesneID;
            m_intDonemYil = DonemYil;
            m_intDonemAy = DonemAy;
            m_lngGurupID = GurupID;
        }
        /// <summary>
        /// Sets the key and then loads the matching row, so Yuzde comes from the database when a
        /// row is found. Load's ResultInfo is not kept, and when no row matches Yuzde stays 0.
        /// </summary>
        public MaliyetDagilim(
            SqlConnection scn,
            SqlTransaction trn,
            string MaliyetTip,
            string NesneTip,
            long NesneID,
            int DonemYil,
            int DonemAy,
            long GurupID)
        {
            Init();
            m_strMaliyetTip = MaliyetTip;
            m_strNesneTip = NesneTip;
            m_lngNesneID = NesneID;
            m_intDonemYil = DonemYil;
            m_intDonemAy = DonemAy;
            m_lngGurupID = GurupID;
            // The string key parts are wrapped in single quotes with inner quotes doubled, so a
            // value a'b becomes 'a''b' in the filter; the numeric parts are written as plain
            // digits.
            Load(scn, trn, "MaliyetTip='" + m_strMaliyetTip.ToString().Replace("'", "''") + "' and NesneTip='" + m_strNesneTip.ToString().Replace("'", "''") + "' and NesneID=" + m_lngNesneID.ToString() + " and DonemYil=" + m_intDonemYil.ToString() + " and DonemAy=" + m_intDonemAy.ToString() + " and GurupID=" + m_lngGurupID.ToString());
        }
        /// <summary>
        /// Runs select * with the caller's filter, and an empty SqlWhere selects the whole table.
        /// Only the first returned row is copied into the fields, and a NULL column leaves the
        /// current value untouched. The result is true with Data.Found or Data.NotFound; only a
        /// SqlException from ExecuteReader gives false with DB.SqlSelect.
        /// </summary>
        public pumaSistem.ResultInfo Load(SqlConnection scn, SqlTransaction trn, string SqlWhere)
        {
            string sMsg = "";

            string sCmd = "select * from MaliyetDagilim";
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
                if (rd["MaliyetTip"] != DBNull.Value) m_strMaliyetTip = rd["MaliyetTip"].ToString();
                if (rd["NesneTip"] != DBNull.Value) m_strNesneTip = rd["NesneTip"].ToString();
                // These are unboxing casts, so the columns must arrive as bigint for long, int for
                // int and float for double; any other column type throws InvalidCastException
                // here, and that exception is not caught.
                if (rd["NesneID"] != DBNull.Value) m_lngNesneID = (long)rd["NesneID"];
                if (rd["DonemYil"] != DBNull.Value) m_intDonemYil = (int)rd["DonemYil"];
                if (rd["DonemAy"] != DBNull.Value) m_intDonemAy = (int)rd["DonemAy"];
                if (rd["GurupID"] != DBNull.Value) m_lngGurupID = (long)rd["GurupID"];
                if (rd["Yuzde"] != DBNull.Value) m_dblYuzde = (double)rd["Yuzde"];
            }
            else sMsg = "Data.NotFound";

            // Closing the reader frees the connection for the next command; while a reader is
            // open, other commands on the same connection fail unless multiple active result sets
            // are enabled.
            rd.Close();
            rd.Dispose();
            return new pumaSistem.ResultInfo(true, sMsg, null);
        }
        /// <summary>
        /// Works as an upsert on the six-part key: when the select finds no row it inserts one, and
        /// otherwise it updates the first row found. SqlCommandBuilder derives the insert and
        /// update statements from the select, and GetUpdateCommand needs that select to return a
        /// primary key or unique column.
        /// </summary>
        public pumaSistem.ResultInfo Save(SqlConnection scn, SqlTransaction trn)
        {
            string sMsg = "";
            bool bFlag = false;

            // The two string key parts are passed as parameters, while the numeric ones are
            // written into the text as digits.
            string sCmd = "select * from MaliyetDagilim where MaliyetTip=@MaliyetTip and NesneTip=@NesneTip and NesneID=" + m_lngNesneID.ToString() + " and DonemYil=" + m_intDonemYil.ToString() + " and DonemAy=" + m_intDonemAy.ToString() + " and GurupID=" + m_lngGurupID.ToString();
            SqlDataAdapter da = new SqlDataAdapter(sCmd, scn);
            da.SelectCommand.Parameters.AddWithValue("@MaliyetTip", m_strMaliyetTip.ToString());
            da.SelectCommand.Parameters.AddWithValue("@NesneTip", m_strNesneTip.ToString());
            SqlCommandBuilder bld = new SqlCommandBuilder(da);
            // The select must be given trn before Fill, because a command on a connection with a
            // pending local transaction fails without it. The same holds for the generated insert
            // and update commands, which are given trn below.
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

            // Every column is written, the key included. On an update the key values are rewritten
            // unchanged; on an insert they fill the new row.
            row["MaliyetTip"] = m_strMaliyetTip;
            row["NesneTip"] = m_strNesneTip;
            row["NesneID"] = m_lngNesneID;
            row["DonemYil"] = m_intDonemYil;
            row["DonemAy"] = m_intDonemAy;
            row["GurupID"] = m_lngGurupID;
            row["Yuzde"] = m_dblYuzde;

            // Only a new row is added. An existing row is already in the table and is marked
            // modified by the assignments above, which makes Update issue an update instead of an
            // insert.
            if (!bFlag) table.Rows.Add(row);

            try
            {
                // On failure, sMsg still names the branch that was chosen, so the error reports
                // DB.SqlInsert or DB.SqlUpdate.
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
        public long InUse(SqlConnection scn, SqlTransaction trn)
        {
            return 0;
        }
        /// <summary>
        /// Deletes every row that matches the six key fields. On success the message is the
        /// affected row count, for example "1" when the row existed and "0" when it did not.
        /// </summary>
        public pumaSistem.ResultInfo Delete(
            SqlConnection scn,
            SqlTransaction trn)
        {
            int iRes = 0;

            string sCmd = "delete from MaliyetDagilim where MaliyetTip=@MaliyetTip and NesneTip=@NesneTip and NesneID=" + m_lngNesneID.ToString() + " and DonemYil=" + m_intDonemYil.ToString() + " and DonemAy=" + m_intDonemAy.ToString() + " and GurupID=" + m_lngGurupID.ToString();
            SqlCommand cmd = new SqlCommand(sCmd, scn, trn);
            cmd.Parameters.AddWithValue("@MaliyetTip", m_strMaliyetTip.ToString());
            cmd.Parameters.AddWithValue("@NesneTip", m_strNesneTip.ToString());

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
    /// Load clears the list before filling it, so each call replaces the contents instead of
    /// appending to them.
    /// </summary>
    public class MaliyetDagilimList : List<MaliyetDagilim>
    {
        public void Init() { this.Clear(); }

        /// <summary>
        /// SqlWhere and SqlOrder are inserted as SQL text after where and order by, and an empty
        /// string drops that clause. On success the message is the row count, for example "3" for
        /// three rows.
        /// </summary>
        public pumaSistem.ResultInfo Load(
            SqlConnection scn,
            SqlTransaction trn,
            string SqlWhere,
            string SqlOrder)
        {
            Init();

            string sCmd = "select * from MaliyetDagilim";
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
            MaliyetDagilim obj;

            foreach (DataRow rw in table.Rows)
            {
                // The key columns are cast without a NULL check, so a NULL in any of them throws
                // InvalidCastException. Only Yuzde is optional, and it stays 0 when NULL.
                obj = new MaliyetDagilim(
                    (string)rw["MaliyetTip"],
                    (string)rw["NesneTip"],
                    (long)rw["NesneID"],
                    (int)rw["DonemYil"],
                    (int)rw["DonemAy"],
                    (long)rw["GurupID"]);
                if (rw["Yuzde"] != DBNull.Value) obj.Yuzde = (double)rw["Yuzde"];
                Add(obj);
            }

            table.Dispose();

            return new pumaSistem.ResultInfo(true, sMsg, null);
        }
        /// <summary>
        /// Scans the list in order, compares all six key parts, and returns the position of the
        /// first match or -1. The string comparisons are ordinal, so a difference in letter case
        /// counts as a mismatch.
        /// </summary>
        public int IndexOf(
            string MaliyetTip,
            string NesneTip,
            long NesneID,
            int DonemYil,
            int DonemAy,
            long GurupID)
        {
            bool bFlag;

            foreach (MaliyetDagilim o in this)
            {
                bFlag = true;
                if (o.MaliyetTip != MaliyetTip) bFlag = false;
                if (o.NesneTip != NesneTip) bFlag = false;
                if (o.NesneID != NesneID) bFlag = false;
                if (o.DonemYil != DonemYil) bFlag = false;
                if (o.DonemAy != DonemAy) bFlag = false;
                if (o.GurupID != GurupID) bFlag = false;

                if (bFlag) return IndexOf(o);
            }

            return -1;
        }
        /// <summary>
        /// Returns null when no entry matches, whereas the integer indexer throws for an index that
        /// is out of range.
        /// </summary>
        public virtual MaliyetDagilim this[
            string MaliyetTip,
            string NesneTip,
            long NesneID,
            int DonemYil,
            int DonemAy,
            long GurupID]
        {
            get
            {
                int i = IndexOf(MaliyetTip, NesneTip, NesneID, DonemYil, DonemAy, GurupID);
                if (i < 0) return null; else return this[i];
            }
        }
    }
}
