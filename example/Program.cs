/*
 * Example caller of the library: it creates the device stand-in with one property of each kind,
 * starts an ECommandHandler on it and shows a window titled with the device type. The window holds
 * a ComplexPropeditor, and beside it, on a loopback link, a slot with a spy box, a terminal on that
 * slot with its history combo box, and a log view on that terminal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenraTra.Stubs;

namespace ZenraTra.Example
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var device = new DeviceStandIn(
                "motor/speed|[0x00040008][0x4]",            // int
                "motor/offset|[0x00020018][0x2]",           // signed int
                "motor/gains|[0x00020028][0x8]",            // int array of four 2-byte items
                "motor/label|[0x00000080][0x20]",           // 32-byte string
                "motor/notes|[0x00000100][0x200]",          // long string
                "motor/source|[0x00000004][0x20]",          // dependency name
                "sensor/input|[0x00000082][0x20]",          // dependency capability
                "log/record|[0x00000040][0x1000]",          // large array
                DeviceProperty.DeviceType + "|[0x00000081][0x20]",
                "settings/path|[0x00000080][0x20]",
                "settings/line_edit|[0x00000080][0x40]",
                "settings/line_read|[0x00000080][0x40]");
            device.Open();
            var commands = new ECommandHandler(device, "PC", null);
            commands.Start();

            var loopback = new LoopbackConnection();
            loopback.Open();
            var spy = new TextBox { IsReadOnly = true, Height = 80 };
            var terminal = new TextBox { Height = 120 };
            var history = new ComboBox { IsEditable = true };
            var log = new TextBox { IsReadOnly = true, Height = 80 };
            var slot = loopback.AddChildSlot(1, spy);
            var console = new VDeviceConsole(slot, terminal, history);
            var viewer = new VUserLogtextViewer(console, log, 0);

            var side = new StackPanel();
            side.Children.Add(new Label { Content = slot.Name });
            side.Children.Add(spy);
            side.Children.Add(terminal);
            side.Children.Add(history);
            side.Children.Add(log);
            var editor = new ComplexPropeditor(commands);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(side, 1);
            grid.Children.Add(editor);
            grid.Children.Add(side);

            var window = new Window { Title = commands.GetConnectedDeviceType(), Content = grid, Width = 1000, Height = 600 };
            window.Closed += (s, e) =>
            {
                console.Close();
                slot.Close();
                commands.Dispose();
            };
            new Application().Run(window);
        }
    }
}
