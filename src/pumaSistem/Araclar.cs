using System;
using System.Data.SqlClient;

namespace pumaSistem
{
    public class Araclar
    {
        #region Public Methods

        // Tarih, SistemKilit tablosundaki bir kilit tarihine esit ya da ondan onceyse donem kilitlidir
        public static bool SistemKilitKontrol(SqlConnection scn, SqlTransaction trn, DateTime Tarih)
        {
            long lngKilit = 0;

            string sql = "select count(*) from SistemKilit where KilitTarihi>=@Tarih";
            SqlCommand cmd = new SqlCommand(sql, scn, trn);
            cmd.Parameters.AddWithValue("@Tarih", Tarih);

            try
            {
                lngKilit = Convert.ToInt64(cmd.ExecuteScalar());
            }
            catch (SqlException)
            {
                // Kilit okunamazsa donem kilitli sayilir
                cmd.Dispose();
                return true;
            }
            cmd.Dispose();

            return lngKilit > 0;
        }

        #endregion Public Methods
    }
}
