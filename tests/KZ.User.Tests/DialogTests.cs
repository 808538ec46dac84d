/*
 * Tests methods that open modal windows. WithWindow starts a Windows Forms timer before the call;
 * a modal dialog pumps messages, so the ticks run inside the call, find the dialog and let the
 * test read or drive it. The timer then closes the dialog so the call can return.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TelnoVik.KZ.Core.MyFormulator;
using TelnoVik.KZ.Core.Reporting;
using Xunit;

namespace KZ.User.Tests
{
    /// <summary>Dialogs under Xvfb: each test handles and closes its own window.</summary>
    public class DialogTests
    {
        /// <summary>Runs the call; the first window it opens is handed to the handler and then closed unless the handler closed it.</summary>
        static T WithWindow<T>(Func<T> call, Action<Form> handler)
        {
            // The timer polls every 300 ms and stops at the first visible form, so the handler
            // runs once.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                timer.Stop();
                handler(form);
                // Closing a window the handler left open ends the modal loop; finally disposes the
                // timer even if no window appeared.
                if (form.Visible) form.Close();
            };
            timer.Start();
            try { return call(); }
            finally { timer.Dispose(); }
        }

        /// <summary>
        /// Joins the text of a control and all its descendants with "|", so a test can find a
        /// message anywhere in the window.
        /// </summary>
        static string Texts(Control control)
        {
            return control.Text + "|" + string.Join("|", control.Controls.Cast<Control>().Select(Texts));
        }

        [Fact]
        public void TestNetUserShowsTheMessage()
        {
            using (var h = new Host())
            {
                string shown = null;
                Assert.Equal(1, WithWindow(() => h.User.TestNetUser("Проверка"), f => shown = Texts(f)));
                Assert.Contains("Проверка", shown);
            }
        }

        [Fact]
        public void TestTableShowsTheFioInWindowsText()
        {
            using (var h = new Host())
            {
                var table = new PrnTable();
                table.Add("FIO", ScriptService.ToDos("Иванов И.И."));
                string shown = null;
                // The shown text is read by reflection from the window's private field
                // msgbox_text.
                WithWindow(() => { h.User.TestTable(table); return 0; },
                    f => shown = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                Assert.Equal("Иванов И.И.", shown);
            }
        }

        [Fact]
        public void GetFileNameGivesTheChosenPathOrNothing()
        {
            using (var h = new Host())
            {
                var file = h.Path_("lsdata.dbf");
                // An empty file is created so the dialog has an existing file to pick.
                File.WriteAllText(file, "");
                // Closing the dialog without choosing gives an empty string.
                Assert.Equal("", WithWindow(() => h.User.GetFileName(h.Dir, "DBF|*.dbf"), f => f.Close()));
                var chosen = WithWindow(() => h.User.GetFileName(h.Dir, "DBF|*.dbf"), f =>
                {
                    var all = Controls(f).ToList();
                    // The file name box is the unnamed editable combo; the Open button is matched
                    // with its "&" mnemonic removed.
                    all.OfType<ComboBox>().First(c => c.Name == "" && c.DropDownStyle == ComboBoxStyle.DropDown).Text = "lsdata.dbf";
                    all.OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
                });
                Assert.Equal(file, chosen);
            }
        }

        /// <summary>
        /// Flattens the control tree depth first, each control before its children.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Controls(Control c)
        {
            return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Controls));
        }
    }
}
