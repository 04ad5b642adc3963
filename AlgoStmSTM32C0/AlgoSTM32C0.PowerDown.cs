/*
 * Power-down step that detaches and de-powers the target. It drives EX5 low to hold the MCU in
 * reset, then releases SWD board control, then turns off VCC and VIO, in that order.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStmSTM32C0
{
    [Serializable]
    public class AlgoSTM32C0PowerDown : IRun
    {
        private readonly VhdlMB3_V03Api _api;
        /// <summary>
        /// Starts true in the constructor and is only read and written through Enabled; Run does
        /// not check it.
        /// </summary>
        private bool _enabled;

        public bool DeviceProgrammingSuccessful { get; set; }

        public AlgoSTM32C0PowerDown(VhdlMB3_V03Api api)
        {
            _api = api;
            _enabled = true;
        }

       
        
        public void Run()
        {
            // Reset is asserted before SWD is released and the supplies are cut, so the MCU stays
            // held in reset for the rest of the sequence.
            _api.SetPin("EX5", false); // Reset (to NRST) - Pin 1, JP9-1 (To MCU, NRST pin)
            _api.MBControl(MBControlE.SWD, false); // turn off SWD control and board connection

            _api.VccPowerDown(); // turn off vcc
            _api.VioPowerDown(); // turn off vio
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Power Down";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        /// <summary>
        /// Always returns false and adds nothing to errors.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }
        
        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        
        public string Get(string msg)
        {
            return null;
        }
        
        public string Put(string cmd)
        {
            return null;
        }

       
    }
}
