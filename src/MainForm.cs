/*
 * Builds a fixed-size window with a status line, a scrolling timestamped log box and an exit
 * button, all placed inside one panel that fills the form. The constructor creates every control,
 * so UpdateStatus and AppendProgress can be called afterwards from any thread; each one
 * re-dispatches itself onto the UI thread through Invoke when it is called off that thread.
 */
using System;
using System.Windows.Forms;

namespace EagleInstaller
{
    public class MainForm : Form
    {
        private Panel? _progressPanel;
        private TextBox? _progressTextBox;
        private Label? _statusLabel;
        private Button? _exitButton;

        /// <summary>
        /// Reads the environment variable on every access, so a later change to it is picked up;
        /// when it is unset, the hard-coded address is returned instead.
        /// </summary>
        public string ServerUrl => Environment.GetEnvironmentVariable("EAGLE0_SERVER_URL") ?? "https://assets.example";

        public MainForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "Fendatix Installer";
            this.Size = new System.Drawing.Size(600, 450);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = true;

            CreateProgressPanel();
            this.Controls.Add(_progressPanel);
        }

        /// <summary>
        /// Controls sit at absolute coordinates; the 560-pixel widths plus the 10-pixel left offset
        /// fit inside the 600-pixel form, which cannot be resized.
        /// </summary>
        private void CreateProgressPanel()
        {
            _progressPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };

            Label titleLabel = new Label
            {
                Text = "Fendatix Installer",
                Font = new System.Drawing.Font("Microsoft Sans Serif", 14, System.Drawing.FontStyle.Bold),
                Location = new System.Drawing.Point(10, 10),
                Size = new System.Drawing.Size(200, 30)
            };

            _statusLabel = new Label
            {
                Text = "Initializing...",
                Location = new System.Drawing.Point(10, 45),
                Size = new System.Drawing.Size(560, 23),
                ForeColor = System.Drawing.Color.Blue
            };

            _progressTextBox = new TextBox
            {
                Location = new System.Drawing.Point(10, 75),
                Size = new System.Drawing.Size(560, 310),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new System.Drawing.Font("Consolas", 9),
                BackColor = System.Drawing.Color.Black,
                ForeColor = System.Drawing.Color.LightGreen,
                TabIndex = 0
            };

            _exitButton = new Button
            {
                Text = "Exit",
                Location = new System.Drawing.Point(490, 395),
                Size = new System.Drawing.Size(80, 30)
            };
            _exitButton.Click += ExitButton_Click;

            _progressPanel.Controls.AddRange(new Control[] { titleLabel, _statusLabel, _progressTextBox, _exitButton });
        }

        public void UpdateStatus(string status)
        {
            // The null-forgiving operator relies on CreateProgressPanel having already run, which
            // the constructor guarantees. Invoke blocks the caller until the UI thread runs the
            // call again, and that second call takes the direct path.
            if (_statusLabel!.InvokeRequired)
            {
                _statusLabel.Invoke(new Action<string>(UpdateStatus), status);
                return;
            }
            _statusLabel.Text = status;
        }

        public void AppendProgress(string message)
        {
            if (_progressTextBox!.InvokeRequired)
            {
                _progressTextBox.Invoke(new Action<string>(AppendProgress), message);
                return;
            }
            // Each message gets a local-time stamp and a CRLF line break, e.g. "[14:05:09] Done";
            // moving the caret to the end and then scrolling keeps the newest line in view.
            _progressTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
            _progressTextBox.SelectionStart = _progressTextBox.Text.Length;
            _progressTextBox.ScrollToCaret();
        }

        private void ExitButton_Click(object? sender, EventArgs e)
        {
            this.Close();
        }
    }
}
