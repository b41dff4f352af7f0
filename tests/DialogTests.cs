using System.Linq;
using System.Windows.Forms;
using Xunit;

public class DialogTests
{
    /// <summary>
    /// Shows the dialog and, from a timer in its modal loop, ticks the box if asked and presses the
    /// named button.
    /// </summary>
    private static bool? Press(string button, bool tick)
    {
        using (Timer timer = new Timer { Interval = 200 })
        {
            timer.Tick += delegate
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (form == null || !form.Visible)
                {
                    return;
                }
                timer.Stop();
                ((CheckBox)form.Controls["DesktopBridgeOption"]).Checked = tick;
                form.Controls.OfType<Button>().Single(delegate(Button b) { return b.Text == button; }).PerformClick();
            };
            timer.Start();
            return FloraDesktopBridge.Choose(null, "Flora");
        }
    }

    [Fact]
    public void InstallReturnsTheBoxAndCancelReturnsNull()
    {
        Assert.True(Press("Install", true));
        Assert.Null(Press("Cancel", true));
    }
}
