using System;
using System.Threading;
using AlgoBase;
using AlgoPhy;
using DataIO.Logger;

namespace AlgoSwdDesignStmSTM32C0
{
    /// <summary>
    /// Each call writes its parameters to the soft processor's register window, then writes a
    /// command code to MB_COMMAND_WORD and polls MB_STATUS_WORD. Status 0 means success.
    /// </summary>
    public class AlgoSwdDesignSTM32C0 : IMicroBlaze
    {
        private readonly VhdlMB3_V03Api _api;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public AlgoSwdDesignSTM32C0(VhdlMB3_V03Api api)
        {
            _api = api;
        }
        public byte[] GetByteCode()
        {
            return Properties.Resources.VitisSwdSTM32C0;
        }
        /// <summary>
        /// Synthesized register address and its mapping
        /// </summary>
        public class MbRegister {
            public const uint HS_CODE1 = 0x120055AA; //Handshaking Code - 0x120055AA 
            public const uint HS_CODE2 = 0x6700AA55; //Handshaking Code - 0x6700AA55  
            /// <returns>WORD</returns>
            public const uint MB_STATUS_WORD = 0x00; // Status Code - 0x0
                                                                        /// <returns>WORD</returns>
            public const uint MB_COMMAND_WORD = 0x04; // Status Commands - 0x4

            // - Data Length Register - 0x8
            /// <returns>WORD</returns>
            public const uint MB_DATA_LENGTH = 0x08;

            // - Register Address for Read or Write; Read returns the 4 byte values from Data Itr 
            //            read = ( *data ) ++ ; data += 4
            //           to   ==>Status Code - 0xC
            /// <returns>WORD</returns>
            public const uint MB_ADDRESS = 0x0C;

            // - Data /Reply Register : SWD Debug Port Address is written and read back ; 
            //                                 add 4 to the register set address and read back the value
            //           Read returns the 4 byte values from Data Itr = ( *data ) ++ ; data += 4
            //           write returns immediate after writing the MBD_DATA register.
            /// <returns>WORD</returns>
            public const uint MB_DATA = 0x10; // - Data /Reply Register - 0x10
                                                                 /// <returns>WORD</returns>
            public const uint MB_MASK = 0x14; // Mask Write

            // - Parameter Register A - 0x18
            /// <returns>WORD</returns>
            public const uint MB_PARAM_A = 0x18;

            // -Parameter Register B - 0x1C
            /// <returns>WORD</returns>
            public const uint MB_PARAM_B = 0x1C;

            // - Parameter Register C - 0x20
            /// <returns>WORD</returns>
            public const uint MB_PARAM_C = 0x20;
                                                                    /// <returns>WORD</returns>
            public const uint MB_PARAM_D = 0x24; // Parameter Register D
            /// <returns>WORD</returns>
            public const uint MB_PARAM_E = 0x28; // Parameter Register E
            /// <returns>WORD</returns>
            public const uint MB_PARAM_F = 0x2C; // Parameter Register F

            // - Optional Error Register for MB Programmed Error - 0x30
            /// <returns>WORD</returns>
            public const uint MB_ERROR_STATUS = 0x30;

            // - Optional Error Register for MB Programmed Error Details 1 - 0x34
            /// <returns>WORD</returns>
            public const uint MB_ERROR_VALUE1 = 0x34;

            // -Optional Error Register for MB Programmed Error Details 2 - 0x38
            /// <returns>WORD</returns>
            public const uint MB_ERROR_VALUE2 = 0x38;

