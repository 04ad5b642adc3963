/*
 * Static constants for the flash interface: single-bit masks for the control and status registers,
 * unlock key values, and expected blank contents of the option registers, most paired with a mask
 * whose set bits cover the same fields.
 */
namespace AlgoStmSTM32C0 {
    public class Stm32CRegisterValues {
        public static uint FLASH_ACR_DISAB_BUF => 0x0020;

        public static uint FLASH_PECR_PELOCK => 0x1;
        public static uint FLASH_PECR_PRGLOCK => 0x0002;

        public static uint FLASH_PECR_OPTLOCK => 0x0004;
        public static uint FLASH_PECR_PROG => 0x0008;
        public static uint FLASH_PECR_ERASE => 0x0200;
        public static uint FLASH_PECR_FPRG => 0x0400;
        public static uint FLASH_PECR_OBL_LAUNCH => 0x00040000;
        // Mask to check the Blank State of LOCK; OPTLOCK and Erase Prog
        public static uint FLASH_CR_UNLOCKED_MSK => 0x00000003; //from stm32C0 datasheet
        public static uint FLASH_CR_LOCK => 0x80000000;
        public static uint FLASH_CR_PG => 0x00000001;
        public static uint FLASH_CR_OPTLOCK => 0x40000000;
        public static uint FLASH_OPTR_BLANK_VAL => 0x3FEFFEAA;
        public static uint FLASH_OPTR_MSK => 0x3FEFFFFF;
        public static uint FLASH_OPTR_RDP_LEVEL1 => 0x3FEFFEBB;
        /// <summary>
        /// Level 0 equals FLASH_OPTR_BLANK_VAL. Level 1 differs only in the low read-protection
        /// byte, 0xBB instead of 0xAA, and any low byte other than 0xAA or 0xCC counts as level 1.
        /// </summary>
        public static uint FLASH_OPTR_RDP_LEVEL0 => 0x3FEFFEAA;
        public static uint FLASH_WRP1_BLANK_VAL => 0x7F; // blank state for non bootable flash memory
        /// <summary>
        /// Covers start bits 6:0 and end bits 22:16, so the blank value 0x7F means start field 0x7F
        /// and end field 0.
        /// </summary>
        public static uint FLASH_WRP1_BLANK_VAL_MSK => 0x7F007F;
        public static uint FLASH_PCROP1ASR_BLANK_VAL => 0x1FF;
        public static uint FLASH_PCROP1ASR_BLANK_VAL_MSK => 0x1FF;
        /// <summary>
        /// The 64 Kbyte masks narrow these fields: WRP to bits 3:0 and 19:16, and the PCROP offsets
        /// to bits 5:0.
        /// </summary>
        public static uint FLASH_WRP1_BLANK_VAL_MSK_64K => 0x000F000F;
        public static uint FLASH_PCROP1ASR_BLANK_VAL_MSK_64K => 0x3F;
        public static uint FLASH_PCROP1AER_BLANK_VAL => 0x00;
        /// <summary>
        /// Bit 31 adds PCROP_RDP to the end-offset field.
        /// </summary>
        public static uint FLASH_PCROP1AER_BLANK_VAL_MSK_64K => 0x8000003F;
        public static uint FLASH_PCROP1BSR_BLANK_VAL => 0x1FF;
        public static uint FLASH_PCROP1BSR_BLANK_VAL_MSK_64K => 0x3F;
        public static uint FLASH_PCROP1BER_BLANK_VAL => 0x00;
        public static uint FLASH_PCROP1BER_BLANK_VAL_MSK_64K => 0x3F;
        public static uint FLASH_SECR_BLANK_VAL => 0x00;
        /// <summary>
        /// Covers SEC_SIZE bits 6:0 and BOOT_LOCK bit 16.
        /// </summary>
        public static uint FLASH_SECR_BLANK_VAL_MSK => 0x0001007F;
        public static uint FLASH_CR_OPTSTRT => 0x020000;
        public static uint FLASH_CR_EOPIE => 0x01000000; // STM32C0
        public static uint FLASH_CR_OBL_LAUNCH => 0x08000000;
        public static uint FLASH_CR_PER => 0x00000002;
        public static uint FLASH_CR_START => 0x00010000;
        public static uint FLASH_SR_BSY => 0x00000001;
        public static uint FLASH_SR_BSY1 => 0x00010000;
        public static uint FLASH_SR_EOP => 0x00000002;
        public static uint FLASH_SR_ENDHV => 0x00000004;
        public static uint FLASH_SR_READY => 0x00000008;
        public static uint FLASH_SR_OPTVERR => 0x00008000;
        public static uint FLASH_SR_RDERR => 0x00004000;
        public static uint FLASH_SR_FASTERR => 0x00000200;
        public static uint FLASH_SR_MISSERR => 0x00000100;
        public static uint FLASH_SR_PGSERR => 0x00000080;
        public static uint FLASH_SR_SIZEERR => 0x00000040;
        public static uint FLASH_SR_PGAERR => 0x00000020;
        public static uint FLASH_SR_WRPERR => 0x00000010;
        public static uint FLASH_SR_PROGERR => 0x00000008;
        public static uint FLASH_SR_OPERR => 0x00000001;

        /// <summary>
        /// Combines BSY1 with OPTVERR, FASTERR, MISSERR, PGSERR, SIZEERR, PGAERR, WRPERR and
        /// PROGERR: 0x10000 + 0x8000 + 0x200 + 0x100 + 0xF8 = 0x183F8. BSY, OPERR, EOP, ENDHV and
        /// RDERR lie outside it.
        /// </summary>
        public static uint FLASH_SR_MSK => 0x000183F8;

        public static uint FLASH_KEY1 => 0x45670123;

        public static uint FLASH_KEY2 => 0xCDEF89AB;

        public static uint PRGKEY1 => 0x8C9DAEBF;

        public static uint PRGKEY2 => 0x13141516;

        public static uint PKEY1 => 0x89ABCDEF;

        public static uint PKEY2 => 0x02030405;

        public static uint OPTKEY1 => 0x08192A3B;

        public static uint OPTKEY2 => 0x4C5D6E7F;

        /// <summary>
        /// An erased 32-bit word, matching the 0xFF blank byte of the flash regions.
        /// </summary>
        public static uint BLANKSTATE => 0xFFFFFFFF;

        /// <summary>
        /// Matches the four bytes ImageSpecialFeatureInvWord builds for 0x00AA (AA 00 55 FF), read
        /// as a little-endian word.
        /// </summary>
        public static uint OPTION_BYTE_BLANKSTATE => 0xFF5500AA;
    }
}
