/*
 * A fixed-size dialog, centred on screen, that masks typed characters with '*'. Enter and Escape
 * press OK and Cancel through AcceptButton and CancelButton, and both properties read or write the
 * controls directly, so they hold live values.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PRsetup
{
    /// <summary>
    /// Chiede la password: InfoText è il testo mostrato sopra la casella, Password quanto scritto.
    /// OK chiude con DialogResult.OK, Cancel con DialogResult.Cancel.
    /// </summary>
    public class FPassword : Form
    {
        private Label lblInfo;
        private TextBox txtPassword;
        private Button btnOK;
        private Button btnAnnulla;

        public FPassword()
        {
            InitializeComponent();
        }

        public string InfoText
        {
            get { return lblInfo.Text; }
            set { lblInfo.Text = value; }
        }

        public string Password
        {
            get { return txtPassword.Text; }
        }

        private void InitializeComponent()
        {
            lblInfo = new Label();
            txtPassword = new TextBox();
            btnOK = new Button();
            btnAnnulla = new Button();

            lblInfo.Location = new Point(12, 9);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new Size(296, 44);

            txtPassword.Location = new Point(12, 58);
            txtPassword.Name = "txtPassword";
            txtPassword.PasswordChar = '*';
            txtPassword.Size = new Size(296, 20);

            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(152, 90);
            btnOK.Name = "btnOK";
            btnOK.Text = "OK";

            btnAnnulla.DialogResult = DialogResult.Cancel;
            btnAnnulla.Location = new Point(233, 90);
            btnAnnulla.Name = "btnAnnulla";
            btnAnnulla.Text = "Cancel";

            AcceptButton = btnOK;
            CancelButton = btnAnnulla;
            ClientSize = new Size(320, 125);
            Controls.AddRange(new Control[] { lblInfo, txtPassword, btnOK, btnAnnulla });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FPassword";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Password";
        }
    }
}