            // - Optional Error Register for MB Programmed Error Details 3 - 0x3C
            /// <returns>WORD</returns>
            public const uint MB_ERROR_VALUE3 = 0x3C;

        }
        private class MbCommands
        {
            // Software writes this command. Input parameters are address, datalength, data; The writing happens inside a DPRAM Buffer or limits according to ;
            // optional Mask written to param_b must be stored in param_c 
            public const uint SWD_WRITE = 0x0001;
            // Software issues after writing the address register . Microblaze issues the bus command and waits for transaction completion; reads back the 32bit 
            // value for the given address(SWD DP or AP Address; does not require any additional parameters. User must read the data (AHB Address) 
            public const uint SWD_READ = 0x0002;
            // Software writes address in the address register ( SWD DP or AP Address; ) and the data in the Data Register; 
            // SW issues compare; MB performs the comparison and provides the status; Data Status and Compare (Match/Mismatch) 
            // status is provided ; if there is a mismatch; software takes a look at additional status registers.
            public const uint SWD_COMPARE = 0x0003;
            // Software issues This command along with address , data length and data buffer; here buffer size is limitless 
            // This command writes a block data to a register continuously without stopping for each location; 
            public const uint SWD_WRITE_BLK = 0x0004;
            //SW issues this command the address register along with data size; MB issues the commands to read one block at a time
            //IN case there is a issue, we just report and process is aborted. This can be used for bulk erase and mass erase
            public const uint SWD_READ_BLK = 0x0005;
            // Program Flash; Verify Locations. 1) MB programs 256bytes into AHB-Bus ( Like Write_BLK) 2) issue the another  
            // command to compare for 256 bytes , primitive way is used to program but faster; 
            // 3) Issue command to write next block. 
            public const uint SWD_COMPARE_BLK = 0x0006;
            // Software issue This command with Starting  Address, DataLength, Data, Mask ; MB writes the block; 
            // issues compare operation; Compare operations reads the entire block; applies the mask sequentially and issues compare 
            public const uint SWD_COMMASK_BLK = 0x0007;

            public const uint SWD_WRITE_MEMSET = 0x0008;
            public const uint SWD_READ_MEMSET = 0x0009;
            public const uint SWD_COMPARE_MEMSET = 0x000A;

            public const uint SWD_WRITE_CORE = 0x000B;
            public const uint SWD_READ_CORE = 0x000C;
            public const uint SWD_COMPARE_CORE = 0x000D;

            public const uint SWD_DELAY = 0x000E;

            public const uint SWD_INIT = 0x0010;
            public const uint SWD_SPEED = 0x0013;

            public const uint SWD_ERASE = 0x14;
            public const uint SWD_Verify_DMA = 0x20;
            public const uint SWD_Write_DMA = 0x21;
            public const uint SWD_Read_DMA = 0x22;
        }

        /// <summary>
        /// Waits in two stages. First the soft processor must clear the command word to show it
        /// took the command; if it is still set after 100 reads, that non-zero value is returned as
        /// the error. Then the status word is polled until it is 0, 1 or 2.
        /// </summary>
        private uint WaitCommandExecution()
        {
            // Starts non-zero so a command word that never clears counts as a failure.
            uint status = 1;
            for (int i = 0; i < 100; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (status == 0)
                    break;
            }
            if (status != 0)
            {
                Logger.Info(" !!! WaitCommandExecution - MB did not reset the CMD:{0:X} !!! ", status);
                return status;
            }
            // Up to 10000 reads; the first 101 run back to back and after that each is followed by
            // a 1 ms sleep, so a stuck status costs roughly ten seconds before its last value is
            // returned.
            for (int i = 0; i < 10000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0 || status == 1 || status == 2)
                    break;
                if (i > 100)
                    Thread.Sleep(1);
            }
            return status;
        }

        public uint SwitchJtagToSwd()
        {
            // Sends the init command with no parameters; the wait result is returned as is, 0
            // meaning success.
            _api.MBWriteMemory(MbCommands.SWD_INIT, MbRegister.MB_COMMAND_WORD);
            return WaitCommandExecution();
        }

