using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStmSTM32C0
{
    /// <summary>
    /// Supply voltages follow IoVoltage. A level outside the three handled cases leaves both
    /// voltages at 0.
    /// </summary>
    [Serializable]
    public class AlgoSTM32C0PowerUp : IRun
    {
        private readonly VhdlMB3_V03Api _api;
        private SwdSTM32C0Parameters _parameters;

        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        public AlgoSTM32C0PowerUp(VhdlMB3_V03Api api, SwdSTM32C0Parameters parameters)
        {
            _api = api;
            _parameters = parameters;
            switch (_parameters.IoVoltage)
            {
                case VoltageLevels.LEVEL_1_8:
                    VccVoltage = 1.8f;
                    VioVoltage = 1.8f;
                    break;

                case VoltageLevels.LEVEL_2_5:
                    VccVoltage = 2.5f;
                    VioVoltage = 2.5f;
                    break;
            
                case VoltageLevels.LEVEL_3_3:
                    VccVoltage = 3.3f;
                    VioVoltage = 3.3f;
                    break;
            }
        }

        private bool _enabled = true;

        public void Run()
        {
            // Reset and the boot/mode pins are driven low before the debug link and supplies are
            // switched on, so the MCU starts in a known state. The ReadPin result is not used.
            _api.SetPin("EX5", false);               // Set nReset Low @ MB3 Pin 1, JP9 - Pin 1, JP9 - (To MCU, NRST pin)
            _api.ReadPin("EX8"); // MCU Power Status @ MB3 Pin 9, JP10 - Pin 9, JP10 (From MCU PA0 - WKUP2 output pin)

            _api.SetPin("EX9", false);               // MCU Boot0  @ MB3 Pin 10, JP10 - Pin 10, JP10 - (To MCU PA9 input pin)  
            _api.SetPin("EX17", false);              // MCU PA14 Pin - reserved for future use (Input: Default: 1 -> Oscillator; 0-> LSE Bypass)
           
            _api.MBControl(MBControlE.SWD, true);
           
            // enable MB connection to SPI or SWD, power up board VCC supply
            _api.VccPowerUp(VccVoltage);
            // Vio is raised after Vcc, which is the reverse of the power-down order.
            _api.VioPowerUp(VioVoltage);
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
        
        public string Name => "Power Up";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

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
        
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
