/*
 * Holds one person's total for comparison; Key is the Snils, or an empty string when Snils is
 * null.
 */
namespace TelnoVik.KZ.User.CompareSumms.AvansCompare
{
    public class SummAvansInfo
    {
        public int FLCode { get; set; }
        public string Fio { get; set; }
        public string Snils { get; set; }
        public double Summ { get; set; }
        public string Key => Snils ?? "";
    }
}
