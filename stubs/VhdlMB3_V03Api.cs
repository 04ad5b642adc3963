// Stand-in for the programmer hardware (AlgoPhy.VhdlMB3_V03Api), which cannot be had here: the
// soft processor's mailbox RAM and firmware, which execute each command at once, and the STM32C0
// in the socket with its debug port, memory and flash interface. Plain and synchronous, no timing.
using System;
using System.Collections.Generic;
using DataIO.Logger;

namespace AlgoPhy
{
    public class VhdlMB3_V03Api
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // Mailbox words, at the byte offsets the command library writes and reads.
        private const uint Status = 0x00, Command = 0x04, DataLength = 0x08, Address = 0x0C, Data = 0x10,
            Mask = 0x14, ParamA = 0x18, ParamB = 0x1C, ParamC = 0x20, ParamD = 0x24, ParamE = 0x28,
            ParamF = 0x2C, ErrorStatus = 0x30, ErrorValue1 = 0x34, ErrorValue2 = 0x38, ErrorValue3 = 0x3C;
        private const uint Ok = 0, Mismatch = 1, Failed = 2;
        private const uint EraseErrorLocked = 1;

        // The target: debug, flash interface and option-byte addresses and bits.
        private const uint Dhcsr = 0xE000EDF0, DhcsrCHalt = 0x2, DhcsrSHalt = 0x20000, ApIdr = 0x04770031;
        private const uint FlashBase = 0x08000000, FlashPageSize = 2048;
        private const uint FlashKeyr = 0x40022008, FlashOptKeyr = 0x4002200C, FlashSr = 0x40022010, FlashCr = 0x40022014;
        private const uint Key1 = 0x45670123, Key2 = 0xCDEF89AB, OptKey1 = 0x08192A3B, OptKey2 = 0x4C5D6E7F;
        private const uint CrPg = 0x1, CrPer = 0x2, CrStrt = 0x10000, CrOptStrt = 0x20000, CrOblLaunch = 0x08000000,
            CrOptLock = 0x40000000, CrLock = 0x80000000;
        private const uint OptionBytes = 0x1FFF7800;
        private static readonly uint[] OptionRegisters = { 0x40022020, 0x40022024, 0x40022028, 0x4002202C, 0x40022030, 0x40022034, 0x40022038, 0x40022080 };
        private static readonly uint[] OptionOffsets = { 0x00, 0x08, 0x10, 0x18, 0x20, 0x28, 0x30, 0x70 };

        private readonly Dictionary<uint, byte> _ram = new Dictionary<uint, byte>();
        // 0: no byte code; 1 and 2: start-up handshake; 3: running.
        private int _stage;

        private uint? _dpId;
        private readonly Dictionary<uint, uint> _memory = new Dictionary<uint, uint>();
        private readonly Dictionary<uint, uint> _coreRegisters = new Dictionary<uint, uint>();
        private uint _ctrlStat, _select, _csw, _tar, _latch, _latchAddress, _returnedAddress;
        private uint _lastFlashKey, _lastOptKey;
        private byte[] _readStream, _writeStream;
        private readonly Dictionary<string, bool> _pins = new Dictionary<string, bool>();

        public bool SwdEnabled { get; private set; }
        public float Vcc { get; private set; }
        public float Vio { get; private set; }

        /// <summary>
        /// Starts the soft processor: clears its RAM and begins the start-up handshake.
        /// </summary>
        public void LoadByteCode(byte[] byteCode)
        {
            if (byteCode == null)
                throw new ArgumentNullException(nameof(byteCode));
            _ram.Clear();
            WriteRam(Status, 0x120055AA);
            _stage = 1;
        }

        public uint MBReadMemory(uint address, bool debug = false)
        {
            return ReadRam(address);
        }

        public void MBWriteMemory(uint value, uint address, bool debug = false)
        {
            WriteRam(address, value);
            if (address != Command)
                return;
            if (_stage == 1 && value == 0xF)
            {
                WriteRam(Status, 0x6700AA55);
                _stage = 2;
            }
            else if (_stage == 2 && value == 0)
            {
                WriteRam(Status, 0xE1000000);
                _stage = 3;
            }
            else if (_stage == 3 && value != 0)
            {
                var status = Execute(value);
                WriteRam(Command, 0);
                WriteRam(Status, status);
            }
        }

