/*
 * Checks UserClass's setup calls against the copied kz.xml: creating, naming and coding
 * departments and accounts, with results read back from the saved XML. It also checks the
 * organisation INN and the conversion of text to and from a DOS form.
 */
using System;
using System.Linq;
using TelnoVik.KZ.User;
using Xunit;

namespace KZ.User.Tests
{
    public class SetupTests
    {
        [Fact]
        public void DepartmentsAreCreatedNamedAndCodedInTheState()
        {
            using (var h = new Host())
            {
                Assert.True(h.User.Department_Create(5, "Склад"));
                // Creating an existing code returns false rather than throwing.
                Assert.False(h.User.Department_Create(5, "Склад"));
                Assert.True(h.User.Department_Exists(5));
                Assert.Equal("Склад", h.User.Department_GetName(5));
                // An unknown code gives an empty name.
                Assert.Equal("", h.User.Department_GetName(77));
                h.User.Department_SetName(5, "Склад готовой продукции");
                h.User.Department_SetExternCode(5, "05");
                // The setters are expected to reach kz.xml at once, with extKod holding the
                // external code.
                var saved = h.SavedState.Elements("department").Single(e => (string)e.Attribute("code") == "5");
                Assert.Equal("Склад готовой продукции", (string)saved.Attribute("name"));
                Assert.Equal("05", (string)saved.Attribute("extKod"));
            }
        }

        [Fact]
        public void OrgInnIsTrimmed()
        {
            using (var h = new Host())
                Assert.Equal("7701234567", h.User.GetOrgInn());
        }

        [Fact]
        public void AccountIsCreatedOnceInAKnownDepartment()
        {
            using (var h = new Host())
            {
                // Account 10 is in the copied kz.xml; account 40 is not.
                Assert.True(h.User.LsExist(10));
                Assert.False(h.User.LsExist(40));
                Assert.True(h.User.CreateLs(40, 2));
                var card = h.SavedState.Elements("ls").Last().Element("kch");
                // The new card holds the account number, then the department code.
                Assert.Equal(new[] { "40", "2" }, card.Elements("f").Select(f => f.Value).ToArray());
                Assert.True(h.User.LsExist(40));
                Assert.False(h.User.CreateLs(40, 2));
                // Department 9 is unknown, so creation returns false, while account 0 throws
                // instead.
                Assert.False(h.User.CreateLs(41, 9));
                Assert.Throws<ArgumentException>(() => h.User.CreateLs(0, 2));
            }
        }

        [Fact]
        public void DosTextRoundTrips()
        {
            var dos = UserClass.DOS("Привет");
            // DOS returns a string whose Windows-1251 bytes must equal this table, and DosToWin
            // reverses it.
            Assert.Equal(new byte[] { 0x8F, 0xE0, 0xA8, 0xA2, 0xA5, 0xE2 }, System.Text.Encoding.GetEncoding(1251).GetBytes(dos));
            Assert.Equal("Привет", UserClass.DosToWin(dos));
        }
    }
}
