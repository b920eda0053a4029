/*
 * Builds and shows modal Windows Forms dialogs in code: an information window with a hidden key
 * entry, a password prompt checked against a code made from a byte array, and a plain message box
 * for device text. Each dialog keeps its controls and counters in a private struct field, so the
 * click handlers that run while ShowDialog is blocking can reach them. PasswordRequired fills the
 * password struct before its OK handler reads it. A correct entry is reported through the
 * PasswordOk event. In the information window, clicks on the code label step a counter that
 * reveals the key box, toggles the background color and can restart the application with the typed
 * key as arguments.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PRG007_V3.Properties;

namespace PRG007_V3.Gui
{
    class FormsFactory
    {

        /// <summary>
        /// Holds the password dialog's controls, the expected string and the count of wrong tries.
        /// It is a mutable struct used directly through the field _PsswrdBuilder, so calls like
        /// Reset change the field itself; copying it to a local first would leave the field
        /// untouched.
        /// </summary>
        private struct PasswordBuilder 
        { 
		    public TextBox PasswordBox1; 
		    public Form    PasswordForm;
		    public Panel   PasswordPanel;
		    /// <summary>
		    /// Number of wrong entries so far. It reaches at most 2, because the third wrong entry
		    /// closes the dialog instead of counting.
		    /// </summary>
		    public int     ErrorCnt;
		    /// <summary>
		    /// Expected text, compared with the box content by ordinal string equality in
		    /// ButtonPasswordOk_Click.
		    /// </summary>
		    public string  DevicePassword; 
		
		    /// <summary>
		    /// PasswordPanel is left as it was; PasswordRequired assigns a new panel right after
		    /// calling this.
		    /// </summary>
		    public void Reset()
		    {
			    PasswordBox1   = null;
			    PasswordForm   = null;
			    ErrorCnt       = 0;
                DevicePassword = "";
			}
	    }

        /// <summary>
        /// State of the information window, shared between ShowInfos and Label_Code_Click while the
        /// dialog is open.
        /// </summary>
        private struct InfosBuilder
        {
            public Form Form;
            public TextBox TextBox_DebugKey;
            /// <summary>
            /// Clicks on the code label. It is cleared only by the constructor and by the No
            /// answer, so it carries over from one ShowInfos call to the next on the same factory.
            /// </summary>
            public byte ClickCnt;

            public void Reset()
            {   ClickCnt = 0; }
        }

        /// <summary>
        /// Event data for PasswordOk; in this code it is only ever constructed with true.
        /// </summary>
        public class Passwordresult : EventArgs
        {
            private bool _PasswResult = false;

            public Passwordresult ( bool passResult)
            {_PasswResult = passResult;}

            public bool PasswordResult
            {
                get { return _PasswResult; }
            }
        }

        private  PasswordBuilder _PsswrdBuilder;
        private  InfosBuilder _InfosBuilder;

        /// <summary>
        /// Raised only from ButtonPasswordOk_Click after a matching entry; wrong entries and
        /// closing the window raise nothing.
        /// </summary>
        public event EventHandler<Passwordresult> PasswordOk;

        /// <summary>
        /// Red is the information window's starting background and grey is the alternate one;
        /// Label_Code_Click compares against these fields to decide which way to toggle.
        /// </summary>
        Color _ColorSYLANIX_red = Color.FromArgb(226,0,26);
        Color _ColorSYLANIX_grey = Color.FromArgb(177, 179, 180);

        /// <summary>
        /// Reset is called on the fields themselves. The struct defaults already give zero
        /// counters; this also sets DevicePassword to an empty string instead of null.
        /// </summary>
        public FormsFactory()
        {
            _PsswrdBuilder.Reset();
            _InfosBuilder.Reset();
        }

        /// <summary>
        /// Builds the information window, shows it modally, and disposes it once it closes, so the
        /// call blocks until the user closes the window. The infos text goes read-only into the
        /// rich text box, debugCode is appended to the label text, and title becomes the window
        /// caption.
        /// </summary>
        public void ShowInfos(string infos, string title, string debugCode)
        {
            System.Windows.Forms.Panel panel1 = new System.Windows.Forms.Panel();
            System.Windows.Forms.Button button1 = new System.Windows.Forms.Button();
            System.Windows.Forms.PictureBox pictureBox1 = new System.Windows.Forms.PictureBox();
            System.Windows.Forms.RichTextBox richTextBox1 = new System.Windows.Forms.RichTextBox();
            Label label1 = new System.Windows.Forms.Label();

            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).BeginInit();
            // Stored in _InfosBuilder rather than in locals, so that Label_Code_Click can change
            // the form color and read the key box while the dialog is open.
            _InfosBuilder.Form = new System.Windows.Forms.Form();
            _InfosBuilder.TextBox_DebugKey = new TextBox();

            // 
            // panel1
            // 
            panel1.Anchor = ((System.Windows.Forms.AnchorStyles.Top)
            | (System.Windows.Forms.AnchorStyles.Bottom)
            | (System.Windows.Forms.AnchorStyles.Left)
            | (System.Windows.Forms.AnchorStyles.Right));
            panel1.BackColor = System.Drawing.Color.WhiteSmoke;
            panel1.Controls.Add(pictureBox1);
            panel1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            panel1.Controls.Add(richTextBox1);
            panel1.Controls.Add(label1);
            panel1.Controls.Add(_InfosBuilder.TextBox_DebugKey);
            panel1.Location = new System.Drawing.Point(5, 0);
            panel1.Name = "panel_Infos";
            panel1.Size = new System.Drawing.Size(580, 320);
            panel1.TabIndex = 0;

            // 
            // button1
            // 
            button1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            button1.Location = new System.Drawing.Point(493, 307);
            button1.Name = "button_EndInfos";
            button1.Size = new System.Drawing.Size(75, 23);
            button1.TabIndex = 1;
            button1.Text = "OK";
            button1.UseVisualStyleBackColor = true;

            // 
            // pictureBox1
            // 
            pictureBox1.ErrorImage = null;
            pictureBox1.Image = Resources.Logo_SYLANIX_50x50;
            pictureBox1.Location = new System.Drawing.Point(10, 5);
            pictureBox1.Name = "pictureBox_InfoImg";
            pictureBox1.Size = new System.Drawing.Size(50, 50);
            pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 1;
            pictureBox1.TabStop = false;

            //
            //RichTextBox1
            //
            richTextBox1.BackColor = System.Drawing.Color.WhiteSmoke;
            richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            richTextBox1.Location = new System.Drawing.Point(65, 12);
            richTextBox1.Name = "richTextBox_Infos";
            richTextBox1.Size = new System.Drawing.Size(494, 235);
            richTextBox1.TabIndex = 2;
            richTextBox1.ReadOnly = true;
            richTextBox1.Text = infos;

            //
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(63, 245);
            label1.Name = "label_Code";
            label1.Size = new System.Drawing.Size(35, 13);
            label1.TabIndex = 3;
            label1.Text = "Code : " + debugCode;
            // Each click on the label goes to Label_Code_Click, which drives the hidden key
            // sequence.
            label1.Click += new EventHandler(Label_Code_Click);

            //
            //textBox DebugKey
            //
            _InfosBuilder.TextBox_DebugKey.BorderStyle = System.Windows.Forms.BorderStyle.None;
            _InfosBuilder.TextBox_DebugKey.Location = new System.Drawing.Point(150, 245);
            // At most 8 characters can be typed; this text later becomes the restart arguments.
            _InfosBuilder.TextBox_DebugKey.MaxLength = 8;
            _InfosBuilder.TextBox_DebugKey.Name = "textBox_DebugKey";
            _InfosBuilder.TextBox_DebugKey.Size = new System.Drawing.Size(50, 40);
            _InfosBuilder.TextBox_DebugKey.TabIndex = 4;
            // Hidden until the first click on the code label.
            _InfosBuilder.TextBox_DebugKey.Visible = false;


            // 
            // Form1
            // 
            _InfosBuilder.Form.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            _InfosBuilder.Form.MaximizeBox = false;
            _InfosBuilder.Form.MinimizeBox = false;
            _InfosBuilder.Form.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            _InfosBuilder.Form.ClientSize = new System.Drawing.Size(568, 265);
            _InfosBuilder.Form.Controls.Add(panel1);
            _InfosBuilder.Form.Name = "Form_Infos";
            _InfosBuilder.Form.Text = title;
            _InfosBuilder.Form.ResumeLayout(false);
            _InfosBuilder.Form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            _InfosBuilder.Form.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            // Starts red; the toggle in Label_Code_Click depends on this exact color value.
            _InfosBuilder.Form.BackColor = this._ColorSYLANIX_red;
            _InfosBuilder.Form.Icon = Resources.Info;
            // Blocks here while the window is open; all label click handling happens during this
            // call.
            _InfosBuilder.Form.ShowDialog();
            label1.Focus();
            _InfosBuilder.Form.Dispose();
        }


        /// <summary>
        /// Acts on the click count. The first click shows the key box; the second click, if the box
        /// holds text, asks whether to change mode. Example: click, type text, click, answer Yes to
        /// toggle red to grey, then Yes again to restart with the trimmed text. With an empty box
        /// on the second click nothing happens. Later clicks then match neither branch while the
        /// counter stays above 2.
        /// </summary>
        void Label_Code_Click(object sender, EventArgs e)
        {
            _InfosBuilder.ClickCnt++;

            if (_InfosBuilder.ClickCnt == 1)
            {
                _InfosBuilder.TextBox_DebugKey.Visible = true;
            }
            else if (_InfosBuilder.ClickCnt == 2 && _InfosBuilder.TextBox_DebugKey.Text != "")
            {
                DialogResult res = MessageBox.Show("Do you want to change operative mode?", "Canghe Operative Mode", MessageBoxButtons.YesNo);
                
                if (res == DialogResult.Yes)
                {
                    // Only red switches to grey; any other background, including grey, is set back
                    // to red.
                    if (_InfosBuilder.Form.BackColor == _ColorSYLANIX_red)
                        _InfosBuilder.Form.BackColor = this._ColorSYLANIX_grey;
                    else
                        _InfosBuilder.Form.BackColor = this._ColorSYLANIX_red;

                    // Answering No here keeps the toggled color and leaves the counter at 2.
                    res = MessageBox.Show("Do you want to restart " + SystemCfg.ApplicationName + "?", "Close running program", MessageBoxButtons.YesNo);
                    if (res == DialogResult.Yes)
                        Restart(_InfosBuilder.TextBox_DebugKey.Text.Trim());
                }
                else /*No*/
                {
                    // The No answer to the mode question restores the starting state, so the next
                    // click shows the key box again.
                    _InfosBuilder.ClickCnt = 0;
                    _InfosBuilder.TextBox_DebugKey.Text = "";
                    _InfosBuilder.TextBox_DebugKey.Visible = false;
                    _InfosBuilder.Form.BackColor = this._ColorSYLANIX_red;
                }
            }
        }

        /// <summary>
        /// Launches a fresh copy of the running executable with arguments as its whole command
        /// line, after asking the current application to shut down.
        /// </summary>
        private static void Restart(string arguments)
        {
            // Get a ProcessStartInfo object from the current process.
            ProcessStartInfo info = Process.GetCurrentProcess().StartInfo;
            // Change the file to be run so it launches a new instance of
            // this app.
            info.FileName = Application.ExecutablePath;

            // Setting the argument in the current start info.
            info.Arguments = arguments;

            // The ExitInternal method is called via reflection
            // to shut down the application.
            var mi = typeof(Application).GetMethod(
                                    "ExitInternal", 
                                    BindingFlags.NonPublic | BindingFlags.Static);
            // Application shutdown happens through the non-public Application.ExitInternal,
            // reached by reflection, which closes the open forms. The new instance is started only
            // after that call returns. Where the method is missing (Mono), Application.Exit is
            // called instead.
            if (mi != null) mi.Invoke(null, null); else Application.Exit();

            // Start the new instance with the given arguments.
            Process.Start(info);
            // Under Mono, Application.Exit called from the modal Info window leaves Application.Run
            // waiting: the old process ends here, as ExitInternal ends it.
            if (mi == null) Environment.Exit(0);
        }

        /// <summary>
        /// Shows the password prompt modally and blocks until it closes. The byte array becomes the
        /// expected text via Convert_TextBoxParameter, so a null array throws there before any
        /// window is built. Success is reported only through PasswordOk, which fires while this
        /// call is still blocked in ShowDialog.
        /// </summary>
        public void PasswordRequired(byte[] password)
        {
            // Clears the wrong-try count, so each prompt allows the same number of attempts.
            _PsswrdBuilder.Reset();

            _PsswrdBuilder.DevicePassword = Convert_TextBoxParameter(password);
            _PsswrdBuilder.PasswordBox1 = new System.Windows.Forms.TextBox();
            _PsswrdBuilder.PasswordForm = new System.Windows.Forms.Form();
            _PsswrdBuilder.PasswordPanel = new System.Windows.Forms.Panel();
            System.Windows.Forms.Button button1 = new System.Windows.Forms.Button();
            System.Windows.Forms.PictureBox pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).BeginInit();

            _PsswrdBuilder.PasswordPanel.Controls.Add(pictureBox1);
            _PsswrdBuilder.PasswordPanel.Controls.Add(button1);
            _PsswrdBuilder.PasswordPanel.Controls.Add(_PsswrdBuilder.PasswordBox1);

            _PsswrdBuilder.PasswordPanel.Location = new System.Drawing.Point(12, 12);
            _PsswrdBuilder.PasswordPanel.Name = "panel1";
            _PsswrdBuilder.PasswordPanel.Size = new System.Drawing.Size(175, 69);
            _PsswrdBuilder.PasswordPanel.TabIndex = 0;

            // 
            // textBox1
            // 
            _PsswrdBuilder.PasswordBox1.Location = new System.Drawing.Point(35, 8);
            _PsswrdBuilder.PasswordBox1.Name = "textBox1";
            _PsswrdBuilder.PasswordBox1.PasswordChar = '*';
            _PsswrdBuilder.PasswordBox1.Size = new System.Drawing.Size(111, 20);
            _PsswrdBuilder.PasswordBox1.TabIndex = 0;
            // The length limit is the length of the decimal string built from the code, which is
            // what the user types.
            _PsswrdBuilder.PasswordBox1.MaxLength = _PsswrdBuilder.DevicePassword.Length;

            // 
            // button1
            // 
            button1.Location = new System.Drawing.Point(71, 37);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(75, 23);
            button1.TabIndex = 1;
            button1.Text = "OK";
            button1.UseVisualStyleBackColor = true;
            // This click is the only path that checks the entry; no AcceptButton is set, so
            // pressing Enter in the box does not trigger it.
            button1.Click += new System.EventHandler(ButtonPasswordOk_Click);

            // 
            // pictureBox1
            // 
            pictureBox1.Image = Resources.Lock;
            pictureBox1.Location = new System.Drawing.Point(35, 34);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size(30, 30);
            pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            pictureBox1.TabIndex = 2;
            pictureBox1.TabStop = false;

            // 
            // Form1
            // 
            _PsswrdBuilder.PasswordForm.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            _PsswrdBuilder.PasswordForm.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            _PsswrdBuilder.PasswordForm.ClientSize = new System.Drawing.Size(200, 90);
            _PsswrdBuilder.PasswordForm.Controls.Add(_PsswrdBuilder.PasswordPanel);
            _PsswrdBuilder.PasswordForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            _PsswrdBuilder.PasswordForm.Name = "Form1";
            _PsswrdBuilder.PasswordForm.Text = "Enter Password";
            _PsswrdBuilder.PasswordForm.Icon = Resources._lock;
            _PsswrdBuilder.PasswordForm.StartPosition = FormStartPosition.CenterParent;
           _PsswrdBuilder.PasswordForm.ShowDialog();
            // Runs after the form closes by any route: a correct entry, the third wrong entry, or
            // the window's close box.
            _PsswrdBuilder.PasswordForm.Dispose();
        }

        /// <summary>
        /// Compares the typed text with the expected string. A match closes the form and raises
        /// PasswordOk with true. Wrong entries are counted: the first turns the panel light yellow
        /// and the second light salmon. The third closes the form without raising any event. Trace:
        /// wrong (count 0 to 1, yellow), wrong (1 to 2, salmon), wrong (count is 2, so the form
        /// closes).
        /// </summary>
        private void ButtonPasswordOk_Click(object sender, EventArgs e)
        {
            bool TtlResult = false;

            if (_PsswrdBuilder.PasswordBox1.Text == _PsswrdBuilder.DevicePassword)
            {
                TtlResult = true;
                _PsswrdBuilder.PasswordForm.Close();

                // Copying the delegate first means an unsubscribe between the null check and the
                // call cannot leave a null to invoke.
                EventHandler<Passwordresult> handler = PasswordOk;
                if (handler != null)
                {
                    handler(this, new Passwordresult(TtlResult));
                }

            }
            else if (_PsswrdBuilder.ErrorCnt >= 2)
            {
                _PsswrdBuilder.PasswordForm.Close();
            }
            else
            {
                _PsswrdBuilder.ErrorCnt++;

                if (_PsswrdBuilder.ErrorCnt == 1)
                    _PsswrdBuilder.PasswordPanel.BackColor = Color.LightYellow;
                else if (_PsswrdBuilder.ErrorCnt == 2)
                    _PsswrdBuilder.PasswordPanel.BackColor = Color.LightSalmon;
            }
        }

        /// <summary>
        /// Joins each byte's decimal value with no separator; D1 asks for at least one digit, so
        /// values print in their usual form. Example: {1, 23, 255} gives "123255", six characters,
        /// which also becomes the box's MaxLength. Different arrays can give the same text, since
        /// {1, 23} and {12, 3} both yield "123". An empty array gives an empty string, which an
        /// empty box matches.
        /// </summary>
        private string Convert_TextBoxParameter(byte[] currentvalue)
        {
            string currentaux = "";

            for (int i = 0; i < currentvalue.Length; i++)
                currentaux += currentvalue[i].ToString("D1");

            return (currentaux);
        }

        /// <summary>
        /// Shows the builder's current text in a message box titled Device Info and blocks until
        /// the box is dismissed.
        /// </summary>
        internal void MessageFromDevice(StringBuilder messageFromDevice)
        {
            MessageBox.Show(messageFromDevice.ToString(), "Device Info");
        }
    }
}