        /// <summary>
        /// The host's DMA from the programmer: copies what the last Read_DMA produced.
        /// </summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            if (_readStream != null)
                Array.Copy(_readStream, data, Math.Min(length, _readStream.Length));
        }

        /// <summary>
        /// The host's DMA to the programmer: the data the next Write_DMA or Verify_DMA consumes.
        /// </summary>
        public void StartWriteDmaTransfer(byte[] data, int length)
        {
            _writeStream = new byte[length];
            Array.Copy(data, _writeStream, length);
        }

        public void InsertChip(uint dpId)
        {
            _dpId = dpId;
            _memory[FlashCr] = CrLock | CrOptLock;
            _memory[FlashSr] = 0;
        }

        public void WriteTargetWord(uint address, uint value)
        {
            _memory[address] = value;
        }

        public uint ReadTargetWord(uint address)
        {
            if (address == Dhcsr)
                return _memory.TryGetValue(Dhcsr, out var dhcsr) && (dhcsr & DhcsrCHalt) != 0 ? DhcsrSHalt : 0;
            // Here a word never written reads 0xFFFFFFFF wherever it lies, as erased flash does on
            // the chip. On the chip, SRAM and registers read their own contents and reset values
            // instead.
            return _memory.TryGetValue(address, out var value) ? value : 0xFFFFFFFF;
        }

        public void SetPin(string pin, bool level)
        {
            _pins[pin] = level;
            Logger.Info("Programmer: pin {0} set {1}", pin, level ? 1 : 0);
        }

        public byte[] ReadPin(string pin)
        {
            var level = _pins.TryGetValue(pin, out var set) && set;
            Logger.Info("Programmer: pin {0} reads {1}", pin, level ? 1 : 0);
            return new[] { (byte)(level ? 1 : 0) };
        }

        public void MBControl(MBControlE control, bool on)
        {
            SwdEnabled = on;
            Logger.Info("Programmer: {0} {1}", control, on ? "on" : "off");
        }

        public void VccPowerUp(float voltage)
        {
            Vcc = voltage;
            Logger.Info("Programmer: Vcc {0} V", voltage);
        }

        public void VioPowerUp(float voltage)
        {
            Vio = voltage;
            Logger.Info("Programmer: Vio {0} V", voltage);
        }

        /// <summary>
        /// The chip loads its option bytes and locks its flash interface on the next power-up.
        /// </summary>
        public void VccPowerDown()
        {
            Vcc = 0;
            // Only the option registers and FLASH_CR are reset here. SRAM, DHCSR, the core
            // registers and the debug port's state all keep their values, which the chip loses
            // when powered down.
            LoadOptionBytes();
            Logger.Info("Programmer: Vcc off");
        }

        public void VioPowerDown()
        {
            Vio = 0;
            Logger.Info("Programmer: Vio off");
        }

        private uint ReadRam(uint address)
        {
            uint word = 0;
            for (int i = 3; i >= 0; i--)
                word = (word << 8) | (_ram.TryGetValue(address + (uint)i, out var b) ? b : 0xFFu);
            return word;
        }

        private void WriteRam(uint address, uint value)
        {
            for (int i = 0; i < 4; i++)
                _ram[address + (uint)i] = (byte)(value >> (8 * i));
        }

        private uint Execute(uint command)
        {
            uint a = ReadRam(ParamA), b = ReadRam(ParamB), c = ReadRam(ParamC), d = ReadRam(ParamD), value = b;
            bool ok;
            switch (command)
            {
                case 0x01: // WRITE
                    return Transfer(a, ref value) ? Ok : Failed;
                case 0x02: // READ
                    ok = Transfer(a, ref value);
                    WriteRam(Data, value);
                    return ok ? Ok : Failed;
                case 0x05: // READ_BLK
                case 0x06: // COMPARE_BLK
                case 0x07: // COMMASK_BLK
                    return Block(a, command != 0x05, command == 0x07);
                case 0x08: // WRITE_MEMSET
                    return WriteMemory(a, b) ? Ok : Failed;
                case 0x09: // READ_MEMSET
                    ok = ReadMemory(a, out value);
                    WriteRam(Data, value);
                    return ok ? Ok : Failed;
                case 0x0A: // COMPARE_MEMSET: address, expected, mask
                    ok = ReadMemory(a, out value);
                    WriteRam(Data, value);
                    return !ok ? Failed : ((value ^ b) & c) == 0 ? Ok : Mismatch;
                case 0x0B: // WRITE_CORE: selector, value
                    if (!Present)
                        return Failed;
                    _coreRegisters[b & 0x7F] = c;
                    return Ok;
                case 0x0D: // COMPARE_CORE: selector, expected, mask
                    if (!Present)
                        return Failed;
                    _coreRegisters.TryGetValue(b & 0x7F, out value);
                    WriteRam(Data, value);
                    return ((value ^ c) & d) == 0 ? Ok : Mismatch;
                case 0x0E: // DELAY
                case 0x10: // INIT
                case 0x13: // SPEED
                    return Ok;
                case 0x14: // ERASE: start, page count, page size, increment
                    return Erase(a, b, c, d);
                case 0x20: // Verify_DMA
                case 0x21: // Write_DMA
                    return FlashDma(command == 0x21);
                case 0x22: // Read_DMA
                    return ReadDma();
                default:
                    return Failed;
            }
        }

        private bool Present => _dpId.HasValue && SwdEnabled;

        /// <summary>
        /// One SWD transfer, the request byte decoded by its bits: APnDP bit 1, RnW bit 2, A[3:2]
        /// bits 4:3. AP reads are posted: each returns what the previous AP read latched.
        /// </summary>
        private bool Transfer(uint request, ref uint data)
        {
            if (!Present)
            {
                data = 0xFFFFFFFF;
                return false;
            }
            bool ap = (request & 0x2) != 0, read = (request & 0x4) != 0;
            uint register = (request >> 1) & 0xC;
            if (!ap)
            {
                if (read)
                    data = register == 0x0 ? _dpId.Value
                         : register == 0x4 ? _ctrlStat | ((_ctrlStat & 0x50000000) << 1)
                         : register == 0xC ? _latch : 0;
                else if (register == 0x4)
                    _ctrlStat = data;
                else if (register == 0x8)
                    _select = data;
                return true;
            }
            // Only bits 7:4 of SELECT, the bank, take effect here. APSEL in bits 31:24 is ignored,
            // so every AP access reaches the one memory AP, while under ADIv5 APSEL picks the AP.
            register |= _select & 0xF0;
            if (!read)
            {
                if (register == 0x00)
                    _csw = data;
                else if (register == 0x04)
                    _tar = data;
                else if (register == 0x0C)
                {
                    WriteMemory(_tar, data);
                    StepTar();
                }
                return true;
            }
            data = _latch;
            _returnedAddress = _latchAddress;
            _latchAddress = _tar;
            _latch = register == 0xFC ? ApIdr : 0;
            if (register == 0x0C)
            {
                ReadMemory(_tar, out _latch);
                StepTar();
            }
            return true;
        }

        private void StepTar()
        {
            // Here TAR steps by one word whenever CSW bit 4 is set, across any address, and each
            // transfer moves 32 bits whatever the Size field holds. ADIv5 guarantees the increment
            // only within the low 10 bits of TAR.
            if ((_csw & 0x10) != 0)
                _tar += 4;
        }

        /// <summary>
        /// DATA_LENGTH / 4 transfers of the PARAM_A request: stored at MB_ADDRESS + 4k, or compared
        /// with the words there, under the masks at MB_MASK + 4k.
        /// </summary>
        private uint Block(uint request, bool compare, bool masked)
        {
            uint buffer = ReadRam(Address), masks = ReadRam(Mask), words = ReadRam(DataLength) / 4;
            for (uint k = 0; k < words; k++)
            {
                uint value = 0;
                if (!Transfer(request, ref value))
                    return Failed;
                if (!compare)
                {
                    WriteRam(buffer + 4 * k, value);
                    continue;
                }
                uint expected = ReadRam(buffer + 4 * k), mask = masked ? ReadRam(masks + 4 * k) : 0xFFFFFFFF;
                if (((value ^ expected) & mask) != 0)
                    return CompareFail(value, expected, _returnedAddress, mask);
            }
            return Ok;
        }

        private uint CompareFail(uint chip, uint expected, uint address, uint mask)
        {
            WriteRam(ParamC, chip);
            WriteRam(ParamD, expected);
            WriteRam(ParamE, address);
            WriteRam(ParamF, mask);
            return Mismatch;
        }

        private uint Erase(uint start, uint pageCount, uint pageSize, uint increment)
        {
            ReadMemory(FlashCr, out var cr);
            if ((cr & CrLock) != 0)
            {
                WriteRam(ErrorStatus, EraseErrorLocked);
                WriteRam(ErrorValue1, cr);
                WriteRam(ErrorValue2, 0);
                WriteRam(ErrorValue3, start);
                return Failed;
            }
            for (uint i = 0; i < pageCount; i++)
                EraseRange(start + i * increment, pageSize);
            return Ok;
        }

        private void EraseRange(uint address, uint length)
        {
            for (uint offset = 0; offset < length; offset += 4)
                _memory.Remove(address + offset);
        }

        /// <summary>
        /// Write_DMA programs the stream into flash (clearing bits only) while PG is set and
        /// unlocked; Verify_DMA compares it. MB_ADDRESS is the offset from the flash base.
        /// </summary>
        private uint FlashDma(bool write)
        {
            uint offset = ReadRam(Address), length = ReadRam(DataLength);
            var stream = _writeStream;
            _writeStream = null;
            if (!Present || stream == null || stream.Length < length)
                return Mismatch;
            if (write && (ReadTargetWord(FlashCr) & (CrPg | CrLock)) != CrPg)
                return Mismatch;
            for (uint i = 0; i + 3 < length; i += 4)
            {
                uint address = FlashBase + offset + i, chip = ReadTargetWord(address);
                uint word = BitConverter.ToUInt32(stream, (int)i);
                // Each 32-bit word is ANDed into flash here. The STM32C0 programs 64-bit double
                // words and, where the target is not erased, sets its programming error flag
                // instead of writing.
                if (write)
                    _memory[address] = chip & word;
                else if (chip != word)
                    return CompareFail(chip, word, address, 0xFFFFFFFF);
            }
            return Ok;
        }

        /// <summary>
        /// Read_DMA: MB_ADDRESS is the absolute address.
        /// </summary>
        private uint ReadDma()
        {
            uint address = ReadRam(Address), length = ReadRam(DataLength);
            if (!Present)
                return Mismatch;
            _readStream = new byte[length];
            for (uint i = 0; i < length; i++)
                _readStream[i] = (byte)(ReadTargetWord((address + i) & ~3u) >> (int)(8 * ((address + i) & 3)));
            return Ok;
        }

        private bool ReadMemory(uint address, out uint value)
        {
            value = Present ? ReadTargetWord(address) : 0xFFFFFFFF;
            return Present;
        }

        /// <summary>
        /// A write from the debug port, through the flash interface's rules where it addresses one
        /// of its registers.
        /// </summary>
        private bool WriteMemory(uint address, uint value)
        {
            if (!Present)
                return false;
            var cr = ReadTargetWord(FlashCr);
            switch (address)
            {
                case FlashKeyr:
                    // A wrong key is only remembered here, and a later correct KEY1, KEY2 pair
                    // still unlocks. On the chip a wrong key sequence locks FLASH_CR until the
                    // next reset.
                    if (_lastFlashKey == Key1 && value == Key2)
                        _memory[FlashCr] = cr & ~CrLock;
                    _lastFlashKey = value;
                    break;
                case FlashOptKeyr:
                    if (_lastOptKey == OptKey1 && value == OptKey2)
                        _memory[FlashCr] = cr & ~CrOptLock;
                    _lastOptKey = value;
                    break;
                case FlashSr:
                    // Writing ones clears those bits, as on the chip. Nothing here ever sets a bit
                    // of FLASH_SR, other than WriteTargetWord, so erases and writes raise no busy
                    // or error flag, which the chip does raise.
                    _memory[FlashSr] = ReadTargetWord(FlashSr) & ~value;
                    break;
                case FlashCr:
                    WriteFlashCr(cr, value);
                    break;
                default:
                    _memory[address] = value;
                    break;
            }
            return true;
        }

        /// <summary>
        /// LOCK and OPTLOCK can be set, never cleared; while LOCK is set nothing else changes.
        /// </summary>
        private void WriteFlashCr(uint cr, uint value)
        {
            if ((cr & CrLock) != 0)
            {
                _memory[FlashCr] = cr | (value & (CrLock | CrOptLock));
                return;
            }
            cr = value | (cr & CrOptLock);
            if ((cr & (CrPer | CrStrt)) == (CrPer | CrStrt))
                EraseRange(FlashBase + ((cr >> 3) & 0x7F) * FlashPageSize, FlashPageSize);
            if ((cr & (CrOptStrt | CrOptLock)) == CrOptStrt)
                for (int i = 0; i < OptionRegisters.Length; i++)
                    _memory[OptionBytes + OptionOffsets[i]] = ReadTargetWord(OptionRegisters[i]);
            _memory[FlashCr] = cr & ~(CrStrt | CrOptStrt);
            // Only the option registers are reloaded and the flash interface relocked here. On the
            // chip OBL_LAUNCH also causes a system reset, which this stub leaves out, so the halt
            // and the debug port's state stay.
            if ((cr & CrOblLaunch) != 0)
                LoadOptionBytes();
        }

        private void LoadOptionBytes()
        {
            for (int i = 0; i < OptionRegisters.Length; i++)
                _memory[OptionRegisters[i]] = ReadTargetWord(OptionBytes + OptionOffsets[i]);
            _memory[FlashCr] = CrLock | CrOptLock;
        }
    }
}
