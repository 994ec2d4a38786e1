using System.Drawing;
using System.Windows.Forms;

namespace elnoTo.Common
{
    /// <summary>Asks for the account the service runs as: user name and password, OK or Cancel.</summary>
    public class ServiceCredentialsForm : Form
    {
        private readonly TextBox usernameBox = new TextBox();
        private readonly TextBox passwordBox = new TextBox();

        public ServiceCredentialsForm()
        {
            Text = ConfigurationStatic.MessageBoxTitle + " service account";
            // A fixed-size dialog without maximise or minimise, so the absolute positions below
            // stay in place.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 120);

            Label usernameLabel = new Label { Text = "User name:", Location = new Point(12, 15), AutoSize = true };
            usernameBox.Location = new Point(100, 12);
            usernameBox.Width = 205;
            Label passwordLabel = new Label { Text = "Password:", Location = new Point(12, 47), AutoSize = true };
            passwordBox.Location = new Point(100, 44);
            passwordBox.Width = 205;
            // The password is masked as typed.
            passwordBox.UseSystemPasswordChar = true;

            // A button's DialogResult closes the form with that result, so ShowDialog returns OK
            // or Cancel. AcceptButton and CancelButton make Enter and Esc do the same.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(149, 82) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(230, 82) };
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.AddRange(new Control[] { usernameLabel, usernameBox, passwordLabel, passwordBox, ok, cancel });
        }

        public string Username
        {
            // The text as typed, untrimmed and possibly empty.
            get { return usernameBox.Text; }
        }

        public string Password
        {
            get { return passwordBox.Text; }
        }
    }
}
