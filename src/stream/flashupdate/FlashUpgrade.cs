using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Media;

using System.Timers;
using System.Windows.Threading;

using System.Management.Automation;

namespace stream.flashupdate
{
    /// <summary>
    /// Holds the whole upgrade session as instance fields; Dispose releases the timer, and the
    /// serial port stays open until Make_button_valid or readyRestart closes it.
    /// </summary>
    class FlashUpgrade : System.Windows.Window, IDisposable
    {
        /// <summary>
        /// Values for FlashUpdateStatus. The flash path walks START_FLASH_UPDATE through DONE and
        /// jumps back to START_FLASH_UPDATE on a restart. The Lcd path uses only the first four
        /// working states. 0xFF, set when an Lcd file is rejected, matches no case, so later passes
        /// do nothing. IDLE is also the key of the plain status template in the log dictionaries.
        /// </summary>
        private const byte IDLE = 0x00;
        private const byte START_FLASH_UPDATE = 0x01;
        private const byte WAIT_FOR_ARM_RESPONSE = 0x02;
        private const byte SEND_FLASH_UPDATE_COMMAND = 0x03;
        private const byte RECEIVED_RESPONSE_FROM_ARM = 0x04;
        private const byte SEND_FLASHUPDATE_DATA = 0x05;
        private const byte WAIT_DATA_WRITE_COMPLETE_FROM_ARM = 0x06;
        private const byte FLASHUPDATE_COMPLETE = 0x07;
        private const byte WAIT_RESPONSE_FLASHUPDATE_COMPLETE_STATE = 0x08;
        private const byte SEND_FLASH_IMAGE_VERIFY = 0x09;
        private const byte WAIT_FLASH_VERIFY_RESULT = 0x0A;
        private const byte SEND_RESTART_COMMAND = 0x0B;
        private const byte WAIT_ARM_RESTART_STATUS = 0x0C;
        private const byte DONE = 0x0D;

        /// <summary>
        /// Message ids written into msg_tx[1] by Msg_Packed. WaitForARMResponse is instead compared
        /// with msg_rx[1]: it is the device's ready reply, and during the data phase it makes the
        /// host start over.
        /// </summary>
        private const byte StartFlashUpdate = 0x12;
        private const byte WaitForARMResponse = 0x21;
        private const byte SendFlashUpdateCommand = 0x01;
        private const byte SendFlashUpdateData = 0x03;
        private const byte SendFlashUpdateComplete = 0x05;
        private const byte SendFlashImageVerify = 0x07;
        private const byte SendRestartCommand = 0x0B;

        /// <summary>
        /// Reply ids compared with msg_rx[1]; each one moves the flash state machine one step
        /// forward.
        /// </summary>
        private const byte ReceivedARM_FU_CommandEraseAll_OK = 0x02;
        private const byte ReceivedARM_DataWriteComplete = 0x04;
        private const byte ReceivedFlashupdateCompleteState = 0x06;
        private const byte ReceivedFlashImageVerifyNoProblem = 0x08;
        private const byte ReceivedFlashImageVerifyError = 0x09;
        private const byte ReceivedRestartNOW = 0x0C;

        /// <summary>
        /// Values of ElfFile.IAP_Target, used as outer keys of Log_Message. START_FLASH_UPDATE
        /// sends the target as the message id, the update command carries it in bytes 4-7, and
        /// Msg_Packed gives any target above STM32F103_ALL_FLASH_FU a length byte of 24 instead of
        /// 48.
        /// </summary>
        private const byte STM32F103_APPLiCATION_FU = 0x12;
        private const byte STM32F103_ALL_FLASH_FU = 0x13;

        private const byte TMS320F280049_APPLiCATION_FU = 0x14;
        private const byte TMS320F280049_ALL_FLASH_FU = 0x15;

        /// <summary>
        /// Device error ids. Com_Port_Try_Read formats a log entry for any of these six, and each
        /// one has a template in all four inner dictionaries.
        /// </summary>
        private const byte Received_MsgID_Mismatch = 0xF9;
        private const byte FlashVerifyError = 0xFA;
        private const byte FlashUnlockError = 0xFB;
        private const byte CRC_Error = 0xFC;
        private const byte FlashEraseError = 0xFD;
        private const byte FLashProgramError = 0xFE;

        /// <summary>
        /// Written by the timer thread and by readyRestart and Stop_Flashupdate; the next pass of
        /// either state machine reads it to choose its step.
        /// </summary>
        private byte FlashUpdateStatus = IDLE;

        /// <summary>
        /// Added to the chunk's offset to form the target address in Msg_Packed.
        /// </summary>
        private UInt32 BinFileMemoryAddressOffset = 0;
        private UInt32 TargetFileByteCount = 0;
        /// <summary>
        /// Index into TargetFileByteBase of the next chunk to send. It moves by 48 only after an
        /// acknowledge and is reset to ElfFile.BinBaseSendFromOffset whenever the transfer starts
        /// over.
        /// </summary>
        private UInt32 TargetFileByteOffsetNow = 0;

        private byte[] TargetFileByteBase;

        /// <summary>
        /// A count of passes, not a time: the number of unanswered passes in
        /// WAIT_DATA_WRITE_COMPLETE_FROM_ARM before the chunk is resent.
        /// </summary>
        private const UInt32 FU_TIMER_OUT = 10000;
        private UInt32 SendDataTimerOutCNT = 0;
        private string log_string_error;
        public string ex_msg;

        /// <summary>
        /// Total number of data timeouts in the session, reported by Make_button_valid.
        /// </summary>
        private UInt32 SendDataTimerOutCount = 0;

        /// <summary>
        /// Number of consecutive timeouts on the current chunk; after enough of them the whole
        /// image is sent again, and an acknowledge resets it.
        /// </summary>
        private UInt32 FramTimerOutCNT = 0;
        private UInt32 FlashImageVerifyErrorCnt = 0;

        private System.Timers.Timer FlashUpdateTimer = null;
        /// <summary>
        /// OnTimedEvent holds this lock for a whole handler call, so ticks that arrive meanwhile
        /// return at once instead of running a second pass on another thread.
        /// </summary>
        private readonly object timer_lock = new object();

        /// <summary>
        /// "Lcd" selects the screen-file path in OnTimedEvent and in Update_Progress; any other
        /// value selects the flash path.
        /// </summary>
        string update_type;

        /// <summary>
        /// Codes passed to readyRestart. NO_SHOW_TEXT_CMD suppresses the result log, and the other
        /// three select the wording in LCD_update_scuess_log_message.
        /// </summary>
        private byte NO_SHOW_TEXT_CMD = 0;
        private byte UPGRADE_NO_READY_CMD = 1;
        private byte UPGRADE_FRAME_MISS_CMD = 2;
        private byte UPGRADE_SCUESS_CMD = 3;

        /// <summary>
        /// Each frame written to or read from the port in either path is at most this many bytes,
        /// and each write sends exactly this many.
        /// </summary>
        private const byte MSG_LEN = 60;

        // data from arm
        private readonly byte[] msg_rx = new byte[MSG_LEN];

        // msg send to arm
        private readonly byte[] msg_tx = new byte[MSG_LEN];

        //u8 -- > u32 
        private readonly UInt32[] msg_rx_u32 = new UInt32[MSG_LEN / 4];

        /// <summary>
        /// Port name saved by Start_FlashUpdate; the flash path checks for it again while waiting
        /// for the device.
        /// </summary>
        private  string CurrentCOM = string.Empty;

        /**
         * elf file to write to stm32/tms320f280049
         */
        public FileProcess ElfFile = null;

        /**
         * USB CDC ACM
         */
        public SerialPort CDC_Port = null;

        private Dictionary<byte, string> Log_Message_c2000_boot = new Dictionary<byte, string>();
        private Dictionary<byte, string> Log_Message_c2000_app = new Dictionary<byte, string>();

        private Dictionary<byte, string> Log_Message_arm_boot = new Dictionary<byte, string>();
        private Dictionary<byte, string> Log_Message_arm_app = new Dictionary<byte, string>();

