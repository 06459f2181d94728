/*
 * Drives the status LEDs and a four-digit TM1637 display from DeviceInfo.Status. Init builds a
 * table that maps each status to per-pin LED settings: three RGB pins on an AP06 and one yellow
 * pin otherwise. Refresh, called repeatedly, applies that table and picks a four-character text
 * for the status. It rewrites the display only when the text changes. GetCharacter turns each
 * character into a segment pattern.
 */
using eStation.Common.Data;
using eStation.Common.Enum;
using Iot.Device.Tm16xx;
using System.Device.Gpio;

namespace eStation.Common.Controller
{
    public class LEDController
    {
        private readonly Tm1637 _led;
        private readonly GPIOController _gpio;
        private string _alias = string.Empty;
        /// <summary>
        /// Holds the text for the current status; the display shows dashes until the first change.
        /// </summary>
        private string _display = "----";
        private string _displayPrev = "";
        /// <summary>
        /// Filled once by Init; a status missing from the table leaves its pins untouched.
        /// </summary>
        private readonly Dictionary<ClientStatus, LedInfo[]> _dicLedInfo = [];

        public LEDController(GPIOController gpio)
        {
            _gpio = gpio;
            _led = new Tm1637(DeviceInfo.I2CClk, DeviceInfo.I2CDio,
                _gpio.Gpio, true)
            {
                ScreenOn = true,
            };
            // Writes the initial dashes so the display shows something before Init and Refresh
            // run.
            _led.Display((byte)0, GetCharacter(_display[0]));
            _led.Display(1, GetCharacter(_display[1]));
            _led.Display(2, GetCharacter(_display[2]));
            _led.Display(3, GetCharacter(_display[3]));
        }

        /// <summary>
        /// 初始化状态灯，不可调用Device的属性，Device此时未初始化
        /// </summary>
        public void Init()
        {
            _alias = DeviceInfo.Alias;
            // AP06 units get a pattern on all three colour pins for each status; other types map
            // only Sending and Reset, on the single yellow pin.
            if (DeviceInfo.Type == APType.AP06)
            {
                _dicLedInfo.Add(ClientStatus.Init, [
                    LedInfo.Blink(DeviceInfo.LedR,0),
                    LedInfo.Blink(DeviceInfo.LedG,0),
                    LedInfo.Blink(DeviceInfo.LedB,0)]
                );
                _dicLedInfo.Add(ClientStatus.Reset, [
                    LedInfo.Blink(DeviceInfo.LedR,0),
                    LedInfo.Off(DeviceInfo.LedG),
                    LedInfo.Blink(DeviceInfo.LedB,1)]
                );
                _dicLedInfo.Add(ClientStatus.Reboot, [
                    LedInfo.On(DeviceInfo.LedR),
                    LedInfo.On(DeviceInfo.LedG),
                    LedInfo.On(DeviceInfo.LedB)]
                );
                _dicLedInfo.Add(ClientStatus.Disconnect, [
                    LedInfo.Off(DeviceInfo.LedR),
                    LedInfo.Off(DeviceInfo.LedG),
                    LedInfo.Blink(DeviceInfo.LedB,0)]
                );
                _dicLedInfo.Add(ClientStatus.Connect, [
                    LedInfo.Off(DeviceInfo.LedR),
                    LedInfo.Off(DeviceInfo.LedG),
                    LedInfo.On(DeviceInfo.LedB)]
                );
                _dicLedInfo.Add(ClientStatus.HeartbeatEb, [
                    LedInfo.Off(DeviceInfo.LedR),
                    LedInfo.Blink(DeviceInfo.LedG,0),
                    LedInfo.Off(DeviceInfo.LedB)]
                );
                _dicLedInfo.Add(ClientStatus.Sending, [
                    LedInfo.Off(DeviceInfo.LedR),
                    LedInfo.On(DeviceInfo.LedG),
                    LedInfo.Off(DeviceInfo.LedB)]
                );
                _dicLedInfo.Add(ClientStatus.ErrorSp, [
                    LedInfo.Blink(DeviceInfo.LedR,0),
                    LedInfo.Off(DeviceInfo.LedG),
                    LedInfo.Off(DeviceInfo.LedB)]
                );
                _dicLedInfo.Add(ClientStatus.ErrorNetwork, [
                    LedInfo.On(DeviceInfo.LedR),
                    LedInfo.Off(DeviceInfo.LedG),
                    LedInfo.Off(DeviceInfo.LedB)]
                );
                _gpio.Open(DeviceInfo.LedR, PinMode.Output);
                _gpio.Open(DeviceInfo.LedG, PinMode.Output);
                _gpio.Open(DeviceInfo.LedB, PinMode.Output);
                return;
            }
            _dicLedInfo.Add(ClientStatus.Sending, [
                LedInfo.On(DeviceInfo.LedY)]
            );
            _dicLedInfo.Add(ClientStatus.Reset, [
                LedInfo.Blink(DeviceInfo.LedY,0)]
            );
            _gpio.Open(DeviceInfo.LedY, PinMode.Output);
        }

