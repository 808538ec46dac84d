using System.Xml.Serialization;
using TelnoVik.KZ.Core.Base;

namespace TelnoVik.KZ.User.Print.FotByIstCat
{
    /// <summary>
    /// Данные по сформированным выплатам по фотов
    /// </summary>
    public class PersonData
    {
        /// <summary>
        /// Табельный номер
        /// </summary>
        public int Tn { get; set; }

        /// <summary>
        /// ФИО сотрудника
        /// </summary>
        public string Fio { get; set; }

        /// <summary>
        /// Признак, что внешний совместитель
        /// </summary>
        public bool IsExtSovm { get; set; }
        /// <summary>
        /// Должность
        /// </summary>
        public string DolgnName { get; set; }

        /// <summary>
        /// Категория должности
        /// </summary>
        public string DolgnCat { get; set; }

        /// <summary>
        /// Информация по сформированным нач./удерж. с группировкой по коду источника
        /// </summary>
        public SummInfo SummInfo { get; set; }
    }

    /// <summary>
    /// Информация по сформированным нач./удерж. с группировкой по коду источника
    /// </summary>
    public class SummInfo
    {
        /// <summary>
        /// Код источника
        /// </summary>
        public int IstCode { get; set; }

        /// <summary>
        /// Код субьекта хоз. деятельности
        /// </summary>
        public int SubjCode { get; set; }

        /// <summary>
        /// M
        /// </summary>
        public int M { get; set; }

        /// <summary>
        /// Mv
        /// </summary>
        public int Mv { get; set; }

        /// <summary>
        /// Код начисления
        /// </summary>
        public int NuCode { get; set; }

        /// <summary>
        /// Сумма выплаты
        /// </summary>
        public double Summ { get; set; }

        /// <summary>
        /// Подлежащая обложению
        /// </summary>
        public double Rv { get; set; }
    }
}
