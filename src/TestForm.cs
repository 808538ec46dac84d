/*
 * Shows a small form whose label displays the message passed in.
 */
using System.Windows.Forms;

namespace TelnoVik.KZ.User
{
    public partial class TestForm : Form
    {
        public TestForm(string message)
        {
            InitializeComponent();
            label1.Text = message;
        }
    }
}
