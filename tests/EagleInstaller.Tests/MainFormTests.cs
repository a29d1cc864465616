using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace EagleInstaller.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void ShowsUpdatesFromABackgroundThreadAndClosesOnExit()
        {
            // As on Windows: a control touched off its own thread throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            using var form = new MainForm();
            form.Show();
            var panel = form.Controls[0];

            var background = Task.Run(() =>
            {
                form.UpdateStatus("Downloading new installer...");
                form.AppendProgress("Downloading: readme.txt");
            });
            for (var i = 0; i < 500 && !background.IsCompleted; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(background.Status == TaskStatus.RanToCompletion, background.Exception?.ToString());

            Assert.Contains(panel.Controls.OfType<Label>(), label => label.Text == "Downloading new installer...");
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\] Downloading: readme.txt\r\n$", panel.Controls.OfType<TextBox>().Single().Text);

            panel.Controls.OfType<Button>().Single().PerformClick();
            Assert.True(form.IsDisposed);
            // Under Mono the closed window stays on the display until its messages are handled,
            // where it would take the click meant for the installer's window in another test.
            Application.DoEvents();
        }
    }
}
