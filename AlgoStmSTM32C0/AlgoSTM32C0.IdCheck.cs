/*
 * Identifies the attached target over SWD. It loads the MicroBlaze design, handshakes with it,
 * connects SWD and enters debug mode. It then checks the device ID word, and optionally REV_ID,
 * plus the flash size word against the parameters, throwing WrongDevice on any mismatch. On
 * success it reads the three unique-ID words into the Ref of the shared AlgoSTM32C0Data object
 * passed to the constructor.
 */
using System;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoPhy;
using AlgoSwd;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;


namespace AlgoStmSTM32C0
{
    [Serializable]
    public class AlgoSTM32C0IdCheck : IRun
    {
        private readonly VhdlMB3_V03Api _api;
        private SwdSTM32C0Parameters _params;
        /// <summary>
        /// Shared data object whose Ref receives the unique-ID words read in Run.
        /// </summary>
        AlgoSTM32C0Data _swdSTM32C0Data;

        [Configurable("Check REV_ID - Enable:", ConfigurationAccess.READ_ONLY, "check box if you want to check also the REV_ID")]
        public bool CheckRevId { get; set; }

        /// <summary>
        /// Only the low 16 bits are used; Run shifts them into the upper half of the expected ID
        /// word.
        /// </summary>
        [Configurable("REV_ID", ConfigurationAccess.READ_ONLY, "Set the REV_ID for verification", ConfigurationPresentation.HEX)]
        [DependentConfigurable("Check REV_ID - Enable:", Condition.ENABLED, true)]
        public ushort McuRefId { get; set; }

        public AlgoSTM32C0IdCheck(VhdlMB3_V03Api api, SwdSTM32C0Parameters parameter, AlgoSTM32C0Data swdSTM32C0Data)
        {
            _api = api;
            _params = parameter; _swdSTM32C0Data = swdSTM32C0Data;
            CheckRevId = false;
            McuRefId = 0;
        }

        public void Run()
        {
            // The design must be loaded before the handshake, because the handshake talks to the
            // code just loaded.
            MicroBlazeHandler.LoadByteCode(_params.AlgoSwdDesignSTM32C, _api);
            _swdSTM32C0Data.HandshakeWithMbCodeAtStartup();

           // ConnectSwd and EnterDebugMode report failure by returning true, so a true result
           // aborts the step before any memory is read.
           if (_swdSTM32C0Data.ConnectSwd())
           {
               throw new ViperException(AlgoFoundation.ErrorCodes.SWD_error, " Error in ConnectSwd() ");
           }

           if(_swdSTM32C0Data.EnterDebugMode())
           {
               throw new ViperException(AlgoFoundation.ErrorCodes.SWD_error, " Error in EnterDebugMode() ");
           }
           
            // By default only the low 12 bits, the DEV_ID field, take part in the comparison.
            uint mcuIdMask = 0x0000FFF;
           uint mcuId = _params.McuId;
           string assertMsg = " MCUID: DEV_ID Error - Expected:";

            if (CheckRevId)
           {
               mcuIdMask = 0xFFFF0FFF;
               // For example, McuId 0x0ABC with McuRefId 0x1000 gives an expected word of
               // 0x10000ABC.
               mcuId += (uint) (McuRefId << 16);
               assertMsg = " MCUID: DEV_ID or REV_ID Error - Expected:";
           }

            // Sets the 32-bit size bit in the access port CSW so that the following compares and
            // reads move whole 32-bit words.
            _params.AlgoSwdDesignSTM32C.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
            
            // A true result means the masked word did not match and is treated as the wrong
            // device.
            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(_params.McuIdAddress, mcuId, mcuIdMask, 1))
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.WrongDevice, $"{assertMsg} 0x{mcuId:X8}");
            }
            // Only the low 16 bits of the flash size word are compared.
            if (_params.AlgoSwdDesignSTM32C.SWD_CompareMemSet(_params.FlashSizeAddress, _params.McuFlashSize, 0xFFFF, 1))
            {
                            
                throw new ViperException(AlgoFoundation.ErrorCodes.WrongDevice,$" MCU Flash Size Error, Expected 0x{_params.McuFlashSize:X8}");
            }
            
            // One buffer is reused for all three reads, so each value is copied into Ref before
            // the next read overwrites it.
            uint readData = 0x00;
            _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref readData, _params.UniqueId1Address, "DEV_UNIQUE_IDR 1");
            _swdSTM32C0Data.Ref.UniqueOne = readData;
            _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref readData, _params.UniqueId2Address, "DEV_UNIQUE_IDR 2");
            _swdSTM32C0Data.Ref.UniqueTwo = readData;
            _params.AlgoSwdDesignSTM32C.SWD_ReadMemSet(ref readData, _params.UniqueId3Address, "DEV_UNIQUE_IDR 3");
            _swdSTM32C0Data.Ref.UniqueThree = readData;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        private bool _enabled = true;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }
        
        public string Name => "ID Check";

        public bool ModifiesDevice => false;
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
