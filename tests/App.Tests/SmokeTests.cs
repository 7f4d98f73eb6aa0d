using Avalonia.Headless.XUnit;
using Lumina.Mac;
using Lumina.Mac.Ui;

namespace Lumina.Tests;

public class SmokeTests
{
    [AvaloniaFact]
    public void Settings_window_opens_on_the_playground()
    {
        TestApp.NewUserDir();
        var ctrl = new MacController();
        ctrl.Start();
        var w = new SettingsWindow(ctrl);
        w.Show();
        w.ShowPage("playground");
        Assert.True(ctrl.Ctxt.AllowSelf);
        ctrl.Shutdown();
    }
}
