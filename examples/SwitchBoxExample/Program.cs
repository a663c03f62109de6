using System;
using System.Globalization;
using System.IO;

namespace bririvia
{
    /// <summary>
    /// Usage: SwitchBoxExample PORT1 PORT2 on|off (ports in hex). Writes the output ports and the
    /// output switch, and prints what the box reads back.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: SwitchBoxExample PORT1 PORT2 on|off (ports in hex, such as FE 0F on)");
                return 2;
            }
            byte port1 = byte.Parse(args[0], NumberStyles.HexNumber);
            byte port2 = byte.Parse(args[1], NumberStyles.HexNumber);
            bool isOn = args[2] == "on";

            SwitchBox box = SwitchBox.Instance;
            try
            {
                box.Open();
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("No switch box was found.");
                return 1;
            }

            try
            {
                bool pullUpStop = false;
                byte inputPort1 = 0;
                byte inputPort2 = 0;
                box.ReadProperty(ref pullUpStop, ref inputPort1, ref inputPort2);
                Console.WriteLine("Pull-up stop: {0}, input port 1: {1:X2}, input port 2: {2:X2}", pullUpStop, inputPort1, inputPort2);

                box.PutData(port1, port2);
                Console.WriteLine("GetData: {0:X4}", box.GetData());

                box.SetOutputSwitchState(isOn);
                Console.WriteLine("Input switch: {0}", box.GetInputSwitchState() ? "on" : "off");

                Console.WriteLine("Connected: {0}", box.IsConnected());
            }
            finally
            {
                box.Close();
            }
            return 0;
        }
    }
}