        /// <summary>
        /// 刷新指示灯状态，响应Device的状态变化
        /// </summary>
        public void Refresh()
        {
            try
            {
                // Alternates every second and drives blinking; an Offset of 0 lights the pin on
                // even seconds and any other offset on odd seconds, so two such pins alternate.
                var half = DateTime.Now.Second % 2 == 0;
                var info = GetLedInfo(DeviceInfo.Status);
                foreach (var item in info)
                {
                    // Duration 0 turns the pin off, 1 makes it blink with the second, 2 holds it
                    // on, and any other value leaves the pin as it is.
                    switch (item.Duration)
                    {
                        case 0:
                            {
                                _gpio.High(item.Color, false);
                                break;
                            }
                        case 1:
                            {
                                _gpio.High(item.Color, item.Offset == 0 ? half : !half);
                                break;
                            }
                        case 2:
                            {
                                _gpio.High(item.Color, true);
                                break;
                            }
                    }
                }
                switch (DeviceInfo.Status)
                {
                    case ClientStatus.Sending:
                        // Three-digit count after C; for example, 7 shows as C007.
                        _display = "C" + DataCache.SendCount.ToString("D3");
                        break;
                    case ClientStatus.Reboot:
                        _display = "boot";
                        break;
                    case ClientStatus.Reset:
                        _display = "RST" + DeviceInfo.ResetCount.ToString("D1");
                        break;
                    case ClientStatus.Init:
                        _display = "I-" + _alias;
                        break;
                    case ClientStatus.Connect:
                        // A positive task count is shown as four digits, e.g. 42 as 0042, and
                        // capped at 9999; zero or less shows A- followed by the alias.
                        _display = DataCache.TaskCount <= 0 ? ("A-" + _alias)
                            : DataCache.TaskCount <= 9999 ? DataCache.TaskCount.ToString("D4") : "9999";
                        break;
                    case ClientStatus.Disconnect:
                        _display = "F-" + _alias;
                        break;
                    case ClientStatus.ErrorSp:
                        _display = "E-" + _alias;
                        break;
                }
                // Statuses without a case keep the previous text, so the display is written only
                // when the text really changes.
                if (_displayPrev.Equals(_display))
                {
                    return;
                }
                // Only characters 0 to 3 are read, so the text must have at least four characters;
                // a shorter one throws, and the empty catch then skips this refresh.
                _led.Display((byte)0, GetCharacter(_display[0]));
                _led.Display(1, GetCharacter(_display[1]));
                _led.Display(2, GetCharacter(_display[2]));
                _led.Display(3, GetCharacter(_display[3]));
                _displayPrev = _display;
            }
            catch { }
        }

        /// <summary>
        /// Maps a character to a seven-segment pattern. Some letters reuse digit shapes (O as 0, S
        /// as 5) and R shows as A, and any unmapped character is left blank.
        /// </summary>
        private Character GetCharacter(char c)
        {
            return c switch
            {
                '0' => Character.Digit0,
                '1' => Character.Digit1,
                '2' => Character.Digit2,
                '3' => Character.Digit3,
                '4' => Character.Digit4,
                '5' => Character.Digit5,
                '6' => Character.Digit6,
                '7' => Character.Digit7,
                '8' => Character.Digit8,
                '9' => Character.Digit9,
                'A' => Character.A,
                'B' => Character.B,
                'C' => Character.C,
                'D' => Character.D,
                'E' => Character.E,
                'F' => Character.F,
                'G' => (Character)0b0011_1101,
                'H' => (Character)0b0111_0110,
                'I' => (Character)0b0011_0000,
                'L' => (Character)0b0011_1000,
                'O' => Character.Digit0,
                'b' => Character.B,
                'd' => Character.D,
                'o' => (Character)0b0101_1100,
                'u' => (Character)0b0001_1100,
                'r' => (Character)0b0101_0000,
                't' => (Character)0b0111_1000,
                'R' => Character.A,
                'S' => Character.Digit5,
                'T' => (Character)0b0011_0001,
                'P' => (Character)0b0111_0011,
                '-' => Character.Minus,
                '.' => Character.Dot,
                _ => Character.Nothing,
            };
        }
        /// <summary>
        /// Returns an empty array for statuses with no entry, so Refresh changes no pins for them.
        /// </summary>
        private LedInfo[] GetLedInfo(ClientStatus status)
        {
            if (!_dicLedInfo.TryGetValue(status, out var infos))
            {
                return [];
            }
            return infos;
        }
    }
}
