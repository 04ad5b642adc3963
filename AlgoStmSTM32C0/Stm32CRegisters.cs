namespace AlgoStmSTM32C0
{
    /// <summary>
    /// These are flash peripheral register addresses at offsets from base 0x40022000.
    /// </summary>
    public class Stm32CRegisters
    {
        #region Register Definitions

        public static uint FLASH_ACR => 0x40022000; //(FLASH_BASE_ADD + 0x000)
        public static uint FLASH_PECR => 0x40022004; //(FLASH_BASE_ADD +  0x004 )
        public static uint FLASH_PEKEYR => 0x40022008; //(FLASH_BASE_ADD + 0x008)
        /// <summary>
        /// This shares address 0x40022010 with FLASH_SR.
        /// </summary>
        public static uint FLASH_PRGKEYR => 0x40022010; //(FLASH_BASE_ADD + 0x010 )
        public static uint FLASH_OPTKEYR => 0x4002200C; //(FLASH_BASE_ADD + 0x00C)
        public static uint FLASH_SR => 0x40022010; //(FLASH_BASE_ADD + 0x010)
        /// <summary>
        /// This shares address 0x40022020 with FLASH_OPTR.
        /// </summary>
        public static uint FLASH_WRPR1 => 0x40022020; //(FLASH_BASE_ADD + 0x020 )
        /// <summary>
        /// This shares address 0x40022080 with FLASH_SECR.
        /// </summary>
        public static uint FLASH_WRPR2 => 0x40022080; //(FLASH_BASE_ADD + 0x080 )
        /*** G0 Series MCU Register Definitions ***/

        public  static uint FLASH_KEYR   => 0x40022008; //(FLASH_BASE_ADD +  0x008 )
        /// <summary>
        /// This is the live OPTR register. The stored copy of the option bytes starts at
        /// 0x1FFF7800.
        /// </summary>
        public  static uint FLASH_OPTR   => 0x40022020; //(FLASH_BASE_ADD +  0x020 )
        public  static uint FLASH_CR     => 0x40022014; //(FLASH_BASE_ADD +  0x014 )
        public  static uint FLASH_WRP1AR => 0x4002202C; //(FLASH_BASE_ADD +  0x02C ) 
        public  static uint FLASH_WRP1BR => 0x40022030; //(FLASH_BASE_ADD +  0x030 ) 
        public  static uint FLASH_PCROP1ASR => 0x40022024; //(FLASH_BASE_ADD +  0x024 ) 
        public  static uint FLASH_PCROP1AER => 0x40022028; //(FLASH_BASE_ADD +  0x028 ) 
        public  static uint FLASH_PCROP1BSR => 0x40022034; //(FLASH_BASE_ADD +  0x034 ) 
        public  static uint FLASH_PCROP1BER => 0x40022038; //(FLASH_BASE_ADD +  0x038 ) 
        public  static uint FLASH_SECR => 0x40022080; //(FLASH_BASE_ADD +  0x080 )

        #endregion
    }
}