        /// <summary>
        /// Two-level lookup: IAP target, then device error id or IDLE, giving a format string with
        /// placeholders {0} to {13}. A target or id that is not a key makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<byte, Dictionary<byte, string>> Log_Message = new Dictionary<byte, Dictionary<byte, string>>();
        
        /// <summary>
        /// Target of every window update; a null value makes the first button or text access throw.
        /// </summary>
        public Hybrid.MainWindow FlashUpdateWindow = null;

        /// <summary>
        /// Incremented once per pass; the Lcd path acts only on passes where it is a multiple of
        /// LCD_Write_Interval.
        /// </summary>
        uint timer_cnt = 0;
 
        /// <summary>
        /// While true, OnTimedEvent runs passes back to back in one call instead of one per tick;
        /// the flash path sets it for the data phase.
        /// </summary>
        bool is_loop = false;
		/// <summary>
		/// Never below 5 through setLCD_Write_Interval, which also keeps the divisions by it in
		/// LCD_update_timer_out_process away from zero.
		/// </summary>
		byte LCD_Write_Interval = 5;
		byte[] Lcd_TX_msg1 = new byte[MSG_LEN];
		byte[] Lcd_RX_msg1 = new byte[MSG_LEN];
        
        /// <summary>
        /// Counts Lcd passes spent waiting for a reply; LCD_update_timer_out_process compares it
        /// with 625 / LCD_Write_Interval.
        /// </summary>
        int Lcd_rx_readflag = 0;
        int sendFlag = 0;
        /// <summary>
        /// Next index into lcd_file_data; Msg_send advances it and Update_Progress turns it into a
        /// percentage.
        /// </summary>
        int bufferoffset = 0;

        /// <summary>
        /// Number of one-second waits for the device's ready reply; the count passes 60 at timeout.
        /// </summary>
        uint connect_cnt = 0;
        /// <summary>
        /// Holds DateTime.Now.Ticks when the data phase starts, then the elapsed ticks (100 ns
        /// units) when the last chunk is acknowledged; Make_button_valid divides by it to get bytes
        /// per second.
        /// </summary>
        double fu_100m_us = 1;
        byte[] lcd_file_data;
        /// <summary>
        /// Length of the Lcd file in bytes, set by File_count and compared with the count reported
        /// by the screen.
        /// </summary>
        uint lenth;
        uint progress_value = 0;
		int msg_byte_to_read;
        string HybridBootLoaderFilePath = string.Empty;
        string HybridAppFilePath = string.Empty;
        /**
         * 彩屏升级辅助函数
        */
        private ushort[] crc16L = {0x0000, 0xC0C1, 0xC181, 0x0140, 0xC301, 0x03C0,
                              0x0280, 0xC241, 0xC601, 0x06C0, 0x0780, 0xC741,
                              0x0500, 0xC5C1, 0xC481, 0x0440};
        /// <summary>
        /// CRC16 indexes crc16L with the low nibble and this table with the high nibble of each
        /// mixed value.
        /// </summary>
        ushort[] crc16H = {0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00,
                          0x2800, 0xE401, 0xA001, 0x6C00, 0x7800, 0xB401,
                          0x5000, 0x9C01, 0x8801, 0x4400};

        /// <summary>
        /// Fills the log dictionaries before anything can look them up, and takes the owner window
        /// as the target of all window updates.
        /// </summary>
        public FlashUpgrade()
        {
            Add_log_message();
            FlashUpdateWindow = (Hybrid.MainWindow)this.Owner;
        }

        /// <summary>
        /// Signatures used with Dispatcher.Invoke so that timer-thread code can run readyRestart,
        /// Update_Progress and the other window methods on the UI thread.
        /// </summary>
        private delegate void DispatcherDelegate(byte cmd);
        private delegate void TimerDispatcherDelegate();


        private void rebootBtn_Enable()
        {
            FlashUpdateWindow.rebootBtn.IsEnabled = true;
        }

        /**
         * CRC校验算法
         */
        private ushort CRC16(ushort seed, byte[] buffer, UInt32 length)
        {
            // For each of the first length bytes, XORs the byte into the running value, shifts the
            // old value right by 8, and folds in one entry per nibble of the mixed value. length
            // must not exceed buffer.Length; File_count seeds it with 0xFFFF and passes the file
            // length.
            ushort crc = seed;
            ushort c1;
            for (int i = 0; i < length; i++)
            {
                c1 = buffer[i]; c1 ^= crc; crc >>= 8;
                crc ^= crc16L[c1 & 0x0f];
                crc ^= crc16H[(c1 >> 4) & 0x0f];
            }
            return crc;
        }


        /// <summary>
        /// Byte.Parse throws on text that is not a number from 0 to 255; smaller values are raised
        /// to 5.
        /// </summary>
        public void setLCD_Write_Interval(string value) {
            LCD_Write_Interval = Byte.Parse(value);
			if (LCD_Write_Interval < 5)
                LCD_Write_Interval = 5;
        }

        /**
         * 字符串中提取数字
         */
        public int get_id(string file_name)
        {
            // Returns the run of digits at the very start of the name, or -1 for null or when the
            // name does not begin with a digit. iLast is the index a digit must have to count, and
            // it only advances on a counted digit, so later digits are ignored. times starts at 1,
            // so the first multiply leaves 0. Example: "12_a.bin" gives 1, then 12, and the 2 in
            // "a2.bin" gives -1.
            int result = 0;
            int times = 1;//注意是1不是0哦！*/
            int count = 0;
            int iLast = 0;
            if (file_name == null)return -1;
            for (int i = 0; i < file_name.Length; i++)
                if (file_name[i] >= '0' && file_name[i] <= '9')//获取数字
                {
                    if (iLast == i) //防止截断不好的数字
                    {
                        ++count;
                        result *= times;
                        result += file_name[i] - '0';
                        times = 10;
                        ++iLast;
                    }
                }
            if (count == 0) return -1;
            return result;
        }

        /// <summary>
        /// Ends an Lcd run: stops looping and the timer, resets the piece offset and wait counter,
        /// returns to START_FLASH_UPDATE, re-enables the buttons, logs the result unless told not
        /// to, and closes the port. It touches controls, so timer-thread callers reach it through
        /// Dispatcher.Invoke.
        /// </summary>
        void readyRestart(byte cmd) {
            is_loop = false;
            if (FlashUpdateTimer != null)
            {
                FlashUpdateTimer.Enabled = false;
            }
            bufferoffset = 0;
            Lcd_rx_readflag = 0;
            FlashUpdateStatus = START_FLASH_UPDATE;
            FlashUpdateWindow.upgradeBtn.IsEnabled = true;
            FlashUpdateWindow.openFileBtn.IsEnabled = true;
            FlashUpdateWindow.rebootBtn.IsEnabled = true;
			if (cmd != NO_SHOW_TEXT_CMD) {
                LCD_update_scuess_log_message(cmd);
            }
            // Cleared here so that a later flash run starts its connection count at zero.
            connect_cnt = 0;
            if (CDC_Port != null && CDC_Port.IsOpen)
                CDC_Port.Close();
        }
        
        /*
         * 发送重启命令
         */
        public void SendRestartCmd()
        {
            // Sets byte 2 to 7, the count of payload bytes at indexes 8-14. Bytes not assigned
            // here keep the values left in the shared Lcd_TX_msg1 by earlier frames. CDC_Port must
            // already be open.
            Lcd_TX_msg1[0] = 0x06;
            Lcd_TX_msg1[1] = 0xFF;
            Lcd_TX_msg1[3] = 0x00;
            Lcd_TX_msg1[2] = 0x07;
            Lcd_TX_msg1[8] = 0x5A;
            Lcd_TX_msg1[9] = 0xA5;
            Lcd_TX_msg1[10] = 0x04;
            Lcd_TX_msg1[11] = 0x80;
            Lcd_TX_msg1[12] = 0xEE;
            Lcd_TX_msg1[13] = 0x5A;
            Lcd_TX_msg1[14] = 0xA5;
            CDC_Port.Write(Lcd_TX_msg1, 0, MSG_LEN);
        }

