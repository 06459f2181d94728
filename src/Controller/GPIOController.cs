/*
 * Wraps a System.Device.Gpio controller on the sysfs driver, which is shared with LEDController
 * for the display and status LEDs. Init opens the reset pin as an input. The other methods open
 * pins, drive them high or low, and compare a pin's reading with an expected value.
 */
using eStation.Common.Data;
using System.Device.Gpio;
using System.Device.Gpio.Drivers;

namespace eStation.Common.Controller
{
    public class GPIOController
    {
        private readonly GpioController _gpio = new(new SysFsDriver());

        public GpioController Gpio { get => _gpio; }

        public void Init()
        {
            // Opens the reset pin as an input; any pin must be opened like this before it is read
            // or written.
            _gpio.OpenPin(DeviceInfo.PinRst, PinMode.Input);
        }

        /// <summary>
        /// 打开引脚
        /// </summary>
        /// <param name="pin"></param>
        public void Open(int pin)
        {
            _gpio.OpenPin(pin);
        }

        public void Open(int pin, PinMode mode)
        {
            _gpio.OpenPin(pin, mode);
        }

        public void Open(int pin, PinMode mode, PinValue value)
        {
            _gpio.OpenPin(pin, mode, value);
        }

        /// <summary>
        /// 引脚设为高/低电平
        /// </summary>
        /// <param name="pin"></param>
        /// <param name="high"></param>
        public void High(int pin, bool high)
        {
            _gpio.Write(pin, high ? PinValue.High : PinValue.Low);
        }

        /// <summary>
        /// 判断引脚状态
        /// </summary>
        /// <param name="pin"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool Hold(int pin, PinValue value)
        {
            return _gpio.Read(pin) == value;
        }
    }
}
