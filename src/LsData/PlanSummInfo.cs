using System;

namespace TelnoVik.KZ.User.LsData
{
    /// <summary>
    /// Класс для представления инф. о данных по выплатам
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    [System.Runtime.InteropServices.Guid("FD41BD27-7BEA-498E-9181-433DE2C307F1")]
    public class PlanSummInfo : ICloneable
    {
        /// <summary>
        /// Маркер физ. лица
        /// </summary>
        public int FLCode { get; set; }

        /// <summary>
        /// Код ЗП
        /// </summary>
        public int DolgCode { get; set; }

        /// <summary>
        /// Наименование должности
        /// </summary>
        public string DolgName { get; set; }

        /// <summary>
        /// ФИО
        /// </summary>
        public string Fio { get; set; }

        /// <summary>
        /// СНИЛС
        /// </summary>
        public string Snils { get; set; }

        /// <summary>
        /// сумма выплаты в месяц
        /// </summary>
        public double Summ { get; set; }

        /// <summary>
        /// сумма выплаты без вычета НДФЛ в месяц
        /// </summary>
        public double Bz { get; set; }

        /// <summary>
        /// Код вида начисления
        /// </summary>
        public int NuCode { get; set; }

        /// <summary>
        /// Наименование вида начисления
        /// </summary>
        public string NuName { get; set; }

        /// <summary>
        /// Copies only the person and position fields (FLCode, DolgCode, DolgName, Fio). Snils,
        /// Summ, Bz, NuCode and NuName start at their defaults, so the copy works as a blank row
        /// for the same position.
        /// </summary>
        public object Clone()
        {
            return new PlanSummInfo
            {
                FLCode = FLCode,
                DolgCode = DolgCode,
                DolgName = DolgName,
                Fio = Fio
            };
        }
    }
}
