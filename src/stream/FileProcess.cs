/*
 * Turns a firmware build output into a flashable binary with a 64-byte verification trailer, or
 * checks such a trailer on an already built binary. Open picks the file path; Parse then runs
 * File_type_parse to pick tools, target and limits from the extension and update type, and
 * Run_shell_cmd to produce .bin and .hex files through PowerShell. Parse then reads the start
 * address from the hex file and checks it, loads the bin into BinBase, and has Image_verify and
 * Add_image_header fill the trailer and write the output file. Bin_file_parse instead loads a
 * finished binary and checks its trailer against the selected target. The public fields carry
 * state between these steps, so the calls must come in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.IO; 
using System.Management.Automation;
namespace stream
{
    /// <summary>
    /// Holds one file's conversion state in public fields; each Parse or Bin_file_parse call
    /// overwrites BinBase, BinCount and the target settings left by the previous file.
    /// </summary>
    class FileProcess
    {
        /// <summary>
        /// Size of the verification trailer at the end of BinBase; Parse reserves this many bytes
        /// past the padded payload, and Bin_file_parse takes the last this many bytes of the file
        /// as the trailer.
        /// </summary>
        private const UInt32 image_header_length = 64;
        /// <summary>
        /// Image buffer: the payload first, padded with zero bytes to a multiple of 4, then the
        /// trailer; its length is BinCount.
        /// </summary>
        public byte[] BinBase;
        /// <summary>
        /// Compared with FlashUpdateType on the Parse path; File_type_parse throws on any other
        /// value.
        /// </summary>
        private readonly string application_string = "App";
        private readonly string bootloader_string = "Boot";
        /// <summary>
        /// Update types accepted by Bin_file_parse, a separate set from the App/Boot choice used by
        /// Parse.
        /// </summary>
        public readonly string ARM_String = "ARM";
        public readonly string BAT_String = "BAT";
        public readonly string DSP_String = "DSP";

        /// <summary>
        /// magic_number holds the same value that Image_verify_calc writes into the trailer and the
        /// compare methods check.
        /// </summary>
        public Boot_headers FlashImageHeader = new Boot_headers
                                                {
                                                    image_addr = 0,
                                                    image_len = 0,
                                                    magic_number = 0xD00DFEED,//0xedfe0dd0 in file
                                                    rsvd1 = 0,
                                                    image_verify = new UInt32[4]
                                                };

        /// <summary>
        /// Path chosen in Open; Bin_file_parse also reads a plain binary from it.
        /// </summary>
        public string ElfFilePath = string.Empty;
        public string File_Name = string.Empty;
        /// <summary>
        /// BinFilePath and HexFilePath are set by File_type_parse under .\bin with a timestamp, so
        /// each run writes new names.
        /// </summary>
        public string BinFilePath = string.Empty;
        public string HexFilePath = string.Empty; 
        /// <summary>
        /// Built by File_type_parse; for arm-m7, Elf2BinCmd ends with an open section-address
        /// argument that Run_shell_cmd completes, so it must be rebuilt before each Run_shell_cmd.
        /// </summary>
        public string Elf2BinCmd = string.Empty;
        public string Elf2HexCmd = string.Empty;
        public string Elf2OtherCmd = string.Empty;
        /// <summary>
        /// "arm-m7" or "ti-c2000" after File_type_parse; the later steps branch on it.
        /// </summary>
        public string ElfFileType = string.Empty;
        /// <summary>
        /// Set by Parse or Bin_file_parse from their argument before any target choice is made.
        /// </summary>
        public string FlashUpdateType = string.Empty;
        public byte IAP_Target = 0;

        /// <summary>
        /// Filled by Bin_file_parse with the last image_header_length bytes of the loaded file, the
        /// trailer the compare methods decode.
        /// </summary>
        public byte[] image_verify_buffer = new byte[image_header_length];

        /// <summary>
        /// Number of bytes in BinBase, trailer included; MaxBinByteCount is its upper limit and is
        /// checked before BinBase is allocated.
        /// </summary>
        public UInt32 BinCount = 0;
        public UInt32 MaxBinByteCount = 0;
        /// <summary>
        /// Flash start address expected for the selected target; the hex start address and the
        /// trailer fields are checked against it.
        /// </summary>
        public UInt32 MemoryOffsetOfBin = 0;
        /// <summary>
        /// First BinBase index written by Add_image_header; set to 0x8000 for a ti-c2000
        /// application and to 0 for a ti-c2000 bootloader, while the arm-m7 path leaves it
        /// unchanged.
        /// </summary>
        public UInt32 BinBaseSendFromOffset = 0;

        public string ElfGetSectionSizeCmd = string.Empty;
        /// <summary>
        /// Hex size of the SectionName section, parsed from the objdump section listing in
        /// Run_shell_cmd.
        /// </summary>
        public UInt32 ElfGetSectionSize = 0;
        public string ElfGetSectionSizeFilePath = string.Empty;
        /// <summary>
        /// The surrounding spaces keep the name apart from the neighbouring arguments when it is
        /// spliced into ElfGetSectionSizeCmd. They also make IndexOf match the whole column value
        /// in the listing rather than a longer name that contains it.
        /// </summary>
        public string SectionName = " ER_IROM1 ";
        public FileProcess()
        {
        }
        /// <summary>
        /// Doubles each single quote, including the curly variants that PowerShell also treats as
        /// single-quote delimiters, so a path can sit inside a single-quoted PowerShell string; for
        /// example a'b.axf becomes a''b.axf.
        /// </summary>
        private static string Escape_quote(string text)
        {
            return text.Replace("'", "''")
                       .Replace("\u2018", "\u2018\u2018")
                       .Replace("\u2019", "\u2019\u2019")
                       .Replace("\u201A", "\u201A\u201A")
                       .Replace("\u201B", "\u201B\u201B");
        }
        /// <summary>
        /// Chooses the tools and target settings from the last four characters of file_path (.axf
        /// or .out) and from FlashUpdateType, and builds the command lines that Run_shell_cmd runs
        /// later. Returns 0 for .axf and 1 for .out, and throws for any other extension or update
        /// type.
        /// </summary>
        private int File_type_parse(string file_path)
        {
            string file_type = file_path.Remove(0, file_path.Length - 4);
            // Takes the text after the last backslash, then drops the four-character extension;
            // for example C:\fw\app.axf gives app.
            string file_name = file_path.Remove(0, file_path.LastIndexOf('\\') + 1);
            file_name = file_name.Remove(file_name.Length - 4, 4);
            // The current time with '/', ' ' and ':' replaced so it can be part of a Windows file
            // name; its exact shape depends on the current culture.
            string times_str = System.DateTime.Now.ToString();
            times_str = times_str.Replace('/', '-');
            times_str = times_str.Replace(' ', '_');
            times_str = times_str.Replace(':', '-');
            BinFilePath = ".\\bin\\" + file_name + "_" + times_str + ".bin";
            HexFilePath = ".\\bin\\" + file_name + "_" + times_str + ".hex";
            // Deletes every file in .\bin before new outputs are generated there.
            string StrCmd = "del .\\bin\\*";
            PowerShell MyShell1 = PowerShell.Create();
            MyShell1.AddScript(StrCmd);
            MyShell1.Invoke();
            MyShell1.Stop();
            MyShell1.Dispose();

            if (file_type == ".axf")
            {
                // objdump -h -j prints the section table for SectionName only; the output is
                // redirected to this file for Run_shell_cmd to read.
                ElfGetSectionSizeFilePath = ".\\bin\\" + file_name + "_section_header.bin";
                string head_str = ".\\exe\\arm-atollic-eabi-objcopy.exe ";
                string dump_str = ".\\exe\\arm-atollic-eabi-objdump.exe ";
                // The command ends with RW_IRAM1= and no value; Run_shell_cmd appends the address
                // once it has read the section size.
                Elf2BinCmd = head_str + " -I elf32-littlearm -O binary '" + Escape_quote(file_path) + "' '" + Escape_quote(BinFilePath) + "' --change-section-address RW_IRAM1=";
                ElfGetSectionSizeCmd = dump_str + " -h -j " + SectionName + "'" + Escape_quote(file_path) + "' > '" + Escape_quote(ElfGetSectionSizeFilePath) + "'";
                // -O ihex writes Intel HEX, which Get_memory_offset_of_bin reads for the start
                // address.
                Elf2HexCmd = head_str + " -O ihex '" + Escape_quote(file_path) + "' '" + Escape_quote(HexFilePath) + "'";
                ElfFileType = "arm-m7";
                if (FlashUpdateType == application_string)
                {
                    // These settings must agree with Bin_memory_offset_valid, which checks the hex
                    // file's start address against the same constants.
                    MemoryOffsetOfBin = 0x8000000 + 0x40000;
                    IAP_Target = (byte)Functions.IAP_target.IAP_TARGET_SOURCE_IAP_APP1_ARM;
                    MaxBinByteCount = 0x33000; 
                }
                else if (FlashUpdateType == bootloader_string)
                {
                    IAP_Target = (byte)Functions.IAP_target.IAP_TARGET_SOURCE_ARM;
                    MaxBinByteCount = 0xD000;
                    MemoryOffsetOfBin = 0x08000000;
                }
                else
                {
                    throw new System.Exception("Please select Flash Update Type!");
                }
                return 0;
            }
            else if (file_type == ".out")
            {
                string exe_buf = ".\\exe\\hex2000.exe ";
                ElfFileType = "ti-c2000";
                if (FlashUpdateType == application_string)
                {
                    // For .out files the bin name also carries _app_ or _flash_.
                    BinFilePath = ".\\bin\\" + file_name + "_app_" + times_str + ".bin";
                    IAP_Target = (byte)Functions.IAP_target.IAP_TARGET_SOURCE_IAP_APP1_SOC;
                    MaxBinByteCount = 0x200000;
                    MemoryOffsetOfBin = 0x0080000;
                }
                else if (FlashUpdateType == bootloader_string)
                {
                    BinFilePath = ".\\bin\\" + file_name + "_flash_" + times_str + ".bin";
                    MemoryOffsetOfBin = 0x0080000;
                    IAP_Target = (byte)Functions.IAP_target.IAP_TARGET_SOURCE_SOC;
                    MaxBinByteCount = 0x40000;
                }
                else
                {
                    throw new System.Exception("Please select Flash Update Type!");
                }
                Elf2BinCmd = ".\\exe\\tiobj2bin '" + Escape_quote(file_path) + "' '" + Escape_quote(BinFilePath) + "' .\\exe\\ofd2000 .\\exe\\hex2000 .\\exe\\mkhex4bin";
                // --intel asks for Intel HEX output, the format Get_memory_offset_of_bin expects.
                Elf2HexCmd = exe_buf + " --memwidth=16 --romwidth=16 --intel -o '" + Escape_quote(HexFilePath) + "' '" + Escape_quote(file_path) + "'";
                return 1;
            }
            else
            {
                throw new System.Exception("File format error!");
            }
        }
        /// <summary>
        /// Shows a file dialog and stores the chosen path in ElfFilePath and its file name in
        /// File_Name; returns 0 when a file was chosen and 1 on cancel, in which case both fields
        /// keep their values.
        /// </summary>
        public int Open()
        {
            OpenFileDialog fileDlg = new OpenFileDialog();
            fileDlg.Filter = "elf files(*.axf, *.out, *.bin, *.ICO, *HZK, *DzK)|*.axf;*.out;*.bin;*.ICO;*.HZK;*.DzK|All files(*.*)|*.*";

            if (fileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ElfFilePath = fileDlg.FileName;
                File_Name = System.IO.Path.GetFileName(ElfFilePath);
                return 0;
            }
            else
            {
                return 1;
            }
        }       

        /// <summary>
        /// Runs the conversion commands built by File_type_parse and throws on errors reported by
        /// PowerShell; for arm-m7 it first completes Elf2BinCmd with the RW_IRAM1 address.
        /// </summary>
        private void Run_shell_cmd()
        {
            PowerShell MyShell1 = PowerShell.Create();
            if (ElfFileType == "arm-m7")
            {
                PowerShell MyShell2 = PowerShell.Create();
                MyShell2.AddScript(ElfGetSectionSizeCmd);
                MyShell2.Invoke();
                // An error from the section listing step aborts before the listing file is read.
                if (MyShell2.Streams.Error.Count > 0)
                {
                    //something failed
                    throw MyShell2.Streams.Error[0].Exception;
                }
                MyShell2.Dispose();

                // Reads the listing line by line until a line contains SectionName; ER_IROM1_line
                // is null if no line does.
                FileStream fs = new FileStream(ElfGetSectionSizeFilePath, FileMode.Open);
                StreamReader reader = new StreamReader(fs);                
                string ER_IROM1_line;
                while (true)
                {
                     ER_IROM1_line = reader.ReadLine();
                    if (ER_IROM1_line == null) break;
                    if (ER_IROM1_line.IndexOf(SectionName) > -1)
                    {
                        break;
                    }
                }
                fs.Close();

                // In objdump -h output the columns are index, name and size, so fields[2] is the
                // section size in hex. Example: size 0x1234 with MemoryOffsetOfBin 0x8040000
                // appends RW_IRAM1=0x8041234, moving that section's address to just past the end
                // of ER_IROM1.
                string[] fields = ER_IROM1_line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                ElfGetSectionSize = UInt32.Parse(fields[2], System.Globalization.NumberStyles.HexNumber);
                Elf2BinCmd = Elf2BinCmd + "0x" + (ElfGetSectionSize + MemoryOffsetOfBin).ToString("x");
            }
            // Both commands run in one invocation; the bin and hex files exist only after Invoke
            // returns.
            MyShell1.AddScript(Elf2BinCmd);
            MyShell1.AddScript(Elf2HexCmd);
            
            MyShell1.Invoke();
            

            // All error records are joined into one exception message.
            int errorCount = MyShell1.Streams.Error.Count;
            string strErrInfo = string.Empty; ;
            if (errorCount > 0)
            {
                for (int i = 0; i < errorCount; i++)
                {
                    strErrInfo += MyShell1.Streams.Error[i].Exception.ToString();

                }
                throw new System.Exception(strErrInfo);
            }
            MyShell1.Stop();
            MyShell1.Dispose();
        }
        /// <summary>
        /// Checks the start address read from the hex file against the fixed base for ElfFileType
        /// and FlashUpdateType, the same bases File_type_parse stores in MemoryOffsetOfBin. Throws
        /// on a mismatch or an unknown update type, and does nothing for any other ElfFileType.
        /// </summary>
        private void Bin_memory_offset_valid(UInt32 base_addr)
        {
            if (ElfFileType == "arm-m7")
            {
                if (FlashUpdateType == application_string)
                { 
                    if (base_addr != 0x8000000 + 0x40000)
                    {
                        throw new System.Exception("Memory Base offset error!");
                    }
                }
                else if (FlashUpdateType == bootloader_string)
                {
                    if (base_addr != 0x8000000)
                    {
                        throw new System.Exception("Memory Base offset error!");
                    }
                }
                else
                {
                    throw new System.Exception("Please select Flash Update Type!");
                }
            }
            else if (ElfFileType == "ti-c2000")
            {
                if (FlashUpdateType == application_string)
                {
                    if (base_addr != 0x0080000)
                    {
                        throw new System.Exception("Memory Base offset error!");
                    }
                }
                else if (FlashUpdateType == bootloader_string)
                {
                    if (base_addr != 0x0080000)
                    {
                        throw new System.Exception("Memory Base offset error!");
                    }
                }
                else
                {
                    throw new System.Exception("Please select Flash Update Type!");
                }
            }
        }
        /// <summary>
        /// Reads the first 100 bytes of the Intel HEX file and builds the 32-bit start address from
        /// an extended linear address record and the data record after it. The test needs ':02' at
        /// bytes 0-2, record type '04' at bytes 7-8 and the next ':' at byte 17, which holds when
        /// the first line is 15 characters plus CRLF. Example: ":020000040804F6" then
        /// ":10000000..." gives "0804" and "0000", so 0x08040000.
        /// </summary>
        private UInt32 Get_memory_offset_of_bin()
        {
            FileStream fs;
            Byte[] hex_file_buffer_temp = new Byte[100];
            Byte[] hex_file_buffer_str = new Byte[8];
            UInt32 mem_offset_addr = 0;
            fs = new FileStream(HexFilePath, FileMode.Open);
            fs.Read(hex_file_buffer_temp, 0, 100);

            if (hex_file_buffer_temp[0] == 0x3A && hex_file_buffer_temp[1] == 0x30 && hex_file_buffer_temp[2] == 0x32 &&
                hex_file_buffer_temp[7] == 0x30 && hex_file_buffer_temp[8] == 0x34 && hex_file_buffer_temp[17] == 0x3A)
            {
                // Bytes 9-12 are the upper 16 address bits from the 04 record; bytes 20-23 are the
                // 16-bit load offset of the next record, after its ':' and two length digits.
                hex_file_buffer_str[0] = hex_file_buffer_temp[9];
                hex_file_buffer_str[1] = hex_file_buffer_temp[10];
                hex_file_buffer_str[2] = hex_file_buffer_temp[11];
                hex_file_buffer_str[3] = hex_file_buffer_temp[12];
                hex_file_buffer_str[4] = hex_file_buffer_temp[20];
                hex_file_buffer_str[5] = hex_file_buffer_temp[21];
                hex_file_buffer_str[6] = hex_file_buffer_temp[22];
                hex_file_buffer_str[7] = hex_file_buffer_temp[23];
                mem_offset_addr = UInt32.Parse(System.Text.Encoding.ASCII.GetString(hex_file_buffer_str), System.Globalization.NumberStyles.HexNumber);
                fs.Close();
                return mem_offset_addr;
            }
            else
            {
                fs.Close();
                throw new System.Exception("the Hex file, which is generate from elf file, is a wrong format");
            }
        }
        /// <summary>
        /// Writes BinBase from BinBaseSendFromOffset up to BinCount, trailer included, to a file
        /// named BinFilePath plus _add_header.bin, with _application inserted before that for a
        /// ti-c2000 application; an existing file of that name is overwritten.
        /// </summary>
        private void Add_image_header()
        {
            BinaryWriter fw;
            string addImageHeaderPath = BinFilePath;
            if (ElfFileType == "ti-c2000")
            {
                if (FlashUpdateType == application_string)
                {
                    addImageHeaderPath = addImageHeaderPath + ("_application");
                }
            }
            addImageHeaderPath = addImageHeaderPath + ("_add_header.bin");
            fw = new BinaryWriter(new FileStream(addImageHeaderPath, FileMode.Create));

            for (UInt32 j = BinBaseSendFromOffset; j < BinCount; ++j)
            {                
                fw.Write(BinBase[j]);
            }
            fw.Close();
        }
        /// <summary>
        /// Must be called after Open has set ElfFilePath. The start address is checked before the
        /// bin is read, so a build linked at the wrong base fails before any trailer is made.
        /// </summary>
        public void Parse(string flash_update_type)
        {
            FlashUpdateType = flash_update_type;
            File_type_parse(ElfFilePath);
            Run_shell_cmd();

            FileStream fs;
            BinaryReader br;
            
            UInt32 mem_offset_addr = Get_memory_offset_of_bin();
            Bin_memory_offset_valid(mem_offset_addr);

            fs = new FileStream(BinFilePath, FileMode.Open);
            br = new BinaryReader(fs);
            Int64 fil_len = fs.Length;
            // Rounds the length up to a multiple of 4 so the checksum reads whole 32-bit words;
            // for example, 1001 bytes become 1004, and BinCount becomes 1004 + 64 = 1068.
            if ((fil_len & 3) > 0)
            {
                fil_len = (fil_len & 0xFFFFFFFC) + 4;
            }
            BinCount = (UInt32)(fil_len + image_header_length);

            // The limit includes the 64-byte trailer.
            if (BinCount > MaxBinByteCount)
            {
                fs.Close();
                throw new System.Exception("Target File too large!");
            }
            BinBase = new byte[BinCount];

            // Only the payload part is requested, so the padding and trailer bytes stay zero from
            // the new array until Image_verify writes the trailer.
            br.Read(BinBase, 0, (int)BinCount - (int)image_header_length);
            Image_verify();
            Add_image_header();
            fs.Close();
        }
        /// <summary>
        /// Loads an already built binary from ElfFilePath whose last image_header_length bytes are
        /// a trailer, and checks it for the target named by flash_upgrade_type. ARM and DSP get
        /// full trailer checks; BAT only gets a test that the first trailer word is not a start
        /// address used by the other targets. Throws on an unknown target, an oversize file or any
        /// failed check.
        /// </summary>
        public void Bin_file_parse(string flash_upgrade_type)
        {
            FlashUpdateType = flash_upgrade_type;
            if (FlashUpdateType == ARM_String)
            {
                MemoryOffsetOfBin = 0x8000000+ 0x40000;
                IAP_Target = (byte)Functions.IAP_target.IAP_TARGET_SOURCE_IAP_APP1_ARM;
                MaxBinByteCount = 0x33000;
            }
            else if (FlashUpdateType == BAT_String)
            {
                MemoryOffsetOfBin = 0x0000;
                IAP_Target = (byte)Functions.IAP_target.IAP_TARGET_SOURCE_IAP_BATTERY;
                // With 0xffffffff as the limit, the size check can never reject a battery image,
                // since BinCount is a UInt32.
                MaxBinByteCount = 0xffffffff;               
            }
            else if (FlashUpdateType == DSP_String)
            {              
                IAP_Target = (byte)Functions.IAP_target.IAP_TARGET_SOURCE_IAP_APP1_SOC;
                MaxBinByteCount = 0x038000;
                MemoryOffsetOfBin = 0x084000;
            }
            else
            {
                throw new System.Exception("Upgrade target error!");
            }
            FileStream fs = new FileStream(ElfFilePath, FileMode.Open);
            BinaryReader br = new BinaryReader(fs);
            Int64 fil_len = fs.Length;
            if ((fil_len & 3) > 0)
            {
                fil_len = (fil_len & 0xFFFFFFFC) + 4;
            }

            // Unlike Parse, this adds no trailer space, because the file is expected to contain
            // the trailer already.
            BinCount = (UInt32)(fil_len);
            if (BinCount > MaxBinByteCount)
            {
                fs.Close();
                throw new System.Exception("Target File too large!");
            }
            BinBase = new byte[BinCount];
            // Padding bytes past the file length stay zero.
            br.Read(BinBase, 0, (int)BinCount);
            fs.Close();
            br.Close();

            //get verificaiton information
            Array.Copy(BinBase, BinCount - image_header_length, image_verify_buffer, 0, image_header_length );

             //start analyze verification information

            if (FlashUpdateType == ARM_String)
            {
                compare_ARM_verify_info();
            }
            else if(FlashUpdateType == DSP_String)
            {
                compare_DSP_verify_info();
            }
            else if(FlashUpdateType== BAT_String)
            {
                // The first trailer word is read little-endian, from byte 0 (low) to byte 3
                // (high).
                UInt32 tmp_address = (UInt32)(image_verify_buffer[0] | image_verify_buffer[1] << 8 | image_verify_buffer[2] << 16 | image_verify_buffer[3] << 24);
                // A battery image whose trailer starts at a DSP or ARM start address is rejected
                // as a probable wrong file. A DSP application starts at 0x84000.
                if (0x80000 == tmp_address||0x84000 == tmp_address||0x8040000 == tmp_address)
                {
                    throw new System.Exception("Suspected burning ARM or DSP files");
                }
            }
        }
        /// <summary>
        /// Writes image_verify_addr as a word at BinBase[image_verify_of_flash_addr] inside the
        /// payload, then fills the trailer. The checksum is the wrapping 32-bit sum of words from
        /// image_verify_calc_offset up to the trailer, taken after that word is written, so it
        /// includes it. The trailer gets flash_start_addr at 0, flash_len at 4, the magic bytes at
        /// 8, zero at 12, the sum at 16 and the current time text from 0x20.
        /// </summary>
        private void Image_verify_calc(UInt32 image_verify_of_flash_addr, UInt32 image_verify_calc_offset, 
            UInt32 image_verify_addr, UInt32 flash_start_addr, UInt32 flash_len)
        {
            byte[] image_addr_byte = BitConverter.GetBytes(image_verify_addr);
            BinBase[image_verify_of_flash_addr + 0] = image_addr_byte[0];
            BinBase[image_verify_of_flash_addr + 1] = image_addr_byte[1];
            BinBase[image_verify_of_flash_addr + 2] = image_addr_byte[2];
            BinBase[image_verify_of_flash_addr + 3] = image_addr_byte[3];

            UInt32 sum = 0;           
            // Example: payload words 0x00000001 and 0xFFFFFFFF sum to 0, because UInt32 addition
            // wraps in the default unchecked context.
            for (var i = image_verify_calc_offset; i < BinCount-image_header_length; i += 4)
            {
                UInt32 buf = BitConverter.ToUInt32(BinBase, (int)i);
                sum += buf;
            }
            byte[] image_other_addr_byte = BitConverter.GetBytes(flash_start_addr);
            byte[] image_len_byte = BitConverter.GetBytes(flash_len);
            byte[] image_verifylen_byte = BitConverter.GetBytes(sum);

            BinBase[BinCount - image_header_length + 0] = image_other_addr_byte[0];
            BinBase[BinCount - image_header_length + 1] = image_other_addr_byte[1];
            BinBase[BinCount - image_header_length + 2] = image_other_addr_byte[2];
            BinBase[BinCount - image_header_length + 3] = image_other_addr_byte[3];

            BinBase[BinCount - image_header_length + 4] = image_len_byte[0];
            BinBase[BinCount - image_header_length + 5] = image_len_byte[1];
            BinBase[BinCount - image_header_length + 6] = image_len_byte[2];
            BinBase[BinCount - image_header_length + 7] = image_len_byte[3];

            // Written byte by byte so that the word reads as 0xD00DFEED little-endian, the value
            // the compare methods expect.
            BinBase[BinCount - image_header_length + 8] = 0xED;
            BinBase[BinCount - image_header_length + 9] = 0xFE;
            BinBase[BinCount - image_header_length + 10] = 0x0D;
            BinBase[BinCount - image_header_length + 11] = 0xD0;

            // Bytes 12-15 are set to zero; bytes 20-31 keep their zero from allocation.
            BinBase[BinCount - image_header_length + 12] = 0;
            BinBase[BinCount - image_header_length + 13] = 0;
            BinBase[BinCount - image_header_length + 14] = 0;
            BinBase[BinCount - image_header_length + 15] = 0;

            BinBase[BinCount - image_header_length + 16] = image_verifylen_byte[0];
            BinBase[BinCount - image_header_length + 17] = image_verifylen_byte[1];
            BinBase[BinCount - image_header_length + 18] = image_verifylen_byte[2];
            BinBase[BinCount - image_header_length + 19] = image_verifylen_byte[3];

            // Each character of the time text is stored as one byte from trailer offset 0x20,
            // which leaves 32 bytes of trailer; the text's length depends on the current culture.
            string str_time = System.DateTime.Now.ToString();
            for (var i = 0; i < str_time.Length; ++i)
            {
                BinBase[BinCount - image_header_length + 0x20 + i] = (byte)str_time[i];
            }
        }
        /// <summary>
        /// Chooses where the address word goes and what start, length and checksum range the
        /// trailer describes. For arm-m7, both update types store at BinBase[1024] the flash
        /// address just past the payload; for example, 0x1000 payload bytes at 0x8040000 give
        /// 0x8041000, with trailer start 0x8040000 and length 0x1000.
        /// </summary>
        private void Image_verify()
        {
            if (ElfFileType == "arm-m7")
            {
                if (FlashUpdateType == application_string)
                {
                    Image_verify_calc(1024, 0, MemoryOffsetOfBin + BinCount - image_header_length, MemoryOffsetOfBin, BinCount - image_header_length);
                }
                else if (FlashUpdateType == bootloader_string)
                {
                    Image_verify_calc(1024, 0, MemoryOffsetOfBin + BinCount - image_header_length, MemoryOffsetOfBin, BinCount - image_header_length);
                }
            }
            else if (ElfFileType == "ti-c2000")
            {
                // For ti-c2000, byte counts are halved to form addresses and lengths. Example for
                // an application with 0x10000 payload bytes and base 0x80000: the address word
                // 0x88000 goes at BinBase[0x8000], the start is 0x80000 + 0x4000 = 0x84000, the
                // length is 0x8000 - 0x4000 = 0x4000, and both the checksum and the output begin
                // at BinBase[0x8000].
                if (FlashUpdateType == application_string)
                {
                    BinBaseSendFromOffset = 0x8000;
                    Image_verify_calc(0x8000, BinBaseSendFromOffset, 
                        (MemoryOffsetOfBin + (BinCount - image_header_length) / 2),// APP start address
                        MemoryOffsetOfBin + BinBaseSendFromOffset / 2,  //IMAGE OFFSET address
                        (BinCount - image_header_length) / 2 - 0x4000); //SPI FLASH LENGTH
                }
                else if (FlashUpdateType == bootloader_string)
                {
                    // The bootloader image is summed and written from BinBase[0], with the start
                    // at the base and a length of half the payload bytes.
                    BinBaseSendFromOffset = 0;
                    Image_verify_calc(0x8000, 0, (MemoryOffsetOfBin + (BinCount - image_header_length)/2), 
                        MemoryOffsetOfBin, (BinCount - image_header_length) / 2); 
                }
            }
        }

        /// <summary>
        /// Checks a loaded ARM binary against what Image_verify_calc writes for arm-m7. The word at
        /// BinBase[0x400] must equal MemoryOffsetOfBin plus the payload length, and the trailer
        /// must hold the start address, the payload length, the magic value and the wrapping sum of
        /// all payload words. Throws on the first mismatch, otherwise returns true.
        /// </summary>
        private bool compare_ARM_verify_info()
        {            
            //get verificaiton info should be writed to flash address
            UInt32 flash_addr_verify_start_addr = (UInt32)(BinBase[0x400] | BinBase[0x401] << 8 | BinBase[0x402] << 16 | BinBase[0x403] << 24);
            UInt32 correct_val = MemoryOffsetOfBin + BinCount - image_header_length;
            if (flash_addr_verify_start_addr != correct_val)
            {
                throw new System.Exception("The address of the verification information is incorrect. Check the upgrade file");
            }
            //check first 4bytes should be bin file start address
            UInt32 flash_start_addr = (UInt32)(image_verify_buffer[0] | image_verify_buffer[1] << 8 | image_verify_buffer[2] << 16 | image_verify_buffer[3] << 24);
            if (flash_start_addr != MemoryOffsetOfBin)
            {
                throw new System.Exception("Flash burning start address verification failed, check the bin file");
            }
            //check 4 to 7 bytes  is downgrade file length.
            UInt32 success_len = (UInt32)(image_verify_buffer[4] | image_verify_buffer[5] << 8 | image_verify_buffer[6] << 16 | image_verify_buffer[7] << 24);
            if (success_len != BinCount - image_header_length)
            {
                throw new System.Exception("File length verification failed, check the bin file");
            }
            //check 8 to 11 bytes is fixed bytes.
            UInt32 system_magic = (UInt32)(image_verify_buffer[8] | image_verify_buffer[9] << 8 | image_verify_buffer[10] << 16 | image_verify_buffer[11] << 24);
            if (0xD00DFEED!= system_magic)
            {
                throw new System.Exception("Error checking fixed bytes, please check the upgrade file");
            }
            //check 16 to 19bytes is the bin file verification bytes.
            UInt32 success_verify = (UInt32)(image_verify_buffer[0x10] | image_verify_buffer[0x11] << 8 | image_verify_buffer[0x12] << 16 | image_verify_buffer[0x13] << 24);
            UInt32 verifyV = 0;
            // The payload length is a multiple of 4 after padding, so each word read lies inside
            // the payload.
            for (UInt32 i = 0; i < BinCount - image_header_length; i += 4)
            {
                UInt32 buf = BitConverter.ToUInt32(BinBase, (int)i);
                verifyV += buf;
            }
            //comprare verification  
            if (verifyV != success_verify)
            {
                throw new System.Exception("File verification error, please check the upgrade file");
            }
            return true;

        }
        /// <summary>
        /// Makes the same trailer checks as compare_ARM_verify_info except for the word at
        /// BinBase[0x400] and the length field, which are not checked here; the sum covers all
        /// payload words from index 0.
        /// </summary>
        private bool compare_DSP_verify_info()
        {            
            //check first 4bytes should be bin file start address
            UInt32 flash_start_addr = (UInt32)(image_verify_buffer[0] | image_verify_buffer[1] << 8 | image_verify_buffer[2] << 16 | image_verify_buffer[3] << 24);
            if (flash_start_addr != MemoryOffsetOfBin)
            {
                throw new System.Exception("Flash burning start address verification failed, check the bin file");
            }
            //check 8 to 11 bytes is fixed bytes.
            UInt32 system_magic = (UInt32)(image_verify_buffer[8] | image_verify_buffer[9] << 8 | image_verify_buffer[10] << 16 | image_verify_buffer[11] << 24);
            if (0xD00DFEED != system_magic)
            {
                throw new System.Exception("Error checking fixed bytes, please check the upgrade file");
            }
            //check 16 to 19bytes is the bin file verification bytes.
            UInt32 success_verify = (UInt32)(image_verify_buffer[0x10] | image_verify_buffer[0x11] << 8 | image_verify_buffer[0x12] << 16 | image_verify_buffer[0x13] << 24);
            UInt32 verifyV = 0;
            for (UInt32 i = 0; i < BinCount - image_header_length; i += 4)
            {
                UInt32 buf = BitConverter.ToUInt32(BinBase, (int)i);
                verifyV += buf;
            }
            //comprare verification  
            if (verifyV != success_verify)
            {
                throw new System.Exception("File verification error, please check the upgrade file");
            }
            return true;
            
        }

    }
}