        /// <summary>
        /// Delay clocks and microseconds go in PARAM_A and PARAM_B before the command word, so the
        /// parameters are in place when the command starts.
        /// </summary>
        public uint SWD_Delay(uint clocks, uint usDelay)
        {
            _api.MBWriteMemory(clocks, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(usDelay, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_DELAY, MbRegister.MB_COMMAND_WORD);
            return WaitCommandExecution();
        }
        /// <summary>
        /// The speed value is passed through unchanged in PARAM_A; its units are those the soft
        /// processor expects.
        /// </summary>
        public uint SWD_Speed(uint swdClock)
        {
            _api.MBWriteMemory(swdClock, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_SPEED, MbRegister.MB_COMMAND_WORD);
            return WaitCommandExecution();
        }

        /// <summary>
        /// reqPacket is written to PARAM_A and the result is read from MB_DATA after the wait, even
        /// if the wait failed.
        /// </summary>
        public bool SWD_Read32(uint reqPacket, ref uint pReadData32, bool debug = false)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);
            if (debug)
                Logger.Info("SWD_Read32 - Status:{0:X} - Send CMD:0x{1:X8} - Return Value:{2:X8} ", status, reqPacket, pReadData32);

            // Any non-zero status counts as failure, including 1 and 2, which also end the wait.
            return (status != 0); // return true in case of read error
        }
        public bool SWD_Compare32(uint reqPacket, uint pCompareData32, uint pCompareMask32)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            var readback = _api.MBReadMemory(MbRegister.MB_DATA);
            if(status!=0)
            {
                var error= _api.MBReadMemory(MbRegister.MB_ERROR_STATUS);
                Logger.Info("SWD_Compare32 - Status:{0:X} - ErrorCode: {1:X8} - Value from chip:{2:X8} ", status, error, readback);
                return true;
            }
            // Only bits set in the mask are compared, e.g. mask 0x0000FFFF compares the low
            // half-words only. A failed read counts as a compare failure.
            return !((readback & pCompareMask32) == (pCompareData32 & pCompareMask32)); // return true in case of compare failure
        }

        /// <summary>
        /// reqPacket goes in PARAM_A and the data word in PARAM_B; both must be written before the
        /// command word.
        /// </summary>
        public bool SWD_Write32(uint reqPacket, uint dataPacket)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(dataPacket, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_WRITE, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            return (status != 0); // return true in case of write error
        }

        /// <summary>
        /// Erase parameters go in PARAM_A to PARAM_D before the command word: start address, page
        /// count, page size and increment.
        /// </summary>
        public MbApiResponse SWD_Erase(uint address, uint pageCount, uint pageSize, uint increment)
        {
            var response = new MbApiResponse() { Fail = false };
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(pageCount, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(pageSize, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(increment, MbRegister.MB_PARAM_D);

            _api.MBWriteMemory(MbCommands.SWD_ERASE, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            // On failure the error words give the code, a value, the page number and the page
            // address of the failing erase.
            if (status != 0) // 0 is success
            {
                // These reads pass true as their second argument, unlike the other status reads.
                var mbErrCode = _api.MBReadMemory(MbRegister.MB_ERROR_STATUS, true);
                var mbErrData = _api.MBReadMemory(MbRegister.MB_ERROR_VALUE1, true);
                var pageNumber = _api.MBReadMemory(MbRegister.MB_ERROR_VALUE2, true);
                var pageAddress = _api.MBReadMemory(MbRegister.MB_ERROR_VALUE3, true);
                response.ResponseString = $"Erase Fail - Status:0x{mbErrCode:X8} - Value:0x{mbErrData:X8} - Page:0x{pageNumber:X8} - Address0x{pageAddress:X8} ";
                response.ResponseValue = mbErrCode;
                response.Fail = true;
            }
            return response;
        }

        public bool SWD_ReadBlock(uint reqPacket, byte[] buffer, uint offset, uint length)
        {
            uint error = 1;
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(_mbBufferAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.SWD_READ_BLK, MbRegister.MB_COMMAND_WORD);
            // Only status 0 ends this wait early; any other value keeps polling for about 100 ms
            // and then the copy below runs anyway.
            for (int i = 0; i < 100; i++)
            {
                error = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (error == 0)
                    break;
                Thread.Sleep(1);
            }
            var failed = error != 0;
            // Bytes are copied whatever the status poll ended with, so the buffer is filled even
            // when the block read did not report 0. Length is taken as a multiple of 4; otherwise
            // the last word writes past offset + length.
            for (UInt32 i = 0; i < length; i++)
            {
                // Each pass reads one 32-bit word and unpacks it low byte first into four buffer
                // bytes, then the loop step moves to the next word, e.g. 0x44332211 fills
                // buffer[offset..offset+3] with 0x11, 0x22, 0x33, 0x44. The buffer index i is
                // added straight to the buffer base as the word address.
                var word = _api.MBReadMemory(_mbBufferAddress + i);
                buffer[offset + i] = (byte)word;
                i++;
                buffer[offset + i] = (byte)(word >> 8);
                i++;
                buffer[offset + i] = (byte)(word >> 16);
                i++;
                buffer[offset + i] = (byte)(word >> 24);
            }

            // True when the block read did not report 0.
            return failed;
        }

        public MbApiResponse SWD_VerifyBlock(uint reqPacket, byte[] buffer, uint offset, uint length)
        {
            var result = new MbApiResponse();
            uint error = 1;

            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(_mbBufferAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);

            // write data
            uint j = 0;
            // Bytes are packed low byte first into one word, e.g. 11 22 33 44 becomes 0x44332211.
            // Length must be a multiple of 4 and offset + length within the buffer, or the packing
            // reads past the data.
            while (j < length)
            {
                uint temp = buffer[offset + j];
                j++;
                temp += (uint)buffer[offset + j] << 8;
                j++;
                temp += (uint)buffer[offset + j] << 16;
                j++;
                temp += (uint)buffer[offset + j] << 24;
                j++;

                // After four increments j points past the word, so j - 4 is the byte offset of the
                // word just packed, used as the buffer address.
                _api.MBWriteMemory(temp, _mbBufferAddress + j - 4);
            }

            // The command is written only after the whole buffer is filled, so the soft processor
            // compares a complete block.
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_BLK, MbRegister.MB_COMMAND_WORD);
            for (int i = 0; i < 100; i++)
            {
                error = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (error == 0)
                    break;
                // Status 1 means a mismatch; the chip word, expected word and failing address are
                // then read from PARAM_C, D and E.
                if (error == 1)
                {
                    var wordReadFromChip = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                    var expectedWord = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                    var verifyFailedAddress = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                    result.ResponseString = $"Verify Fail - Expected:0x{expectedWord:X8}, Actual:0x{wordReadFromChip:X8}, Address:0x{verifyFailedAddress:X8}";
                    result.Fail = true;
                    break;
                }
                Thread.Sleep(1);
            }
            // A status that stays above 1 for all 100 polls is a timeout failure.
            if (error > 1)
            {
                result.ResponseString = $"Verify TimeOut Fail - Value:0x{error:X}";
                result.Fail = true;
            }
            return result;
        }

        public MbApiResponse SWD_VerifyBlockMask(uint reqPacket, byte[] buffer, uint[] mask, uint offset, uint length)
        {
            var result = new MbApiResponse();
            uint error = 1;
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(_mbBufferAddress, MbRegister.MB_ADDRESS);
            // The mask buffer base goes to MB_MASK so the masked compare knows where the per-word
            // masks start.
            _api.MBWriteMemory(_mbBufferMaskAddress, MbRegister.MB_MASK);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            // write data
            uint maskIndex = 0;
            uint j = 0;
            while (j < length)
            {
                uint temp = buffer[offset + j];
                j++;
                temp += (uint)buffer[offset + j] << 8;
                j++;
                temp += (uint)buffer[offset + j] << 16;
                j++;
                temp += (uint)buffer[offset + j] << 24;
                j++;

                _api.MBWriteMemory(temp, _mbBufferAddress + j - 4);
                // One mask word goes with each data word; mask needs at least length / 4 entries.
                // Mask words step by four after the mask base, as the data words do.
                _api.MBWriteMemory(mask[maskIndex], _mbBufferMaskAddress + 4 * maskIndex);
                maskIndex = maskIndex + 1;
            }
            _api.MBWriteMemory(MbCommands.SWD_COMMASK_BLK, MbRegister.MB_COMMAND_WORD);
            for (int i = 0; i < 100; i++)
            {
                error = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (error == 0)
                    break;
                if (error == 1)
                {
                    var wordReadFromChip = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                    var expectedWord = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                    var verifyFailedAddress = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                    // PARAM_F holds the mask that applied to the failing word.
                    var wordMask = _api.MBReadMemory(MbRegister.MB_PARAM_F);
                    result.ResponseString = $"Verify Fail - Expected:0x{expectedWord:X8}, Actual:0x{wordReadFromChip:X8}, Address:0x{verifyFailedAddress:X8}, Mask:0x{wordMask:X8}";
                    result.Fail = true;
                    break;
                }
                Thread.Sleep(1);
            }
            if (error > 1)
            {
                result.ResponseString = $"Verify TimeOut Fail - Value:0x{error:X}";
                result.Fail = true;
            }
            return result;
        }


        /// <summary>
        /// Only starts the compare and returns at once; Fail is false here and the real result
        /// comes from SWD_WaitBlockDma.
        /// </summary>
        public MbApiResponse SWD_StartVerifyBlockDma(uint startAddress, uint length)
        {
            var result = new MbApiResponse();
            result.Fail = false;
            result.ResponseString = "Verify operation in progress";

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.SWD_Verify_DMA, MbRegister.MB_COMMAND_WORD);

            return result;
        }

        /// <summary>
        /// Only starts the write and returns at once; completion must be polled with
        /// SWD_WaitBlockDma.
        /// </summary>
        public MbApiResponse SWD_StartWriteBlockDma(uint startAddress, uint length, uint units)
        {
            var result = new MbApiResponse();
            result.Fail = false;
            result.ResponseString = "Write operation in progress";

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(units, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_Write_DMA, MbRegister.MB_COMMAND_WORD);

            return result;
        }
        /// <summary>
        /// Starts as failed so a status that never reaches 0 or 1 is reported as a failure.
        /// startAddress and length are not used here.
        /// </summary>
        public MbApiResponse SWD_WaitBlockDma(uint startAddress, uint length)
        {
            uint error = 0;
            var result = new MbApiResponse() { Fail = true, ResponseString = "DMA Operation in Progress" };

            // Up to 1000 polls with 10 ms sleeps, about ten seconds, before the timeout branch
            // below.
            for (int i = 0; i < 1000; i++)
            {
                error = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (error == 0)
                {
                    result.ResponseString = "pass";
                    result.Fail = false;
                    break;
                }
                if (error == 1)
                {
                    var wordReadFromChip = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                    var expectedWord = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                    var verifyFailedAddress = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                    var mask = _api.MBReadMemory(MbRegister.MB_PARAM_F);
                    result.ResponseString = $"DMA Operation Fail - Expected:0x{expectedWord:X8}, Actual:0x{wordReadFromChip:X8}, Address:0x{verifyFailedAddress:X8}, Mask:0x{mask:X8}";
                    result.Fail = true;
                    break;
                }
                Thread.Sleep(10);
            }
            // Status above 1 after all polls is a timeout; the PARAM registers are still read to
            // give the last compare context.
            if (error > 1)
            {
                var wordReadFromChip = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                var expectedWord = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                var verifyFailedAddress = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                var mask = _api.MBReadMemory(MbRegister.MB_PARAM_F);
                result.ResponseString = $"Verify TimeOut Fail - Expected:0x{expectedWord:X8}, Actual:0x{wordReadFromChip:X8}, Address:0x{verifyFailedAddress:X8}, Mask:0x{mask:X}";
                result.Fail = true;
            }
            return result;
        }

        public MbApiResponse SWD_ReadBlockDma(uint startAddress, int length, byte[] data )       
       
        {
            uint error = 0;
            Logger.Info("SWD_ReadBlockDma - Start Address:{0:X} - Length :0x{1:X} ", startAddress, length);

            var result = new MbApiResponse() { Fail = false, ResponseString = "Read operation in progress" };

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory((uint)length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.SWD_Read_DMA, MbRegister.MB_COMMAND_WORD);

            // The host DMA transfer into data starts right after the command, before the status is
            // polled, so data must hold at least length bytes.
            _api.StartReadDmaTransfer(data, length);

            // Up to 2000 polls with 1 ms sleeps; every poll is logged.
            for (int i = 0; i < 2000; i++)
            {
                error = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                Logger.Info("SWD_ReadBlockDma - Status Value: {0:X} ", error);

                if (error == 0)
                {
                    result.ResponseString = "pass";
                    result.Fail = false;
                    break;
                }
                if (error == 1)
                {
                    result.ResponseString = $"Read Fail";
                    result.Fail = true;
                    break;
                }
                Thread.Sleep(1);
            }
            if (error > 1)
            {
                result.ResponseString = $"Read TimeOut Fail - Value:0x{error:X}";
                result.Fail = true;
            }

            Logger.Info("SWD_ReadBlockDma - Start Address:{0:X} - Length :0x{1:X} - Return from  ", startAddress, length);
            return result;
        }

        /// <summary>
        /// Same flow as SWD_Read32 but with the memory-set read command; str is only added to the
        /// debug log line.
        /// </summary>
        public bool SWD_ReadMemSet(ref uint pReadData32, uint address, string str = "", bool debugLog = false)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ_MEMSET, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);
            if (debugLog)
                Logger.Info(" Status:{0:X} - Read MemSet - Address:0x{1:X8} - Return Value:{2:X8} - {3} ", status, address, pReadData32, str);

            return (status != 0); // return true in case of read error
        }

        public bool SWD_WriteMemSet(uint address, uint data)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_WRITE_MEMSET, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();

            return (status != 0); // return true in case of write error
        }

        /// <summary>
        /// The address, expected value, mask and retry count are passed to the soft processor,
        /// which runs the compare. Then the host checks the masked readback again.
        /// </summary>
        public bool SWD_CompareMemSet(uint address, uint expected, uint mask, uint maxRetries = 0)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(expected, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(maxRetries, MbRegister.MB_PARAM_D);

            _api.MBWriteMemory(MbCommands.SWD_COMPARE_MEMSET, MbRegister.MB_COMMAND_WORD);
            var status = WaitCommandExecution();

            var readback = _api.MBReadMemory(MbRegister.MB_DATA);
            // A non-zero status counts as failure before the readback is compared.
            if (status != 0)
            {
                Logger.Info(" Status:{0:X} - Compare MemSet - FAILED - Return Value:{1:X8} - Expected:0x{2:X8} - Mask:0x{3:X8}", status, readback, expected, mask);
                return true;
            }
            return !((expected & mask) == (readback & mask)); // return true in case of Compare failure
        }

        public bool SWD_WriteCore(uint address, uint coreReg, uint data)
        {
            uint error = 1;
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(coreReg, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(MbCommands.SWD_WRITE_CORE, MbRegister.MB_COMMAND_WORD);

            // Polls the status word directly instead of using WaitCommandExecution, so a command
            // word that never clears is not checked; about 100 ms at most.
            for (int i = 0; i < 100; i++)
            {
                error = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (error == 0)
                    break;
                Thread.Sleep(1);
            }
            return (error != 0);
        }

        public bool SWD_CompareCore(uint address, uint coreReg, uint expected, uint mask, uint maxRetries = 0)
        {
            uint error = 1;
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(coreReg, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(expected, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_D);
            _api.MBWriteMemory(maxRetries, MbRegister.MB_PARAM_E);
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_CORE, MbRegister.MB_COMMAND_WORD);

            for (int i = 0; i < 100; i++)
            {
                error = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (error == 0)
                    break;
                Thread.Sleep(1);
            }
            // A status that never reached 0 counts as a compare failure.
            if (error != 0)
                return true;
            var readback = _api.MBReadMemory(MbRegister.MB_DATA);

            return !((expected & mask) == (readback & mask)); // return true in case of Compare failure
        }

        /// <summary>
        /// These are buffer offsets in the soft processor's memory map used by the block read and
        /// verify calls; the mask buffer follows the data buffer. Both are static and shared by all
        /// instances.
        /// </summary>
        private static uint _mbBufferAddress = 0x100;
        private static uint _mbBufferMaskAddress = 0x200;
    }
}
