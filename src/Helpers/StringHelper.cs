/*
 * MyToInt converts with Atoi after GetDigits. GetKchNum only forwards the pseudo name to
 * options.KchNumFromPseudo.
 */
using TelnoVik.KZ.COM.Bank.Common.Helpers;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;

namespace TelnoVik.KZ.User.Helpers
{
    public static class StringHelper
    {
        public static int MyToInt(this string value)
        {
            return value.GetDigits().Atoi();
        }

        public static KchNum GetKchNum(this string pseudo, IOptions options)
        {
            return options.KchNumFromPseudo(pseudo);
        }
    }
}
