/*
 * Bundles the settings the STM32C0 SWD operations share: page geometry, EEPROM layout, option-byte
 * and ID register addresses, timing and the SWD design object. The constructor fills defaults, and
 * an object initializer, as in the STM32C051 algo, runs after it and overrides them, so ProgDelay
 * 20 becomes 60.
 */
using System;
using AlgoSwd;
using AlgoSwdDesignStmSTM32C0;

namespace AlgoStmSTM32C0
{
    [Serializable]
    public class SwdSTM32C0Parameters : SwdParameters
    {
        /// <summary>
        /// Stays null until a caller assigns a design built on its FPGA API.
        /// </summary>
        public AlgoSwdDesignSTM32C0 AlgoSwdDesignSTM32C;
        public uint ProgDelay;
        public SwdSTM32C0Parameters()
        {
            AlgoSwdDesignSTM32C = null;
            ProgDelay = 20;
            OptionBytesStartAddress = 0x1FFF7800; // start address of OPTR see datasheet for the ic since it varies depending on which F0 are you using
            DualBankMode = false;
            SwdClockSpeed = 4;
        }

        public uint PageSize { get; set; }


        public uint PageCount { get; set; }


        public uint EepromPageSize { get; set; }


        public uint EepromPageCount { get; set; }


        public uint EepromStartAddress { get; set; }


        public uint EepromStartAddressBank2 { get; set; }

        
        public bool DualBankMode { get; set; }

        public uint SwdClockSpeed { get; set; }

        public uint CpuCoreId { get; set; }

        //Option bytes registers start address

        public uint OptionBytesStartAddress { get; set; }

        public uint OptionBytesMask { get; set; }

        public uint OptionBytesPeripheralAddress { get; set; }

        public uint McuIdAddress { get; set; }

        public uint FlashSizeAddress { get; set; }

        public uint UniqueId1Address { get; set; }

        public uint UniqueId2Address { get; set; }

        public uint UniqueId3Address { get; set; }

        /// <summary>
        /// Left at 0 when not set; the STM32C051 algo assigns it no value.
        /// </summary>
        public uint RccCsrAddress { get; set; }
    }
}
