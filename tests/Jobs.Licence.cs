/*
 * Placeholder so CI runs a test until the job tests land.
 */
using Xunit;

public class Placeholder
{
    [Fact]
    public void BuildsTheMainWindowBehindTheGate()
    {
        Gui.Run(delegate { using (var app = Gui.Window(Gui.Scratch())) Assert.Equal("话术宝", app.Text); });
    }
}