        /*
         * 音量设置
         */
        public void setVolume(byte value) {
            // Same framing as SendRestartCmd with 6 payload bytes at indexes 8-13, the last of
            // them the volume value.
            Lcd_TX_msg1[0] = 0x06;
            Lcd_TX_msg1[1] = 0xFF;
            Lcd_TX_msg1[3] = 0x00;
            Lcd_TX_msg1[2] = 0x06;
            Lcd_TX_msg1[8] = 0x5A;
            Lcd_TX_msg1[9] = 0xA5;
            Lcd_TX_msg1[10] = 0x03;
            Lcd_TX_msg1[11] = 0x80;
            Lcd_TX_msg1[12] = 0x02;
            Lcd_TX_msg1[13] = value;
            CDC_Port.Write(Lcd_TX_msg1, 0, MSG_LEN);
        }

        private void LCD_update_scuess_log_message(byte cmd) {
            // The screen's received byte count is read big-endian from reply bytes 20-22; for
            // example 0x00, 0x01, 0x00 gives 256. The run is reported successful only when that
            // count equals lenth and cmd is UPGRADE_SCUESS_CMD.
            uint recived_byte = (uint)(Lcd_RX_msg1[22] | Lcd_RX_msg1[21] << 8 | Lcd_RX_msg1[20] << 16);
            string msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "\n" + "File path: " + ElfFile.ElfFilePath + "\n";
            string msg_end;
            string file_type;
            // Names without an underscore are reported as font files, matching the split
            // File_count makes when it builds the header.
            if (!ElfFile.File_Name.Contains("_"))
                file_type = "font file";
            else
                file_type = "image file";

            if (recived_byte == lenth && cmd == UPGRADE_SCUESS_CMD)
                msg_end = "File burning result:     successful";
            else{
                msg_end = "File burning result:     failed ! ! ! ! ! !";
                if (cmd == UPGRADE_NO_READY_CMD)
                    msg_end = msg_end + "\n" + "Maybe not switch to upgrade mode";
                
            }
            msg = msg + "File type: " + file_type + "\n" 
                    + "File size: " + lenth + " bytes" + "\n"
                    + "Color screen receiving length: " + recived_byte + "bytes" + "\n"
                    + "File Index: " + get_id(ElfFile.File_Name) + "\n"
                    + "File data burning interval: " + (LCD_Write_Interval * 16) + "ms" + "\n" + msg_end + "\n";
            // Clearing the reply buffer means the next run's ready check cannot match a marker
            // left in bytes 23-24 by this run.
            Array.Clear(Lcd_RX_msg1, 0, Lcd_RX_msg1.Length);
            FlashUpdateWindow.showText.Text = FlashUpdateWindow.showText.Text + msg + "\n";
        }
		/**
         * Lcd_update_function()中的函数封装
         * 报错信息等
        */
        void MessageBox_ErrorHint(string str) {
            // readyRestart runs first so the buttons and state are reset; the message box then
            // blocks the timer thread, which still holds timer_lock, so ticks that arrive
            // meanwhile are skipped.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherDelegate(readyRestart), NO_SHOW_TEXT_CMD);
            System.Windows.Forms.MessageBox.Show(str, "System Message", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Hand); 
        }


        /*
         * 彩屏升级
         */
        void Lcd_update_function()
        {
            // A closed port ends the run; the exception reaches the catch in OnTimedEvent, which
            // shows its message.
            if (!CDC_Port.IsOpen)
            {
                is_loop = false;
                FlashUpdateTimer.Enabled = false;
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherDelegate(readyRestart), NO_SHOW_TEXT_CMD);
                throw new Exception("USB HOST: Failed to connnected!  " + DateTime.Now.ToString());
            }
            // With an interval of 5, only passes 5, 10, 15 and so on do any work. The Lcd path
            // never sets is_loop, so each tick makes one pass.
            if (timer_cnt % LCD_Write_Interval != 0)
                return;

