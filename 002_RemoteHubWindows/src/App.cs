using System;
using System.Windows;
namespace RemoteHub.Windows {
public static class App {
    [STAThread]
    public static void Main() { new Application().Run(new MainWindow()); }
}
}
