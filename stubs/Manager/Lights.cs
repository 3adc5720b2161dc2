// Stand-in for the Arduino and Raspberry Pi light handlers of the Manager library (no light board here):
// the pin values sent are kept in Pins, so the last state of each light can be read back.
using System;
using System.Collections.Generic;

namespace Manager.ArduinoHandlers
{
    /// <summary>
    /// Arduino işleminin sonucu.
    /// </summary>
    public class ArduinoResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Arduino ışık kartı: pin numarası → PWM (0-255).
    /// </summary>
    public static class ArduinoHandler
    {
        private static bool _found;

        public static Dictionary<int, int> Pins { get; } = new Dictionary<int, int>();

        public static ArduinoResult Search()
        {
            _found = true;
            return new ArduinoResult { Success = true, Message = "Sanal ışık kartı" };
        }

        public static ArduinoResult LoadHex()
        {
            return new ArduinoResult { Success = _found, Message = _found ? "Yazılım yüklendi." : "Işık kartı aranmadı." };
        }

        public static void Send(List<Tuple<int, int>> pins)
        {
            lock (Pins)
            {
                foreach (var pin in pins)
                    Pins[pin.Item1] = pin.Item2;
            }
        }
    }
}

namespace Manager.RaspberryHandlers
{
    /// <summary>
    /// Raspberry Pi ışık denetimi: pin numarası → PWM (yüzde).
    /// </summary>
    public static class RaspberryHandler
    {
        public static Dictionary<int, int> Pins { get; } = new Dictionary<int, int>();

        public static void Send(List<Tuple<int, int>> pins)
        {
            lock (Pins)
            {
                foreach (var pin in pins)
                    Pins[pin.Item1] = pin.Item2;
            }
        }
    }
}