            switch (FlashUpdateStatus)
            {
                case START_FLASH_UPDATE:
                    // On a rejected file, MessageBox_ErrorHint has already stopped the timer and
                    // reset the state; 0xFF then parks the state machine so no pass reaches the
                    // default progress update.
                    if (File_count(ElfFile.ElfFilePath) == -1)
                    {
                        FlashUpdateStatus = 0xFF;
                        return;
                    }
                    Trace.WriteLine("start wrote data...");
                    // Sends the header File_count built; its length and CRC cover the whole file.
                    CDC_Port.Write(Lcd_TX_msg1, 0, MSG_LEN);
                    FlashUpdateStatus = WAIT_FOR_ARM_RESPONSE;
                    bufferoffset = 0;
                    Lcd_rx_readflag = 0;
                    break;
                case WAIT_FOR_ARM_RESPONSE:

					// Reads at most one frame into Lcd_RX_msg1 from index 0; the screen is ready
					// when bytes 23 and 24 are both 0xFF.
					msg_byte_to_read = CDC_Port.BytesToRead > MSG_LEN ? MSG_LEN : CDC_Port.BytesToRead;
					if (msg_byte_to_read>0)
                   {
                        CDC_Port.Read(Lcd_RX_msg1, 0, msg_byte_to_read);
                        if (Lcd_RX_msg1[23] == 0xFF && Lcd_RX_msg1[24] == 0xFF)
                        {
                            FlashUpdateStatus = SEND_FLASH_UPDATE_COMMAND;
                        }
                    }
                    // Runs on every pass in this state, including the pass that saw the marker;
                    // SEND_FLASH_UPDATE_COMMAND resets the counter once the last piece is handed
                    // over.
                    LCD_update_timer_out_process(UPGRADE_NO_READY_CMD);
                    break;
                case SEND_FLASH_UPDATE_COMMAND:
                    // Msg_send returns 2 for a full 52-byte piece, so the state stays and the next
                    // acting pass sends more. It returns 1 for a shorter last piece, which is
                    // written before moving on, and 0 when the length is a multiple of 52 and
                    // nothing is left. Example, 120 bytes: 52, 52, then 1 with 16 bytes.
                    sendFlag = Msg_send();
                    if (sendFlag == 2)
                        CDC_Port.Write(Lcd_TX_msg1, 0, MSG_LEN);
                    else if (sendFlag == 1)
                    {
                        CDC_Port.Write(Lcd_TX_msg1, 0, MSG_LEN);
                        FlashUpdateStatus = RECEIVED_RESPONSE_FROM_ARM;
                        Lcd_rx_readflag = 0;
                    }
                    else if (sendFlag == 0)
                    {
                        FlashUpdateStatus = RECEIVED_RESPONSE_FROM_ARM;
                        Lcd_rx_readflag = 0;
                    }
                    break;
                case RECEIVED_RESPONSE_FROM_ARM:
					msg_byte_to_read = CDC_Port.BytesToRead > MSG_LEN ? MSG_LEN : CDC_Port.BytesToRead;
					if (msg_byte_to_read > 0)
					{
						CDC_Port.Read(Lcd_RX_msg1, 0, msg_byte_to_read);
						// The same 0xFF, 0xFF marker in bytes 23-24 now means the screen has taken
						// the whole file; the break leaves the switch, so no timeout is counted on
						// this pass.
						if (Lcd_RX_msg1[23] == 0xFF && Lcd_RX_msg1[24] == 0xFF)
						{
							this.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherDelegate(readyRestart), UPGRADE_SCUESS_CMD);
							break;
						}
					}
                    // Failing to see the marker in time is logged as a failed burn through
                    // readyRestart.
                    LCD_update_timer_out_process(UPGRADE_FRAME_MISS_CMD);
                    break;
                default:
                    return;
            }
            // Reached only after a state did its work; Invoke blocks until the UI thread has
            // redrawn the progress.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(Update_Progress));
        }

        /*
         * 读取升级文件
         */
        public int File_count(string file_path) {
            // Takes the last four characters of the path as the extension, compared
            // case-sensitively; a path shorter than four characters makes Remove throw, and
            // OnTimedEvent logs it.
            switch (ElfFile.ElfFilePath.Remove(0, ElfFile.ElfFilePath.Length - 4)) {
                case ".bin":
                case ".ICO":
                case ".HZK":
                case ".Dzk" :
                case ".DZK":
                    break;
                default:
                    MessageBox_ErrorHint("请选择正确的升级文件！");
                    return -1;
            }

            // The whole file is held in lcd_file_data for the CRC and for Msg_send.
            FileStream fstreeam = new FileStream(ElfFile.ElfFilePath, FileMode.Open, FileAccess.Read);
            lenth = (uint)fstreeam.Length;
            //图片校验
            if (ElfFile.File_Name.Contains("_"))
            {
                if (lenth != 153600) {
                    fstreeam.Close();
                    MessageBox_ErrorHint("图片文件？转成bin正确？");
                    return -1;
                }
            }
            lcd_file_data = new byte[lenth];
            fstreeam.Read(lcd_file_data, 0, (int)lenth);
            fstreeam.Close();

            Lcd_TX_msg1[0] = 0x06;
            // The leading number of the file name goes into header byte 1 and payload byte 18; a
            // name that does not start with a digit is rejected.
            int file_id = get_id(ElfFile.File_Name);
            switch (file_id) {
                case -1:
                    MessageBox_ErrorHint("请选择正确的彩屏升级文件！");
                    return -1;
                default:
                    Lcd_TX_msg1[1] = (byte)file_id;
                    break;
            }
            
            // Byte 2 is the count of payload bytes from index 8: 0x11 = 17 covers indexes 8-24.
            // Msg_send later replaces it with the length of each piece.
            Lcd_TX_msg1[2] = 0x11;
            Lcd_TX_msg1[3] = 0x00;
            // Font and image headers differ only in byte 4 or byte 7 and in byte 16; the CRC and
            // length fields are filled the same way in both branches.
            if (!ElfFile.File_Name.Contains("_")) {
                Lcd_TX_msg1[4] = 0x01;
                Lcd_TX_msg1[8] = 0x5A;
                Lcd_TX_msg1[9] = 0xA5;
                Lcd_TX_msg1[10] = 0x0E;
                Lcd_TX_msg1[11] = 0x80;
                Lcd_TX_msg1[12] = 0x60;
                Lcd_TX_msg1[13] = 0xE7;
                Lcd_TX_msg1[14] = 0x7E;
                Lcd_TX_msg1[15] = 0x00;
                Lcd_TX_msg1[16] = 1;
                Lcd_TX_msg1[17] = 0x00;
                Lcd_TX_msg1[18] = (byte)file_id;
                // The CRC over the whole file is stored high byte first, and the length is stored
                // big-endian in bytes 21-24; for example 153600 = 0x00025800 is written as 00 02
                // 58 00.
                Lcd_TX_msg1[19] = (byte)(CRC16(0xFFFF, lcd_file_data, lenth) >> 8);
                Lcd_TX_msg1[20] = (byte)(CRC16(0xFFFF, lcd_file_data, lenth) & 0xff);
                Lcd_TX_msg1[21] = (byte)((lenth >> 24) & 0xff);
                Lcd_TX_msg1[22] = (byte)((lenth >> 16) & 0xff);
                Lcd_TX_msg1[23] = (byte)((lenth >> 8) & 0xff);
                Lcd_TX_msg1[24] = (byte)(lenth & 0xff);
                
            }
            else {
                Lcd_TX_msg1[7] = 0x00;
                Lcd_TX_msg1[8] = 0x5A;
                Lcd_TX_msg1[9] = 0xA5;
                Lcd_TX_msg1[10] = 0x0E;
                Lcd_TX_msg1[11] = 0x80;
                Lcd_TX_msg1[12] = 0x60;
                Lcd_TX_msg1[13] = 0xE7;                
				Lcd_TX_msg1[14] = 0x7E;
				Lcd_TX_msg1[15] = 0x00;
                Lcd_TX_msg1[16] = 0x00;
                Lcd_TX_msg1[17] = 0x00;
				Lcd_TX_msg1[18] = (byte)file_id;
				Lcd_TX_msg1[19] = (byte)(CRC16(0xFFFF, lcd_file_data, lenth) >> 8);
				Lcd_TX_msg1[20] = (byte)(CRC16(0xFFFF, lcd_file_data, lenth) & 0xff);
				Lcd_TX_msg1[21] = (byte)((lenth >> 24) & 0xff);
                Lcd_TX_msg1[22] = (byte)((lenth>>16)&0xff);
                Lcd_TX_msg1[23] = (byte)((lenth >> 8) & 0xff);
                Lcd_TX_msg1[24] = (byte)(lenth & 0xff);
            }
            return 0;
        }


        /**
         * 彩屏消息
         */
        int Msg_send() {
            // Byte 2 = 0x34 = 52 payload bytes copied from bufferoffset into indexes 8-59. When
            // the data runs out partway, byte 2 becomes the remainder and bytes past it keep the
            // previous piece's data.
            Lcd_TX_msg1[3] = 0;
            Lcd_TX_msg1[2] = 0x34;
            for (int i = 0; i < 52; i++)
            {
                if (bufferoffset < lcd_file_data.Length)
                {
                    Lcd_TX_msg1[8 + i] = lcd_file_data[bufferoffset++];
                }
                else
                {
                    // The remainder decides the return: 120 % 52 = 16 gives 1 with byte 2 = 16,
                    // and 104 % 52 = 0 gives 0 because the last full piece was already sent.
                    if ((lcd_file_data.Length % 52) != 0)
                    {
                        Lcd_TX_msg1[2] = (byte)(lcd_file_data.Length % 52);
                        return 1;
                    }
                    else
                        return 0;
                }
            }
            return 2;

        }
		
        /**
         * 彩屏消息发送一次后计时器
         */
        void LCD_update_timer_out_process(byte cmd) {
            // Counts acting passes, which come every LCD_Write_Interval ticks, so the timeout
            // comes after about 625 ticks whatever the interval. Example: interval 5 gives a limit
            // of 125, so the 126th pass, near tick 630, calls readyRestart, which resets the
            // counter.
            Lcd_rx_readflag++;
            if (Lcd_rx_readflag > 625 / LCD_Write_Interval)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherDelegate(readyRestart),cmd);
            }
        }
		  
        /**
         *      传数据
        */
        private void Convert_byte_to_u32(byte[] src, UInt32[] dest, UInt32 byte_size)
        {
            // Packs each group of four bytes little-endian into one word; for example 0x78, 0x56,
            // 0x34, 0x12 gives 0x12345678. byte_size must be a multiple of 4 and no larger than
            // src; 60 fills 15 words.
            UInt32 dat;
            for (int i = 0; i < byte_size; i += 4)
            {
                dat = src[i];
                dest[i / 4] = dat;
                dat = src[i + 1];
                dest[i / 4] |= dat << 8;
                dat = src[i + 2];
                dest[i / 4] |= dat << 16;
                dat = src[i + 3];
                dest[i / 4] |= dat << 24;
            }
        }

        private void Add_log_message()
        {
            // The application and all-flash targets of one chip map to different inner
            // dictionaries that hold the same templates.
            Log_Message.Add(STM32F103_APPLiCATION_FU, Log_Message_arm_app);
            Log_Message.Add(STM32F103_ALL_FLASH_FU, Log_Message_arm_boot);

            Log_Message.Add(TMS320F280049_APPLiCATION_FU, Log_Message_c2000_app);
            Log_Message.Add(TMS320F280049_ALL_FLASH_FU, Log_Message_c2000_boot);

            // Placeholders {0}-{13} are filled from msg_rx_u32[1]-[14], that is reply bytes 4-59;
            // word 0 holds the class and id bytes and is not printed.
            string Log_General = "flash update status: {0}\r\n" +
                                  "flash update base addr: 0x{1:x8}\r\n" +
                                  "next program address: 0x{2:x8}\r\n" +
                                  "received program addr: 0x{3:x8}\r\n" +
                                  "current program addr: 0x{4:x8}\r\n" +
                                  "post response program addr: 0x{5:x8}\r\n" +
                                  "err id: 0x{6:x8}\r\n" +
                                  "err code: 0x{7:x8}\r\n" +
                                  "msg resend cnt: {8}\r\n" +
                                  "crc err cnt: {9}\r\n" +
                                  "verify image err cnt: {10}\r\n" +
                                  "received crc err cnt: {11}\r\n" +
                                  "response retry cnt: {12}\r\n"+
                                  "spi over run cnt: {13}"; //iap module status


            string c2000_flash_verify_err = "ERROR: Flash Verify Error!!!\r\n" + Log_General;
            string c2000_flash_unlock_err = "ERROR: Flash Unlock Error!!!\r\n" + Log_General;
            string c2000_send_image_crc_err = "ERROR: Send Image CRC Error!!!\r\n" + Log_General;
            string c2000_flash_erase_err = "ERROR: Flash Erase Error!!!\r\n" + Log_General;
            string c2000_flash_program_err = "ERROR: Flash Program Error!!!\r\n" + Log_General;
            string c2000_received_msgid_mismatch = "ERROR: Received msg mismatch!!!\r\n" + Log_General;

            Log_Message_c2000_app.Add(Received_MsgID_Mismatch, c2000_received_msgid_mismatch);
            Log_Message_c2000_app.Add(FlashVerifyError, c2000_flash_verify_err);
            Log_Message_c2000_app.Add(FlashUnlockError, c2000_flash_unlock_err);
            Log_Message_c2000_app.Add(CRC_Error, c2000_send_image_crc_err);
            Log_Message_c2000_app.Add(FlashEraseError, c2000_flash_erase_err);
            Log_Message_c2000_app.Add(FLashProgramError, c2000_flash_program_err);
            // IDLE maps to the template without an error line; Log_current_status gets it when
            // msg_rx[1] has been cleared to 0.
            Log_Message_c2000_app.Add(IDLE, Log_General);

            Log_Message_c2000_boot.Add(Received_MsgID_Mismatch, c2000_received_msgid_mismatch);
            Log_Message_c2000_boot.Add(FlashVerifyError, c2000_flash_verify_err);
            Log_Message_c2000_boot.Add(FlashUnlockError, c2000_flash_unlock_err);
            Log_Message_c2000_boot.Add(CRC_Error, c2000_send_image_crc_err);
            Log_Message_c2000_boot.Add(FlashEraseError, c2000_flash_erase_err);
            Log_Message_c2000_boot.Add(FLashProgramError, c2000_flash_program_err);
            Log_Message_c2000_boot.Add(IDLE, Log_General);

            string Log_stm32_app = "current iap target: {0}\r\n" +
                                    "fu status: {1}\r\n" +
                                    "fu addr base: 0x{2:x8}\r\n" +
                                    "fu current address: 0x{3:x8}\r\n" +
                                    "fu next address: 0x{4:x8}\r\n" +
                                    "is received usb msg: {5}\r\n" +
                                    "host resend num: {6}\r\n" +
                                    "image verify err num: {7}\r\n" +
                                    "current received program addr from mcu: {8}\r\n"+
                                    "err id: 0x{9:x8}\r\n" +
                                    "err code: 0x{10:x8}\r\n" +
                                    "reserved: {11}\r\n" +
                                    "reserved: {12}\r\n" +
                                    "reserved: {13}";

            string stm32_flash_verify_err = "ERROR: Flash Verify Error!!!\r\n" + Log_stm32_app;
            string stm32_flash_unlock_err = "ERROR: Flash Unlock Error!!!\r\n" + Log_stm32_app;
            string stm32_send_image_crc_err = "ERROR: Send Image CRC Error!!!\r\n" + Log_stm32_app;
            string stm32_flash_erase_err = "ERROR: Flash Erase Error!!!\r\n" + Log_stm32_app;
            string stm32_flash_program_err = "ERROR: Flash Program Error!!!\r\n" + Log_stm32_app;
            string stm32_received_msgid_mismatch = "ERROR: Received msg mismatch!!!\r\n" + Log_stm32_app;

            Log_Message_arm_app.Add(Received_MsgID_Mismatch, stm32_received_msgid_mismatch);
            Log_Message_arm_app.Add(FlashVerifyError, stm32_flash_verify_err);
            Log_Message_arm_app.Add(FlashUnlockError, stm32_flash_unlock_err);
            Log_Message_arm_app.Add(CRC_Error, stm32_send_image_crc_err);
            Log_Message_arm_app.Add(FlashEraseError, stm32_flash_erase_err);
            Log_Message_arm_app.Add(FLashProgramError, stm32_flash_program_err);
            Log_Message_arm_app.Add(IDLE, Log_stm32_app);

            Log_Message_arm_boot.Add(Received_MsgID_Mismatch, stm32_received_msgid_mismatch);
            Log_Message_arm_boot.Add(FlashVerifyError, stm32_flash_verify_err);
            Log_Message_arm_boot.Add(FlashUnlockError, stm32_flash_unlock_err);
            Log_Message_arm_boot.Add(CRC_Error, stm32_send_image_crc_err);
            Log_Message_arm_boot.Add(FlashEraseError, stm32_flash_erase_err);
            Log_Message_arm_boot.Add(FLashProgramError, stm32_flash_program_err);
            Log_Message_arm_boot.Add(IDLE, Log_stm32_app);
        }

        public void Open_Serial_Port(string port_name)
        {
            // Each call builds a new SerialPort at 115200 baud, 8 data bits, no parity, one stop
            // bit.
            CDC_Port = new SerialPort()
            {
                BaudRate = 115200,
                PortName = port_name,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One
            };

            // Open only runs for a name the system lists; any other name throws, and
            // Start_FlashUpdate passes that exception to its caller.
            if (SerialPort.GetPortNames().Contains(port_name))
            {
                CDC_Port.Open();
                // An exception from the first Open propagates; this retry runs only when Open
                // returned without the port being open.
                if (!CDC_Port.IsOpen)
                {
                    try
                    {
                        CDC_Port.Open();
                    }
                    catch (Exception e)
                    {
                        System.Windows.Forms.MessageBox.Show("Serial port opening failed！" + e.Message);
                    }
                }
            }
            else
            {
                throw new Exception("Without port name " + port_name);
            }
        }

        private void Msg_Packed(byte msg_class, byte msg_id)
        {
            // Works on a copy so that packing never moves the real offset; only an acknowledge in
            // Flash_update_function does.
            UInt32 TargetFileByteOffsetNowCopy = TargetFileByteOffsetNow;
            UInt32 StartDataAddr = 0;
            if(ElfFile.ElfFileType == "ti-c2000")
            {
                // For the ti-c2000 file type the byte offset is halved before the base is added;
                // for example offset 96 with base 0x8000 gives 0x8030, where other types give
                // 0x8060.
                StartDataAddr = (TargetFileByteOffsetNow / 2) + BinFileMemoryAddressOffset;
            }
            else{
                StartDataAddr = TargetFileByteOffsetNow + BinFileMemoryAddressOffset;
            }

            // Bytes 0 and 1 are set for every message; for ids other than SendFlashUpdateData the
            // rest of msg_tx keeps its previous contents.
            msg_tx[0] = msg_class;
            msg_tx[1] = msg_id;

            if (SendFlashUpdateData == msg_id)
            {
                if(ElfFile.IAP_Target > STM32F103_ALL_FLASH_FU)
                    msg_tx[2] = 24;
                else
                    msg_tx[2] = 48;
                // Byte 3 is zero and the address is written little-endian into bytes 4-7.
                msg_tx[3] = 0;
                msg_tx[4] = (byte)StartDataAddr;
                msg_tx[5] = (byte)(StartDataAddr >> 8);
                msg_tx[6] = (byte)(StartDataAddr >> 16);
                msg_tx[7] = (byte)(StartDataAddr >> 24);

                // When 48 or more bytes remain, copy_cnt is 56, so indexes 8-55 carry 48 bytes;
                // otherwise only the remainder is copied. Example: count 100 and offset 96 give 4
                // + 8 = 12, so bytes 8-11.
                UInt32 copy_cnt = ((TargetFileByteCount - TargetFileByteOffsetNow + 1) > 48) ? 56 : (TargetFileByteCount - TargetFileByteOffsetNow + 8);

                for (UInt32 i = 8; i < copy_cnt; i++)
                {
                    // Also stops at the end of TargetFileByteBase, whatever copy_cnt says.
                    if (TargetFileByteOffsetNowCopy > TargetFileByteBase.Length - 1)
                    {
                        break;
                    }
                    msg_tx[i] = TargetFileByteBase[TargetFileByteOffsetNowCopy];
                    TargetFileByteOffsetNowCopy++;
                }
            }
        }

        public void Start_FlashUpdate(string current_com, string flash_update_type)
        {
            // Saves the port and type that later passes read.
            CurrentCOM = current_com;
            update_type = flash_update_type;
            if (ElfFile == null)
            {
                throw new Exception("Please select target file!");
            }
            // Only the flash path parses the ELF file; the Lcd path reads its file in File_count
            // on the first pass.
            if (flash_update_type != "Lcd")
            {
                //解析elf
                ElfFile.Parse(flash_update_type);
                //接收bin文件
                TargetFileByteBase = ElfFile.BinBase;
                TargetFileByteCount = ElfFile.BinCount;
                //区分stm32-c2000
                BinFileMemoryAddressOffset = ElfFile.MemoryOffsetOfBin;
                TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;
            }
     
            // A port name that is not listed throws out of this method; a port that is listed but
            // did not open only produces a message, and the timer is still started.
            Open_Serial_Port(CurrentCOM);   //串口链接
            if (!CDC_Port.IsOpen)
            {
                System.Windows.Forms.MessageBox.Show("串口打开失败");
            }

            FlashUpdateStatus = START_FLASH_UPDATE;

            // Any earlier timer is released before a new one is attached, so only one timer calls
            // OnTimedEvent.
            if (FlashUpdateTimer != null) FlashUpdateTimer.Dispose();
            FlashUpdateTimer = new System.Timers.Timer();
            FlashUpdateTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            // Starts at 1 ms; the flash path raises it to 1000 ms while waiting for the ready
            // reply and sets it back to 1 ms after.
            FlashUpdateTimer.Interval = 1;                              //对ARM的10ms间隔进行校正
            FlashUpdateTimer.Enabled = true;

        }

        private void Clear_RX_Msg()
        {
            // MSG_LEN / 30 = 2, so only msg_rx[0] and msg_rx[1], the class and id that every state
            // tests, are zeroed; this keeps one reply from being matched twice.
            for (UInt32 i = 0; i < MSG_LEN / 30; i++)
            {
                msg_rx[i] = 0;
            }
        }


        /** try read data from arm
         *  同下位机通讯函数
         */
        private void Com_Port_Try_Read()
        {
            // A closed port stops the session and restores the buttons on the UI thread; the
            // exception ends the handler call.
            if (!CDC_Port.IsOpen)
            {
                is_loop = false;
                FlashUpdateTimer.Enabled = false;
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(Make_button_valid));
                throw new Exception("USB HOST: Failed to connnected!  " + DateTime.Now.ToString());
            }
            // Reads at most one frame into msg_rx from index 0; when nothing arrives, msg_rx keeps
            // its last contents apart from any bytes already cleared.
            int receive_byte = (CDC_Port.BytesToRead > MSG_LEN)? MSG_LEN : CDC_Port.BytesToRead;
            if (receive_byte > 0)
            {
                CDC_Port.Read(msg_rx, 0, receive_byte);
            }
            if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION)
            {
                if (msg_rx[1] == FlashVerifyError || msg_rx[1] == FlashUnlockError || msg_rx[1] == FlashEraseError || msg_rx[1] == FLashProgramError || msg_rx[1] == Received_MsgID_Mismatch || msg_rx[1] == CRC_Error)
                {
                    Convert_byte_to_u32(msg_rx, msg_rx_u32, MSG_LEN);
                    // The formatted error is only stored here; it is shown in the text of the
                    // exception raised by a later verify error.
                    log_string_error = string.Format(Log_Message[ElfFile.IAP_Target][msg_rx[1]], msg_rx_u32[1], msg_rx_u32[2],
                    msg_rx_u32[3], msg_rx_u32[4], msg_rx_u32[5], msg_rx_u32[6], msg_rx_u32[7],
                    msg_rx_u32[8], msg_rx_u32[9], msg_rx_u32[10], msg_rx_u32[11], msg_rx_u32[12], msg_rx_u32[13], msg_rx_u32[14]);
                    Clear_RX_Msg();
                }
                else if (msg_rx[1] == ReceivedFlashImageVerifyError)
                {
                    // A failed verify starts the whole image over: offset rewound, timer
                    // re-enabled for paced ticks, and the throw ends the current loop.
                    Clear_RX_Msg();
                    FlashImageVerifyErrorCnt++;
                    TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;
                    FlashUpdateStatus = START_FLASH_UPDATE;
                    is_loop = false;
                    FlashUpdateTimer.Enabled = true;
                    throw new Exception("Error: Fatal Error, Resend Image Now!   \r\n\r\n\r\n" + this.log_string_error + "        " + DateTime.Now.ToString());
                }
            }
        }

         /**
          * 计时器回调函数
          */
        private void OnTimedEvent(object sender, EventArgs e)
        {
			// Elapsed runs on a thread-pool thread, so every window update below goes through
			// Dispatcher.Invoke. A state may set is_loop to keep this pass running without waiting
			// for ticks. A tick that comes while a pass still runs is skipped.
            if (!Monitor.TryEnter(timer_lock)) return;
            try
            {
    			// update_type is fixed by Start_FlashUpdate, so one run uses one state machine
    			// throughout.
    			if(update_type == "Lcd"){
				
                    // timer_cnt counts every pass, including passes made inside the loop, which is
                    // what the Lcd interval test divides.
                    do {
    				    timer_cnt++;
                        Lcd_update_function();
                    }
                    while(is_loop);
    			}
    			else {
                    do {
                            timer_cnt++;
                            Flash_update_function();
                    }while (is_loop);
                }
            }
            catch (Exception ex)
            {
                // The timer drops what its handler throws, so the message is put in the log here.
                ex_msg = ex.Message;
                // The state machine is not reset here; the next tick, if the timer is still
                // enabled, resumes from whatever state was set before the throw.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(Display_port_info));
            }
            finally
            {
                Monitor.Exit(timer_lock);
            }
        }

        private void Display_port_info()
        {
            FlashUpdateWindow.showText.Text = FlashUpdateWindow.showText.Text + this.ex_msg + "\n";
        }

        private void Flash_update_function()
        {
            switch (FlashUpdateStatus)
            {
                case START_FLASH_UPDATE:

                    // The start message carries the IAP target as its id; only bytes 0 and 1 are
                    // set by Msg_Packed here.
                    Msg_Packed(FlashUpdateWindow.COMMAND_CLASS, ElfFile.IAP_Target);

                    CDC_Port.Write(msg_tx, 0, MSG_LEN);
                    FlashUpdateStatus = WAIT_FOR_ARM_RESPONSE;
                    // Slows the passes to one per second while waiting, so 60 waits come to about
                    // a minute.
                    FlashUpdateTimer.Interval = 1000;

                    connect_cnt = 0;
                    break;
                case WAIT_FOR_ARM_RESPONSE:
                    connect_cnt++;
                    // Capping at 60 leaves that value in place for the report Make_button_valid
                    // prints before it zeroes it.
                    if (connect_cnt > 60)
                    {
                        connect_cnt = 60;
                        FlashUpdateTimer.Enabled = false;
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(Make_button_valid));
                        throw new Exception("Timeout! Please check your usb cable.  " + DateTime.Now.ToString());
                    }

                    // For STM32F103_APPLiCATION_FU the pass is skipped while the port name is not
                    // listed and the port is reopened once it is listed again; connect_cnt still
                    // counts these passes.
                    if (ElfFile.IAP_Target == STM32F103_APPLiCATION_FU)
                    {
                        if (SerialPort.GetPortNames().Contains(CurrentCOM))
                        {
                            if (!CDC_Port.IsOpen)
                                CDC_Port.Open();
                        }
                        else
                            break;
                    }

                    Com_Port_Try_Read();

                    // The ready reply restores the 1 ms pace and moves to the update command.
                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION && msg_rx[1] == WaitForARMResponse)
                    {
                        FlashUpdateTimer.Interval = 1;
                        Clear_RX_Msg();
                        FlashUpdateStatus = SEND_FLASH_UPDATE_COMMAND;
                    }
                    break;

                case SEND_FLASH_UPDATE_COMMAND:
                    // The state moves on before the write, so the command is sent once and the
                    // next pass waits for the erase reply.
                    FlashUpdateStatus = RECEIVED_RESPONSE_FROM_ARM;
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendFlashUpdateCommand);
                    // Bytes 4-7 carry the IAP target little-endian instead of an address.
                    msg_tx[4] = (byte)(ElfFile.IAP_Target & 0xFF);
                    msg_tx[5] = (byte)(ElfFile.IAP_Target >> 8 & 0xFF);
                    msg_tx[6] = (byte)(ElfFile.IAP_Target >> 16 & 0xFF);
                    msg_tx[7] = (byte)(ElfFile.IAP_Target >> 24 & 0xFF);
                    CDC_Port.Write(msg_tx, 0, MSG_LEN);


                    break;
                case RECEIVED_RESPONSE_FROM_ARM:
                    Com_Port_Try_Read();

                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION && msg_rx[1] == ReceivedARM_FU_CommandEraseAll_OK)
                    {
                        Clear_RX_Msg();
                        FlashUpdateStatus = SEND_FLASHUPDATE_DATA;
                        // From here the timer is off and is_loop keeps the current handler call
                        // running passes back to back until a later state clears it; the start
                        // time is taken for the speed figure.
                        FlashUpdateTimer.Enabled = false;
                        is_loop = true;
                        fu_100m_us = DateTime.Now.Ticks;
                    }
                    break;


                case SEND_FLASHUPDATE_DATA:
                    // Packs the chunk at the current offset; the offset does not move until the
                    // acknowledge arrives.
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendFlashUpdateData);
                    CDC_Port.Write(msg_tx, 0, MSG_LEN);
                    FlashUpdateStatus = WAIT_DATA_WRITE_COMPLETE_FROM_ARM;
                    break;
                case WAIT_DATA_WRITE_COMPLETE_FROM_ARM:
                    Com_Port_Try_Read();

                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION && msg_rx[1] == ReceivedARM_DataWriteComplete)
                    {
                        SendDataTimerOutCNT = 0;
                        FramTimerOutCNT = 0;
                        Clear_RX_Msg();
                        //更新地址和偏移
                        // The offset moves one chunk only here, after the device acknowledges a
                        // write, so a resend after a timeout repeats the same chunk and address
                        // instead of skipping ahead. The end-of-file test and the progress bar
                        // both use this advanced value.
                        TargetFileByteOffsetNow += 48;
                        // Example: count 100 starting at 0 gets acknowledges at offsets 0, 48 and
                        // 96; after the third the offset is 144, which is not below 100, so the
                        // transfer is complete.
                        if (TargetFileByteCount > TargetFileByteOffsetNow)
                        {
                            FlashUpdateStatus = SEND_FLASHUPDATE_DATA;
                        }
                        else
                        {
                            FlashUpdateStatus = FLASHUPDATE_COMPLETE;

                            //计算速度
                            fu_100m_us = DateTime.Now.Ticks - fu_100m_us;
                        }
                    }
                    else if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION && msg_rx[1] == WaitForARMResponse)
                    {
                        SendDataTimerOutCNT = 0;
                        FramTimerOutCNT = 0;
                        Clear_RX_Msg();
                        is_loop = false;
                        FlashUpdateTimer.Enabled = true;
                        TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;
                        FlashUpdateStatus = START_FLASH_UPDATE;
                    }
                    else //超时
                    {
                        // Any pass without a matching reply counts toward a resend.
                        Flash_update_timer_out_process();
                    }
                    break;
                case FLASHUPDATE_COMPLETE:
                    // Complete, verify and restart each take one send state and one wait state,
                    // and each wait state moves on only on its own reply id.
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendFlashUpdateComplete);
                    CDC_Port.Write(msg_tx, 0, MSG_LEN);
                    FlashUpdateStatus = WAIT_RESPONSE_FLASHUPDATE_COMPLETE_STATE;
                    break;
                case WAIT_RESPONSE_FLASHUPDATE_COMPLETE_STATE:
                    Com_Port_Try_Read();
                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION && msg_rx[1] == ReceivedFlashupdateCompleteState)
                    {
                        Clear_RX_Msg();
                        FlashUpdateStatus = SEND_FLASH_IMAGE_VERIFY;
                    }
                    break;

                case SEND_FLASH_IMAGE_VERIFY:
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendFlashImageVerify);
                    CDC_Port.Write(msg_tx, 0, MSG_LEN);
                    FlashUpdateStatus = WAIT_FLASH_VERIFY_RESULT;
                    break;
                case WAIT_FLASH_VERIFY_RESULT:
                    // Com_Port_Try_Read itself handles a ReceivedFlashImageVerifyError reply: it
                    // rewinds, re-enables the timer and throws before control returns here.
                    Com_Port_Try_Read();
                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION)
                    {
                        if (msg_rx[1] == ReceivedFlashImageVerifyNoProblem)
                        {
                            Clear_RX_Msg();
                            FlashUpdateStatus = SEND_RESTART_COMMAND;
                        }
                        else if (msg_rx[1] == ReceivedFlashImageVerifyError)
                        {
                            Clear_RX_Msg();
                            FlashImageVerifyErrorCnt++;
                            TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;
                            FlashUpdateStatus = START_FLASH_UPDATE;
                            throw new Exception("Error: Flash Image Verify Error, Resend Image Now!  ");
                        }
                    }
                    break;
                case SEND_RESTART_COMMAND:
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendRestartCommand);
                    CDC_Port.Write(msg_tx, 0, MSG_LEN);
                    FlashUpdateStatus = WAIT_ARM_RESTART_STATUS;
                    break;
                case WAIT_ARM_RESTART_STATUS:
                    Com_Port_Try_Read();
                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION && msg_rx[1] == ReceivedRestartNOW)
                    {
                        Clear_RX_Msg();
                        FlashUpdateStatus = DONE;
                    }
                    break;

                case DONE:
                    // Ends the loop and the timer; the report and the port closing run on the UI
                    // thread.
                    is_loop = false;
                    FlashUpdateTimer.Enabled = false;
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(Make_button_valid));
                    break;

                default:

                    break;
            }
            // Runs after every pass; because Invoke waits for the UI thread, the back-to-back data
            // loop goes no faster than the window can take updates.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(Update_Progress));
        }

        private void Log_current_status()
        {
            // Formats the last received frame using its own id as the key; an id with no template
            // throws inside the try and is shown in a message box. This runs on the UI thread
            // through Make_button_valid.
            Convert_byte_to_u32(msg_rx, msg_rx_u32, MSG_LEN);
            try
            {
                string log_mesage = string.Format(Log_Message[ElfFile.IAP_Target][msg_rx[1]], msg_rx_u32[1], msg_rx_u32[2],
                        msg_rx_u32[3], msg_rx_u32[4], msg_rx_u32[5], msg_rx_u32[6], msg_rx_u32[7],
                        msg_rx_u32[8], msg_rx_u32[9], msg_rx_u32[10], msg_rx_u32[11], msg_rx_u32[12], msg_rx_u32[13], msg_rx_u32[14]);
                FlashUpdateWindow.showText.Text = FlashUpdateWindow.showText.Text + log_mesage + "\n";
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.ToString());
            }
        }

        private void Flash_update_timer_out_process()
        {
            // Counts passes without an acknowledge; when the count passes FU_TIMER_OUT, the same
            // chunk is sent again because the offset was not advanced.
            SendDataTimerOutCNT++;
            if (SendDataTimerOutCNT > FU_TIMER_OUT)
            {
                SendDataTimerOutCNT = 0;
                SendDataTimerOutCount++;
                FlashUpdateStatus = SEND_FLASHUPDATE_DATA;

                // The post-increment compares the old value, so timeouts 1 to 11 resend the chunk
                // and the 12th starts the whole image over.
                if (FramTimerOutCNT++ > 10)
                {
                    FramTimerOutCNT = 0;
                    is_loop = false;
                    FlashUpdateTimer.Enabled = true;
                    TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;
                    FlashUpdateStatus = START_FLASH_UPDATE;
                    // As on a verify error, the timer paces a fresh start from the first chunk.
                    // The throw ends the do/while in OnTimedEvent.
                    throw new Exception("Error: Flash_update_timer_out, Resend Image Now!  ");
                }
            }
        }

        private void Make_button_valid()
        {
            // Appends the status of the last frame, the timeout and verify-error counts and the
            // speed. Example: 100000 bytes in 20,000,000 ticks, that is 2 s, gives 50000.00
            // bytes/s. It then restores the buttons and closes the port, so it must run on the UI
            // thread.
            Log_current_status();
            string out_put = "There were " + SendDataTimerOutCount.ToString() + " transfer errors in this upgrade!  " + DateTime.Now.ToString();
            string verify_image = "There were " + FlashImageVerifyErrorCnt.ToString() + " image verify fault in this upgrade!  " + DateTime.Now.ToString();
            double file_count = ElfFile.BinCount;
            double speed = file_count / (fu_100m_us / 10000000);
            // D2 prints each byte in decimal with at least two digits, for example 5 as "05".
            string msg_class_msg_id = "msg_class: " + string.Format("{0:D2}", msg_rx[0]) + " msg_id: " + string.Format("{0:D2}", msg_rx[1]);
            string s = out_put + "\n" + verify_image + "\nfile transfer: " + string.Format("{0:F}", speed) + "bytes/s\nconnect_cnt: " + connect_cnt + " " + msg_class_msg_id;
            FlashUpdateWindow.showText.Text = FlashUpdateWindow.showText.Text + s + "\n";
            FlashUpdateWindow.upgradeBtn.IsEnabled = true;
            FlashUpdateWindow.openFileBtn.IsEnabled = true;
            FlashUpdateWindow.rebootBtn.IsEnabled = true;
			connect_cnt = 0;
            CDC_Port.Close();
        }

        /*
                * 更新进度条
        */
        public void Update_Progress()
        {
            if (update_type == "Lcd")
            {
                // Integer percentage; for example 104 of 120 bytes sent gives 86.
                progress_value = (uint)((bufferoffset * 100) / lcd_file_data.Length);
            }
            else
            {
                // Uses the offset after acknowledges, so the bar moves one chunk at a time.
                progress_value = (TargetFileByteOffsetNow * 100) / TargetFileByteCount;
            }
            FlashUpdateWindow.progressBar.Value = progress_value;
            FlashUpdateWindow.progressValue.Content = progress_value.ToString() + "%";
        }

        /*
                * stop计时器
        */
        public void Stop_Flashupdate()
        {
            // Make_button_valid is called directly, so this must be called on the UI thread; a
            // handler call already running finishes its current pass before it sees is_loop
            // cleared.
            is_loop = false;
            if (FlashUpdateTimer != null)
            {
                FlashUpdateTimer.Enabled = false;
                Make_button_valid();
            }
            FlashUpdateStatus = START_FLASH_UPDATE;
        }

        /*
         *  下拉框响应
         */
        public void DropDownOpened()
        {
            // Re-reads the port list each time the drop-down opens, so ports plugged in later
            // appear.
            FlashUpdateWindow.portName.ItemsSource = SerialPort.GetPortNames();
        }

        /*
         *  清空状态栏
         */
        public void CLear_StateShow()
        {
            FlashUpdateWindow.showText.Text = null;
        }

        /*
         *  导入BootLoader .axf文件
         */
        public void Import_BootLoaderPath()
        {
            // Only .axf files are offered; cancelling leaves the stored path unchanged.
            OpenFileDialog ofd = new OpenFileDialog()
            {
                Filter = "elf files(*.axf)|*.axf"
            };
            try
            {
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    HybridBootLoaderFilePath = ofd.FileName;
                    FlashUpdateWindow.bootFilePath.Text = HybridBootLoaderFilePath;
                }
                else
                    return;
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "System Message", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public Hybrid.MainWindow GetFlashUpdateWindow()
        {
            return FlashUpdateWindow;
        }

        /*
         *  导入Hybrid_App .axf文件
         */
        public void Import_Hybrid_App_Path() {
            // Same as Import_BootLoaderPath, but for the application path read by Start_Cat_File.
            OpenFileDialog ofd = new OpenFileDialog()
            {
                Filter = "elf files(*.axf)|*.axf"
            };
            try
            {
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    HybridAppFilePath = ofd.FileName;
                    FlashUpdateWindow.appFilePath.Text = HybridAppFilePath;
                }
                else
                    return;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message, "System Message", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /*
         *  调用 fromelf.exe 将 boot.axf app.axf 转成 bin, 并整合到 *_cat_to.bin
         */
        public void Start_Cat_File()
        {
            string fromelf = @"C:\Keil_v5\ARM\ARMCC\bin\fromelf.exe";
            try
            {
                // Runs the executable named in fromelf twice in one pipeline, with AddStatement
                // separating the app and boot conversions; both outputs go under .\bin, relative
                // to the working directory.
                PowerShell ps = PowerShell.Create();

                ps.AddCommand(fromelf).AddArgument("--bin").AddArgument("--output").AddArgument(".\\bin\\hybrid_app.bin").AddArgument(HybridAppFilePath);
                ps.AddStatement();
                ps.AddCommand(fromelf).AddArgument("--bin").AddArgument("--output").AddArgument(".\\bin\\hybrid_boot.bin").AddArgument(HybridBootLoaderFilePath);

                ps.Invoke();

                int count = ps.Streams.Error.Count;
                string errorMsg = string.Empty;
                // Any error record stops the join, with the texts of all recorded exceptions as
                // the message.
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                        errorMsg += ps.Streams.Error[i].Exception.ToString();
                    throw new Exception(errorMsg);
                }
                int app_offset = 53248, app_max_len = 208896, cat_len;

                FileStream fsb = new System.IO.FileStream(@".\bin\hybrid_boot.bin", System.IO.FileMode.Open);
                BinaryReader brb = new BinaryReader(fsb);
                int len_fsb = (int)fsb.Length;

                // The boot image must fit below app_offset, since the app is placed at that index.
                if (len_fsb > app_offset) 
                {
                    fsb.Close();
                    throw new Exception("BootLoader File too large!");
                }
                byte[] boot = new byte[len_fsb];
                brb.Read(boot, 0, len_fsb);
                fsb.Close();

                FileStream fsa = new System.IO.FileStream(@".\bin\hybrid_app.bin", System.IO.FileMode.Open);
                BinaryReader bra = new BinaryReader(fsa);
                int len_fsa = (int)fsa.Length;
                if (len_fsa > app_max_len)
                {
                    fsa.Close();
                    throw new Exception("Hybrid App File too large!");
                }
             
                byte[] app = new byte[len_fsa];
                bra.Read(app, 0,len_fsa);
                fsa.Close();

                // The output is the boot image at index 0, zeros up to app_offset and then the
                // app. Example: boot 40000 and app 100000 bytes give 153248 bytes, with zeros at
                // indexes 40000-53247.
                cat_len = app_offset + len_fsa;
                byte[] cat = new byte[cat_len];

                for (int i = 0; i < len_fsb  ; i++)
                {
                     cat[i] = boot[i];
                }
                
                for (int i = 0; i < len_fsa; i++)
                {
                    cat[i+ app_offset] = app[i];
                }
                // The output name is the app path with "_cat_to.bin" appended, so "x.axf" becomes
                // "x.axf_cat_to.bin"; an existing file is overwritten.
                FileStream fw = new System.IO.FileStream(HybridAppFilePath + "_cat_to.bin", System.IO.FileMode.Create);
                BinaryWriter cat_writer = new BinaryWriter(fw);
                for (int i = 0; i < cat_len; i++)
                {
                    cat_writer.Write(cat[i]);
                }
                cat_writer.Close();
                FlashUpdateWindow.catFileResult.Text = "Done!  " + DateTime.Now.ToString();
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message, "System Message", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the timer is released, and only when called through Dispose().
            if (disposing)
            {
                if (FlashUpdateTimer != null)
                    FlashUpdateTimer.Close();
            }
        }

        public void Dispose()
        {
            // Standard dispose pattern: release the managed timer, then skip finalization.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
    }
}
