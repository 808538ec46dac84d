/*
 * Adds a string extension that gets an int by passing the value through GetDigits and then Atoi.
 */
using TelnoVik.KZ.Core;
using TelnoVik.KZ.COM.Bank.Common.Helpers;

namespace TelnoVik.KZ.User
{
    public static class StringHelper
    {
        public static int MyToInt(this string value)
        {
            return value.GetDigits().Atoi();
        }
    }
}
