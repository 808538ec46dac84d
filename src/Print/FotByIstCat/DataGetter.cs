/*
 * Builds the report rows from the accounts globally selected in the account list. For every
 * selected account it walks each combine and reads that combine's position type, category and name
 * once. It then turns each row's sum entries for the system month into a PersonData with a nested
 * SummInfo, which ExcelHelper later sorts and groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Core.Reporting;
using TelnoVik.KZ.User.Helpers;

namespace TelnoVik.KZ.User.Print.FotByIstCat
{
    class DataGetter
    {
        /// <summary>
        /// One row per nonzero entry of the system month, for each combine of each globally selected
        /// account.
        /// </summary>
        public static void CollectData(List<PersonData> reportData, ManagersCommon managersCommon)
        {
            var options = managersCommon.Options;
            var lsList = managersCommon.LsList;
            var scriptHelper = new ScriptHelper(managersCommon.ScriptService);

            // Only the accounts that WithReadAccess returns and that are marked GlobalSelected are
            // read, and ToList fixes this selection before any account is opened.
            foreach (var elem in lsList.WithReadAccess().Where(p => p.GlobalSelected).ToList())
            {
                // Each account is read with LSReadFlags.Full and disposed after all of its
                // combines are processed.
                using (var ls = lsList.ReadLS(elem.Id, LSReadFlags.Full))
                {
                    // Each key of IspDoljnList is a combine code. The same code picks the Kch card
                    // and, through FiltrCombine, the rows whose IspDoljn equals it, so a row's
                    // sums are reported with that combine's position data.
                    foreach (var iDolgn in ls.IspDoljnList)
                    {
                        var combine = iDolgn.Key;
                        var kch = ls.Kch(combine);
                        // IsExtSovm is true only when the VidDolgn value, looked up through its
                        // pseudo-name, equals the fixed phrase, ignoring case under the invariant
                        // culture.
                        var isExtSovm = String.Compare(kch.GetValue(options.KchNumFromPseudo("VidDolgn")).Value, "Внешнее совместительство",
                                                       StringComparison.InvariantCultureIgnoreCase) == 0;
                        var dolgnCat = kch.GetValue(options.KchNumFromPseudo("DolgnCat")).Value;
                        // The position name comes from a script run through ScriptHelper with
                        // combine bound by name. Trailing whitespace is trimmed, and the name is
                        // computed once per combine, not once per row.
                        var dolgnName = scriptHelper.Evaluate<string>("char s[256];" +
                                                                      "GetKchDoljn(s, 256, KDateFromInt_LastDay(mtek), combine);" +
                                                                      "return OemToAnsi(s);", "combine", combine).TrimEnd();
                        foreach (var row in ls.RowNUList.FiltrCombine(combine))
                            foreach (var sumElem in row.SumVect)
                            {
                                // Entries whose mv differs from SystemMonth are skipped. No
                                // nonzero double is smaller in magnitude than double.Epsilon, so
                                // the second test skips only sums that are exactly zero; 0.001 is
                                // kept.
                                if (sumElem.mv != options.SystemMonth || Math.Abs(sumElem.Sum) < double.Epsilon)
                                    continue;
                                // Fio is always taken from Kch(0), whatever the combine, while the
                                // position name, category and flag come from the combine's own
                                // card.
                                reportData.Add(new PersonData
                                {
                                    Tn = ls.Tn,
                                    Fio = ls.Kch(0).GetFIO(),
                                    IsExtSovm = isExtSovm,
                                    DolgnName = dolgnName,
                                    DolgnCat = dolgnCat,
                                    SummInfo = new SummInfo
                                    {
                                        IstCode = row.Src,
                                        SubjCode = row.Subject,
                                        M = sumElem.m,
                                        Mv = sumElem.mv,
                                        NuCode = row.IntCode,
                                        Summ = sumElem.Sum,
                                        Rv = sumElem.rv
                                    }
                                });
                            }
                    }
                }
            }
        }
    }
}
