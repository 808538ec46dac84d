using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Core.Base;

namespace TelnoVik.KZ.User.Helpers
{
    public static class RowNuListHelper
    {
        /// <summary>
        /// Проверка строки начислений по доп. коду на действительную дату присуждения в месяце начислений
        /// </summary>
        /// <param name="rows">Проверяемая строка начислений</param>
        /// <param name="month">Месяц проверки</param>
        /// <returns>Действительность строки присуждения</returns>
        public static IEnumerable<IRowNU> ValidIn(this IRowNUList rows,int month)
        {
            // A row needs a valid end date in or after the month. A start date is optional, and if
            // valid it must be in or before the month. For example, a row ending in March and
            // starting in January is valid for February, while a row with no valid end date is
            // never valid.
            return rows.Where(r => DateTimeHelpers.IsValid(r.DateEnd) && DateTimeHelpers.ToAbsMonth(r.DateEnd) >= month &&
                                   (!DateTimeHelpers.IsValid(r.DateBeg) || DateTimeHelpers.ToAbsMonth(r.DateBeg) <= month));
        }
            
        /// <summary>
        /// Проверка строки начислений по доп. коду на действительную дату присуждения на дату
        /// </summary>
        /// <param name="rows">Проверяемая строка начислений</param>
        /// <param name="date">Дата проверки</param>
        /// <returns>Действительность строки присуждения</returns>
        public static IEnumerable<IRowNU> ValidOn(this IRowNUList rows, DateTime date)
        {
            // Same rule as ValidIn, compared on the full date instead of the absolute month; both
            // ends are inclusive.
            return rows.Where(r => DateTimeHelpers.IsValid(r.DateEnd) && r.DateEnd >= date &&
                                   (!DateTimeHelpers.IsValid(r.DateBeg) || r.DateBeg <= date));
        }

        /// <summary>
        /// Фильтрация списка строк начислений доп. кодов по признаку приписной строки
        /// </summary>
        /// <param name="rows">Список строк</param>
        /// <param name="combine">Код приписной строки (0,1,3), если его нет тогда строка основа, если есть то строка приписанная</param>
        /// <returns>Отфильтрованый список строк</returns>
        public static IEnumerable<IRowNU> FiltrCombine(this IEnumerable<IRowNU> rows, int combine)
        {
            // Keeps only rows whose IspDoljn equals combine exactly.
            return rows.Where(r => r.IspDoljn == combine);
        }
    }
}
