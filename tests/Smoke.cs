using System; using System.Drawing; using System.IO; using System.Linq; using Xunit;
public class Smoke {
  [Fact] public void Shows() {
    File.WriteAllText("/tmp/diag.txt", typeof(App).Assembly.Location + "\n" + string.Join("\n", File.ReadAllLines("/proc/self/maps").Where(l => l.Contains("user32") || l.Contains("gdiplus")).Distinct()) + "\n" + Environment.GetEnvironmentVariable("LD_LIBRARY_PATH"));
    try { Gui.Call(Gui.Type("Win"), "GetForegroundWindow"); } catch (Exception e) { Console.WriteLine(e.Message); }
    Console.WriteLine(string.Join("\n", File.ReadAllLines("/proc/self/maps").Where(l => l.Contains("user32")).Distinct()));
    Gui.Run(delegate {
      var dir = Gui.Scratch();
      using (var app = Gui.Window(dir)) {
        Gui.Pump(500);
        Console.WriteLine("size " + app.Size + " status " + Gui.Get<System.Windows.Forms.Label>(app, "status").Text);
        app.Close();
      }
    });
  }
}
