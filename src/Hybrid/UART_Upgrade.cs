/*
 * Drives a firmware upgrade over a serial RS-485 link: a parsed .bin image is cut into 48-byte
 * data frames and walked through five stages: start, erase, program, complete-and-verify, and
 * restart. A System.Timers.Timer calls Upgrade_Process on each tick, and it runs the handler for
 * the current Step. Each handler alternates between sending one frame (need_post_data true) and
 * polling for the target's reply, resending after a tick-count timeout. Replies arrive on the
 * serial port's DataReceived thread, which reassembles bytes into msg_rx and raises is_recv_data
 * for the timer thread to consume. UI text, progress and buttons are updated through this window's
 * Dispatcher.
 */
using stream;
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
namespace Hybrid
{
    /// <summary>
    /// Mutable state of one upgrade run; UpgradeInit replaces the whole object at each start, so
    /// nothing carries over between runs.
    /// </summary>
    internal class UpgradeVar
    {
        /// <summary>
        /// Cast to byte and used as the index into upgradeDelegates, so Step's numeric values must
        /// match the order the handlers are stored in UpgradeInit.
        /// </summary>
        public Step Upgrade_Step;
        public string current_upgrade_type;
        /// <summary>
        /// Payload bytes per data frame; Msg_ModBus_Tx accepts at most 52, so this must stay at or
        /// below that.
        /// </summary>
        public const byte Write_data_len = 48;
        /// <summary>
        /// The whole image; file_data_offset walks through it 48 bytes at a time.
        /// </summary>
        public byte[] file_data_buffer;
        public uint file_data_len;
        /// <summary>
        /// Byte offset of the frame now being sent; set to file_data_len on restart so the progress
        /// bar reads 100%.
        /// </summary>
        public uint file_data_offset;
        /// <summary>
        /// Target address written into the data frame header; it grows by 48 per frame, or by 24
        /// for the DSP target.
        /// </summary>
        public uint flash_program_addr;
        public bool is_last_frame;
        /// <summary>
        /// Timer ticks since the last send with no usable reply; compared against a
        /// TIME_OUT-derived limit in each stage.
        /// </summary>
        public uint WaitResponse_Cnt;
        /// <summary>
        /// Sends of the current frame; reset to zero whenever a stage gets its success reply.
        /// </summary>
        public uint FrameResend_Cnt;
        /// <summary>
        /// With the check FrameResend_Cnt &lt; 10 made after each timeout, a frame is sent at most
        /// 10 times before the stage returns UPGRADE_SEND_TIME_OUT.
        /// </summary>
        public const byte resendNum = 10;
        /// <summary>
        /// Set after a data frame is acknowledged, so the next program_flash_image call advances
        /// offset and address before sending.
        /// </summary>
        public bool is_next_addr;            //是否为下一个编程地址
        /// <summary>
        /// Only used in the verify stage: false sends the completion command, true sends the
        /// image-verify command.
        /// </summary>
        public bool is_next_frame;
        /// <summary>
        /// Each stage handler sends its frame on a tick where this is true and clears it, then
        /// polls for the reply on later ticks.
        /// </summary>
        public bool need_post_data;          //进入下一阶段是否需要发送数据
        public byte error_code;             //错误码

        public byte Get_ResendNum()
        {
            return resendNum;
        }
        public byte Get_FrameLen()
        {
            return Write_data_len;
        }
    }
    /// <summary>
    /// The Dispatcher of this object is what the serial and timer threads use to run UI updates on
    /// the main window's controls.
    /// </summary>
    class UART_Upgrade : Window
    {

        #region UpGradeApp Msg ID
        /// <summary>
        /// Class byte of the start frame only; all later frames use ARM_FU_APPLICATION.
        /// </summary>
        private static readonly byte COMMAND_CLASS = 0x05;
        private const byte ARM_APP = 0x12;             //主pcs arm应用程序升级
        private const byte DSP_APP = 0x14;             //主pcs dsp应用程序升级
        private const byte BAT_APP = 0x16;                    //BMS AFE
        /// <summary>
        /// Class byte of every frame after the start frame, and the value replies must carry at
        /// msg_rx[4] to be acted on.
        /// </summary>
        private readonly byte ARM_FU_APPLICATION = 0x03;        //Modbus 命令
                                                                //------Command-----
        private const byte SendFlashUpdateCommand = 0x01;    //发送擦除命令
        private const byte SendFlashUpdateData = 0x03;//发送升级数据指令
        private const byte SendFlashUpdateComplete = 0x05;//发送升级数据结束标志指令
        private const byte SendFlashImageVerify = 0x07;//发送升级数据验证指令
        private const byte SendRestartCommand = 0x0B;//发送重启指令



        //------Response-----
        private const byte WaitForARMResponse = 0x21;//等待dsp应答～
        /// <summary>
        /// Each success reply is its command value plus one (0x01→0x02, 0x03→0x04, 0x05→0x06,
        /// 0x07→0x08, 0x0B→0x0C).
        /// </summary>
        private const byte ReceivedARM_FU_CommandEraseAll_OK = 0x02;//目标板应答：擦除命令执行完成～
        private const byte ReceivedARM_DataWriteComplete = 0x04;//确认收到数据写入指令并执行成功～
        private const byte ReceivedFlashupdateCompleteState = 0x06;//目标板应答：数据传输结束命令执行OK～
        private const byte ReceivedFlashImageVerifyNoProblem = 0x08;//目标板应答：整个过程无问题～
        /// <summary>
        /// Handled like the other error codes: it is logged, and a stage that receives it under
        /// ARM_FU_APPLICATION returns ERROR_CODE and stops.
        /// </summary>
        private const byte FatalErrorResendImage = 0x09;
        private const byte ReceivedRestartNOW = 0x0C;//确认收到重启命令并执行完成～


        /// <summary>
        /// These codes, when present at msg_rx[5] of a reply, are logged by the receive handler and
        /// translated by FailedCase_parse. Received_MsgID_Mismatch is also accepted as success by
        /// the start stage.
        /// </summary>
        private const byte Received_MsgID_Mismatch = 0xF9;                    //收到的数据长度和Cmd_Id不匹配
        private const byte FlashVerifyError = 0xFA;                            //flash校验错误
        private const byte FlashUnlockError = 0xFB;                            //Flash unLock错误
        private const byte CRC_Error = 0xFC;                                //  校验错误
        private const byte FlashEraseError = 0xFD;                            //Flash 擦除错误
        private const byte FLashProgramError = 0xFE;                        //Flash写错误

        #endregion UpGradeApp Msg ID
        /// <summary>
        /// Static, so it is shared by every UART_Upgrade instance; UpgradeInit must run before the
        /// first timer tick reads it.
        /// </summary>
        private static UpgradeVar upgradeVar;
        private System.Timers.Timer FlashUpdateTimer = null;
        // Held for one timer pass, so a tick that comes while a pass still runs is skipped.
        private readonly object timer_lock = new object();
        public SerialPort port_485 = null;
        public bool is_recv_data = false;
        /// <summary>
        /// Reply wait limit in timer ticks. The start and erase stages allow twice this: 126 * 2 /
        /// Interval 1 = 252, so the 253rd silent tick triggers a resend.
        /// </summary>
        private uint TIME_OUT = 126;
        /// <summary>
        /// Upgrade frames use 69 of these 70 bytes; the Modbus_Setting helpers reuse the same
        /// buffer.
        /// </summary>
        public readonly byte[] msg_tx = new byte[70];
        /// <summary>
        /// Holds the last complete frame taken from the receive buffer; frames longer than 70 bytes
        /// are discarded rather than copied.
        /// </summary>
        public readonly byte[] msg_rx = new byte[70];
        /// <summary>
        /// Staging copy of one frame's payload; for the last frame only the leading bytes are
        /// filled and sent.
        /// </summary>
        private byte[] file_data_temp_buffer = new byte[UpgradeVar.Write_data_len];
        public MainWindow UART_UpgradeWindow = null;
        public FileProcess File_Process = null;
        //委托
        private delegate void DispatcherDelegateWithParam(String str);
        private delegate void TimerDispatcherDelegate();
        private delegate Result UpgradeDelegate();
        /// <summary>
        /// Indexed by Upgrade_Step: 0 start, 1 erase, 2 program, 3 complete/verify, 4 restart.
        /// </summary>
        private UpgradeDelegate[] upgradeDelegates = new UpgradeDelegate[5];
        public readonly string ARM_String = "ARM";
        public readonly string BAT_String = "BAT";
        public readonly string DSP_String = "DSP";
        /// <summary>
        /// Replaced on every WaitForDataWithTimeoutAsync call and completed by the receive handler
        /// when a full frame arrives.
        /// </summary>
        private TaskCompletionSource<bool> dataReceivedTcs;
        // CRC16高位和低位字节值表
        private ushort[] crc16L = {
        0x0000, 0xC0C1, 0xC181, 0x0140, 0xC301, 0x03C0, 0x0280, 0xC241,
        0xC601, 0x06C0, 0x0780, 0xC741, 0x0500, 0xC5C1, 0xC481, 0x0440,
        };
        /// <summary>
        /// Both tables have 16 entries, each indexed by one 4-bit nibble in CRC16.
        /// </summary>
        private ushort[] crc16H = {
        0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401,
        0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400,
        };
        /// <summary>
        /// Reassembly buffer for bytes from successive DataReceived events; bufferIndex counts the
        /// valid bytes at its front.
        /// </summary>
        private byte[] buffer = new byte[256];
        private int bufferIndex = 0;
        DateTime currentTime = DateTime.Now;
        /// <summary>
        /// Last computed percentage, 0 to 100, shown on the progress bar.
        /// </summary>
        private uint process_value = 0;
        public UART_Upgrade()
        {
            // Every UI helper writes through UART_UpgradeWindow, so it must refer to the main
            // window before any print or receive event runs.
            UART_UpgradeWindow = (MainWindow)this.Owner;
        }
        //crc16
        public ushort CRC16(ushort seed, byte[] buffer, uint length)
        {
            // Processes one byte per loop with two 16-entry tables instead of one 256-entry table.
            // Only the first length bytes of buffer are read, so buffer must hold at least that
            // many.
            ushort m_CRC = seed;
            ushort key;
            for (int n = 0; n < length; n++)
            {
                // The byte is XORed with the whole CRC, but only the low 8 bits of key are used as
                // table indexes below.
                key = buffer[n];
                key = (ushort)(key ^ m_CRC);
                // Shifting out the low byte leaves room for the table terms, which depend only on
                // the old low byte combined with the data byte.
                m_CRC >>= 8;
                // The low-nibble term and the high-nibble term together stand in for one full-byte
                // table lookup.
                m_CRC ^= crc16L[key & 0x0F];
                m_CRC ^= crc16H[(key >> 4) & 0xF];
            }
            return m_CRC;
        }
        //打开串口
        public void Open_Serial_Port(string port_name)
        {
            // An earlier port that is still open holds the COM port, so it is closed first.
            if (port_485 != null && port_485.IsOpen)
            {
                // Dispose after Close releases the handle so the same port name can be reopened by
                // the new instance below.
                port_485.Close();
                port_485.Dispose();
            }
            // Settings are fixed at 9600 baud, 8 data bits, no parity, 1 stop bit; the target must
            // use the same.
            port_485 = new SerialPort
            {
                BaudRate = 9600,
                PortName = port_name,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One
            };
            // A name the system does not list is rejected with an exception before any Open call.
            if (SerialPort.GetPortNames().Contains(port_name))
            {
                // Open throws if the port is busy; that exception is not caught here and reaches
                // Start_Upgrade's caller.
                port_485.Open();
                if (!port_485.IsOpen)
                {
                    try
                    {
                        port_485.Open();
                    }
                    catch (Exception ex)
                    {
                        if (port_485 != null && port_485.IsOpen)
                        {
                            port_485.Close();
                        }
                        MessageBox.Show("Serial port opening failed！" + ex.Message);
                    }
                }
                //绑定事件
                port_485.DataReceived += new SerialDataReceivedEventHandler(port_485_DataReceived);


            }
            else
            {
                // Start_Upgrade does not catch this, so the upgrade never starts and the timer is
                // not created.
                throw new Exception("Without port name " + port_name);
            }
        }
        /// <summary>
        /// Returns true only if a complete frame is reassembled within 1000 ms after this call;
        /// frames that arrived earlier do not count.
        /// </summary>
        public async Task<bool> WaitForDataWithTimeoutAsync()
        {
            // A fresh source per call, so a result set for an earlier wait cannot satisfy this
            // one.
            dataReceivedTcs = new TaskCompletionSource<bool>();
            // Whichever finishes first wins; the delay task is not cancelled when data wins.
            Task completedTask = await Task.WhenAny(dataReceivedTcs.Task, Task.Delay(1000));
            if (completedTask == dataReceivedTcs.Task)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Runs on the serial port's event thread, not the UI thread, so UI access below goes
        /// through the Dispatcher.
        /// </summary>
        private void port_485_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            // Reads only what is buffered now; a frame split across events is joined in buffer
            // over several calls.
            int bytesRead = sp.BytesToRead;
            byte[] data = new byte[bytesRead];

            sp.Read(data, 0, bytesRead);
            // If the new bytes do not fit after bufferIndex, older partial data is dropped and the
            // new chunk starts at the front.
            if (bytesRead > buffer.Length - bufferIndex)
            {
                bufferIndex = 0;
                Array.Clear(buffer, 0, buffer.Length);
            }
            // Keeps at most the last 256 bytes of an oversized chunk; with bytesRead 300 the copy
            // starts at data[44].
            int bytesToCopy = Math.Min(bytesRead, buffer.Length);
            Array.Copy(data, bytesRead - bytesToCopy, buffer, bufferIndex, bytesToCopy);
            bufferIndex += bytesToCopy;
            // Five bytes is the shortest frame GetFrameLength recognises, so shorter data waits
            // for more bytes.
            if (bufferIndex >= 5)
            {
                int frameLength = GetFrameLength(buffer, bufferIndex);
                // Unknown start bytes, or a frame that cannot fit in msg_rx, flush everything
                // received so far.
                if (frameLength == -1 || frameLength > msg_rx.Length)
                {
                    bufferIndex = 0;
                    Array.Clear(buffer, 0, buffer.Length);
                    return;
                }
                // Only one frame is taken per event; any following frame stays in buffer until the
                // next event.
                if (bufferIndex >= frameLength)
                {
                    Array.Copy(buffer, 0, msg_rx, 0, frameLength);
                    bufferIndex -= frameLength;
                    // Shifts leftover bytes to the front so the next frame starts at buffer[0],
                    // where GetFrameLength expects it.
                    Array.Copy(buffer, frameLength, buffer, 0, bufferIndex);
                    // Handoff flag read and cleared by the stage handler on the timer thread.
                    is_recv_data = true;
                    // 通知有数据可用
                    if (dataReceivedTcs != null && !dataReceivedTcs.Task.IsCompleted)
                    {
                        dataReceivedTcs.TrySetResult(true);
                    }
                }
            }
            // Tests msg_rx even when no new frame was completed in this call, so the last stored
            // frame may be checked again; it only logs and changes no state.
            if ((msg_rx[0] == 0x01) && (msg_rx[1] == 0x10) && (msg_rx[2] == 0xFE) && (msg_rx[3] == 0xDC) && (msg_rx[4] == ARM_FU_APPLICATION))
            {
                if ((msg_rx[5] == Received_MsgID_Mismatch) || (msg_rx[5] == FlashVerifyError) || (msg_rx[5] == FlashUnlockError) || (msg_rx[5] == CRC_Error) || (msg_rx[5] == FlashEraseError) || (msg_rx[5] == FLashProgramError) || (msg_rx[5] == FatalErrorResendImage))
                {
                    print("Received error ID:" + msg_rx[5].ToString("X2"));
                }
            }
            else
            { }
            // Invoke blocks this thread until the UI has appended the raw hex of the bytes read in
            // this event.
            this.Dispatcher.Invoke(new Action(() =>
            {
                UART_UpgradeWindow.show_dataTxBlk.AppendText("recv:  " + BitConverter.ToString(data).Replace("-", " ") + "\n");
            }));
        }
        /// <summary>
        /// Returns the full frame size for a reply from device address 1, or -1 if the size cannot
        /// be known. Example: 01 03 16 … gives 0x16 (22) data bytes + 5 = 27.
        /// </summary>
        private int GetFrameLength(byte[] buffer, int length)
        {
            //1 03 16 00 00 00 00 00 00 01 00 00 00 00 00 01 00 02 00 00 00 00 d2 a0
            int frameLength = 0;
            if (length < 5)
            {
                return -1;
            }
            if (buffer[0] != 0x01)
            {
                return -1;
            }
            switch (buffer[1])
            {
                case 0x03:                                 //01 03读寄存器
                    // For a register read reply, the size is address, function, byte count, the
                    // data, and 2 CRC bytes.
                    frameLength = buffer[2] + 5;
                    break;
                case 0x06:                                //01 06写单个寄存器
                case 0x10:                                //01 10写寄存器   
                    // Write replies echo address, function, start register and count, plus CRC: 8
                    // bytes.
                    frameLength = 8;
                    break;
                case 0x83:
                case 0x86:
                case 0x90:
                    // Exception replies (function with the high bit set) are address, function,
                    // code, and 2 CRC bytes.
                    frameLength = 5;
                    break;
                default:
                    frameLength = -1;
                    break;
            }
            return frameLength;
        }
        /// <summary>
        /// Safe to call from the timer and serial threads because it marshals to the UI thread and
        /// waits.
        /// </summary>
        private void print(string str)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherDelegateWithParam(show_log_info), str);
        }
        private void show_log_info(string str)
        {
            UART_UpgradeWindow.upgrade_print_tab2.Text += str + "\n";
        }
        private void statusBar_show_log_info(string str)
        {
            UART_UpgradeWindow.statusBar.Text = str;
        }
        /// <summary>
        /// Refreshes the port list each time the combo box opens, so ports plugged in later appear.
        /// </summary>
        public void DropDownOpened()
        {
            UART_UpgradeWindow.port_Name_tab2.ItemsSource = SerialPort.GetPortNames();
        }
        /// <summary>
        /// Re-enables the file and upgrade buttons after a run ends; it must run on the UI thread.
        /// </summary>
        private void Make_Button_valid()
        {
            UART_UpgradeWindow.open_file_tab2.IsEnabled = true;
            UART_UpgradeWindow.upgrade_btn_tab2.IsEnabled = true;
        }
        //Upgrade parameter init
        private void UpgradeInit(string flash_upgrade_type)
        {
            // Takes image data, length and start address from File_Process, so Bin_file_parse must
            // have run first.
            upgradeVar = new UpgradeVar();
            upgradeVar.current_upgrade_type = flash_upgrade_type;
            upgradeVar.file_data_buffer = File_Process.BinBase;
            upgradeVar.file_data_len = File_Process.BinCount;
            upgradeVar.file_data_offset = 0;
            upgradeVar.flash_program_addr = File_Process.MemoryOffsetOfBin;
            upgradeVar.Upgrade_Step = Step.FU_START;
            upgradeVar.WaitResponse_Cnt = 0;
            upgradeVar.FrameResend_Cnt = 0;
            upgradeVar.is_last_frame = false;
            upgradeVar.is_next_addr = false;
            upgradeVar.need_post_data = true;
            upgradeVar.error_code = 0;
            upgradeVar.is_next_frame = false;
            // Order must match the Step values used as indexes in Upgrade_Process.
            upgradeDelegates[0] = new UpgradeDelegate(Send_flash_start_frame);
            upgradeDelegates[1] = new UpgradeDelegate(send_execute_erase_flash);
            upgradeDelegates[2] = new UpgradeDelegate(program_flash_image);
            upgradeDelegates[3] = new UpgradeDelegate(send_complete_and_verify_image);
            upgradeDelegates[4] = new UpgradeDelegate(send_restart_command);

        }
        //send Upgrade start frame
        public Result Send_flash_start_frame()
        {
            // Start frame: class 0x05 with the target's application code as the message id and no
            // payload.
            if (upgradeVar.need_post_data)
            {
                upgradeVar.need_post_data = false;
                Msg_ModBus_Tx(COMMAND_CLASS, File_Process.IAP_Target, 0, 0, null);
                upgradeVar.FrameResend_Cnt++;
                upgradeVar.WaitResponse_Cnt = 0;
                print("Sent start upgrade frame ");
            }
            else
            {
                if (is_recv_data)
                {
                    is_recv_data = false;
                    // Received_MsgID_Mismatch is accepted whatever class byte the reply carries;
                    // other replies must carry ARM_FU_APPLICATION at [4].
                    if (((msg_rx[4] == ARM_FU_APPLICATION) && (msg_rx[5] == WaitForARMResponse)) || (msg_rx[5] == Received_MsgID_Mismatch))
                    {
                        Clear_Msg();
                        upgradeVar.Upgrade_Step = Step.FU_ERASE;
                        upgradeVar.FrameResend_Cnt = 0;
                        upgradeVar.need_post_data = true;
                    }
                    else if (msg_rx[4] == ARM_FU_APPLICATION)
                    {
                        upgradeVar.error_code = msg_rx[5];
                        return Result.ERROR_CODE;
                    }
                }
                else
                {
                    upgradeVar.WaitResponse_Cnt++;
                    // Interval is a double, so the limit is 252.0 ticks with the 1 ms interval set
                    // in Start_Upgrade.
                    if (upgradeVar.WaitResponse_Cnt > (TIME_OUT * 2 / FlashUpdateTimer.Interval))
                    {
                        // The counter is not reset here; it is reset only when the next frame is
                        // actually sent.
                        if (upgradeVar.FrameResend_Cnt < upgradeVar.Get_ResendNum())
                        {
                            upgradeVar.need_post_data = true;
                        }
                        else
                        {
                            return Result.UPGRADE_SEND_TIME_OUT;
                        }
                    }
                }
            }
            return Result.NO_ERROR;
        }
        //send execute erase command
        public Result send_execute_erase_flash()
        {
            // Same send/poll pattern as the start stage, including the doubled 252-tick wait
            // before resending.
            if (upgradeVar.need_post_data)
            {
                upgradeVar.need_post_data = false;
                // The target code goes in the address field of the erase frame, not the message
                // id.
                Msg_ModBus_Tx(ARM_FU_APPLICATION, SendFlashUpdateCommand, 0, File_Process.IAP_Target, null);
                upgradeVar.FrameResend_Cnt++;
                upgradeVar.WaitResponse_Cnt = 0;
                print("Send erase command frame...");
            }
            else
            {
                if (is_recv_data)
                {
                    is_recv_data = false;
                    if ((msg_rx[4] == ARM_FU_APPLICATION) && (msg_rx[5] == ReceivedARM_FU_CommandEraseAll_OK))
                    {
                        Clear_Msg();
                        upgradeVar.Upgrade_Step = Step.FU_PROGRAM;
                        upgradeVar.need_post_data = true;
                        upgradeVar.FrameResend_Cnt = 0;
                        print("Send file data...");
                    }
                    else if (msg_rx[4] == ARM_FU_APPLICATION)
                    {
                        upgradeVar.error_code = msg_rx[5];
                        return Result.ERROR_CODE;
                    }
                }
                else
                {
                    upgradeVar.WaitResponse_Cnt++;
                    if (upgradeVar.WaitResponse_Cnt > (TIME_OUT * 2 / FlashUpdateTimer.Interval))
                    {
                        if (upgradeVar.FrameResend_Cnt < upgradeVar.Get_ResendNum())
                        {
                            upgradeVar.need_post_data = true;
                        }
                        else
                        {
                            return Result.UPGRADE_SEND_TIME_OUT;
                        }

                    }
                }
            }
            return Result.NO_ERROR;
        }
        //send file data
        public Result program_flash_image()
        {
            // Advancing happens here, at the start of the next tick after an acknowledgement, not
            // when the reply is handled.
            if (upgradeVar.is_next_addr)
            {
                upgradeVar.is_next_addr = false;
                // Offset always moves by 48, and only after a non-last frame; the last frame ends
                // the stage without advancing.
                upgradeVar.file_data_offset += upgradeVar.Get_FrameLen();
                //如果是dsp系统，32位地址，软件以字为一个操作单元
                if (File_Process.IAP_Target == DSP_APP)
                {
                    // For the DSP target, addresses count 16-bit words, so 48 bytes advance the
                    // address by 24: 0x1000 becomes 0x1018, versus 0x1030 for the other targets.
                    upgradeVar.flash_program_addr += (uint)(upgradeVar.Get_FrameLen() / 2);
                }
                else
                {
                    upgradeVar.flash_program_addr += upgradeVar.Get_FrameLen();
                }
            }
            // Uses unsigned arithmetic: it runs after the offset advances above, so it tests the
            // frame about to be sent, and it relies on the offset never passing file_data_len,
            // otherwise the difference would wrap to a huge value.
            if ((upgradeVar.file_data_len - upgradeVar.file_data_offset) <= upgradeVar.Get_FrameLen())
            {
                upgradeVar.is_last_frame = true;
            }
            // is_last_frame is recomputed before each send, so a resend of the last frame keeps
            // its shorter length.
            if (upgradeVar.need_post_data)
            {
                upgradeVar.need_post_data = false;
                upgradeVar.FrameResend_Cnt++;
                upgradeVar.WaitResponse_Cnt = 0;
                // Example for a 100-byte image: frames at offsets 0 and 48 send 48 bytes each; at
                // offset 96 the remaining 4 bytes are sent as the last frame.
                if (upgradeVar.is_last_frame)
                {
                    // Only file_data_len - file_data_offset bytes are copied; the rest of the
                    // staging buffer still holds the previous frame but lies beyond the sent
                    // length.
                    Array.Copy(upgradeVar.file_data_buffer, upgradeVar.file_data_offset, 
                        file_data_temp_buffer, 0, 
                        upgradeVar.file_data_len - upgradeVar.file_data_offset);
                    Msg_ModBus_Tx(ARM_FU_APPLICATION, SendFlashUpdateData, 
                        (ushort)(upgradeVar.file_data_len - upgradeVar.file_data_offset), 
                        upgradeVar.flash_program_addr, file_data_temp_buffer);
                }
                else
                {
                    Array.Copy(upgradeVar.file_data_buffer, upgradeVar.file_data_offset, 
                        file_data_temp_buffer, 0, 
                        upgradeVar.Get_FrameLen());
                    Msg_ModBus_Tx(ARM_FU_APPLICATION, SendFlashUpdateData, upgradeVar.Get_FrameLen(), upgradeVar.flash_program_addr, file_data_temp_buffer);
                }
            }
            else
            {
                if (is_recv_data)
                {
                    is_recv_data = false;
                    // Ack for a data frame; on the last frame it moves to verify, otherwise it
                    // flags an advance for the next tick.
                    if ((msg_rx[4] == ARM_FU_APPLICATION) && (msg_rx[5] == ReceivedARM_DataWriteComplete))
                    {
                        Clear_Msg();
                        // is_next_frame is cleared so the verify stage begins with the completion
                        // command.
                        if (upgradeVar.is_last_frame)
                        {
                            upgradeVar.Upgrade_Step = Step.FU_VERIFY;
                            upgradeVar.is_next_frame = false;
                        }
                        else
                        {
                            upgradeVar.is_next_addr = true;
                        }
                        upgradeVar.need_post_data = true;
                        upgradeVar.FrameResend_Cnt = 0u;
                    }
                    else if (msg_rx[4] == ARM_FU_APPLICATION)
                    {
                        upgradeVar.error_code = msg_rx[5];
                        return Result.ERROR_CODE;
                    }
                }
                else
                {
                    upgradeVar.WaitResponse_Cnt++;
                    // The data and later stages wait up to 126 ticks before resending, half the
                    // start and erase limit.
                    if (upgradeVar.WaitResponse_Cnt > (TIME_OUT / FlashUpdateTimer.Interval))
                    {
                        if ((upgradeVar.FrameResend_Cnt) < upgradeVar.Get_ResendNum())
                        {
                            upgradeVar.need_post_data = true;
                            print("Retransmission of data frame.address:0x" + upgradeVar.flash_program_addr.ToString("X4"));
                        }
                        else
                        {
                            return Result.UPGRADE_SEND_TIME_OUT;
                        }
                    }
                }
            }
            return Result.NO_ERROR;
        }
        //send complete and verify image
        public Result send_complete_and_verify_image()
        {
            if (upgradeVar.need_post_data)
            {
                // This stage sends two commands in turn, tracked by is_next_frame: completion
                // first, then verify after the completion reply.
                upgradeVar.need_post_data = false;
                //SendUpgradeComplete
                if (upgradeVar.is_next_frame)
                {
                    //SendFlashImageVerify
                    Msg_ModBus_Tx(ARM_FU_APPLICATION, SendFlashImageVerify, 0, 0, null);
                    print("Start check");
                }
                else
                {
                    Msg_ModBus_Tx(ARM_FU_APPLICATION, SendFlashUpdateComplete, 0, 0, null);
                    print("File data transfer is complete");
                }
                upgradeVar.FrameResend_Cnt += 1;
                upgradeVar.WaitResponse_Cnt = 0;
            }
            else
            {
                if (is_recv_data)
                {
                    is_recv_data = false;
                    // The completion reply switches to the verify command and queues it for the
                    // next tick with a fresh resend count.
                    if ((msg_rx[4] == ARM_FU_APPLICATION) && (msg_rx[5] == ReceivedFlashupdateCompleteState))
                    {
                        Clear_Msg();
                        upgradeVar.is_next_frame = true;
                        upgradeVar.FrameResend_Cnt = 0u;
                        upgradeVar.need_post_data = true;

                    }
                    else if ((msg_rx[4] == ARM_FU_APPLICATION) && (msg_rx[5] == ReceivedFlashImageVerifyNoProblem))//验证没有问题
                    {
                        // Only the verify reply leads to the restart stage.
                        Clear_Msg();
                        upgradeVar.Upgrade_Step = Step.FU_RESTART_END;
                        upgradeVar.FrameResend_Cnt = 0u;
                        upgradeVar.need_post_data = true;
                    }
                    else if (msg_rx[4] == ARM_FU_APPLICATION)
                    {
                        upgradeVar.error_code = msg_rx[5];
                        return Result.ERROR_CODE;
                    }
                }
                else
                {
                    upgradeVar.WaitResponse_Cnt++;
                    if (upgradeVar.WaitResponse_Cnt > (TIME_OUT / FlashUpdateTimer.Interval))
                    {
                        if ((upgradeVar.FrameResend_Cnt) < upgradeVar.Get_ResendNum())
                        {
                            upgradeVar.need_post_data = true;
                        }
                        else
                        {
                            return Result.UPGRADE_SEND_TIME_OUT;
                        }
                    }
                }
            }
            return Result.NO_ERROR;
        }
        /// <summary>
        /// Last stage: it ends the run itself through Stop_Upgrade when the restart is confirmed.
        /// </summary>
        public Result send_restart_command()
        {
            if (upgradeVar.need_post_data)
            {
                upgradeVar.need_post_data = false;
                //SendRestartCommand
                Msg_ModBus_Tx(ARM_FU_APPLICATION, SendRestartCommand, 0, 0, null);
                upgradeVar.FrameResend_Cnt++;
                upgradeVar.WaitResponse_Cnt = 0;
                print("Start restarting");
            }
            else
            {
                if (is_recv_data)
                {
                    is_recv_data = false;
                    if ((msg_rx[4] == ARM_FU_APPLICATION) && (msg_rx[5] == ReceivedRestartNOW))
                    {
                        Clear_Msg();
                        print("Restart complete");
                        // Makes the progress bar show 100% in the update that Upgrade_Process runs
                        // after this returns.
                        upgradeVar.file_data_offset = upgradeVar.file_data_len;
                        // Stops the timer and closes the port from inside the timer callback;
                        // NO_ERROR keeps Upgrade_Process from stopping a second time.
                        Stop_Upgrade();
                        return Result.NO_ERROR;
                    }
                    else if (msg_rx[4] == ARM_FU_APPLICATION)
                    {
                        upgradeVar.error_code = msg_rx[5];
                        return Result.ERROR_CODE;
                    }
                }
                else
                {
                    upgradeVar.WaitResponse_Cnt++;
                    if (upgradeVar.WaitResponse_Cnt > (TIME_OUT / FlashUpdateTimer.Interval))
                    {
                        if ((upgradeVar.FrameResend_Cnt) < upgradeVar.Get_ResendNum())
                        {
                            upgradeVar.need_post_data = true;
                        }
                        else
                        {
                            return Result.UPGRADE_SEND_TIME_OUT;
                        }
                    }
                }
            }
            return Result.NO_ERROR;
        }
        /// <summary>
        /// Runs the checks, parsing, port opening and state setup in that order, then starts the
        /// timer last so the first tick finds everything ready.
        /// </summary>
        public void Start_Upgrade(string current_com, string flash_upgrade_type)
        {
            if (File_Process == null)
            {
                throw new Exception("Please select target file!");
            }
            print("Start file parsing...");
            // Only the path text is checked for ".bin"; the file contents are checked by
            // Bin_file_parse.
            if (!File_Process.ElfFilePath.Contains(".bin"))
            {
                throw new Exception("485 upgrade currently only supports .bin files!");
            }
            // Its exceptions propagate to the caller before the port is opened.
            File_Process.Bin_file_parse(flash_upgrade_type);
            print("Document compliance");

            //open serial port
            Open_Serial_Port(current_com);
            print("Serial port opened");

            //Upgrade parameter init 
            UpgradeInit(flash_upgrade_type);
            // A timer from an earlier run is released so its ticks do not drive the new run too.
            if (FlashUpdateTimer != null) FlashUpdateTimer.Dispose();
            FlashUpdateTimer = new System.Timers.Timer();
            FlashUpdateTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            // Ticks are requested every 1 ms; all timeout limits are counted in ticks, not in
            // milliseconds.
            FlashUpdateTimer.Interval = 1;
            FlashUpdateTimer.Enabled = true;
        }
        /// <summary>
        /// Common end of a run, whether it succeeds or fails: timer off, port closed, buttons
        /// enabled again.
        /// </summary>
        private void Stop_Upgrade()
        {
            // The timer is disabled first so no new tick starts another stage while the port is
            // closing.
            Stop_Timer();
            String str = "Upgrade stopped !      " + DateTime.Now.ToString();
            print(str);
            port_485.Close();
            // Called from the timer thread, so the button update must go through the Dispatcher.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(Make_Button_valid));

        }
        /// <summary>
        /// Also closes the port if it is open, so Stop_Upgrade's Close that follows finds it
        /// already closed.
        /// </summary>
        private void Stop_Timer()
        {
            FlashUpdateTimer.Enabled = false;
            if (port_485.IsOpen)
                port_485.Close();
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread; the lock stops a slow pass from overlapping the
        /// next tick.
        /// </summary>
        private void OnTimedEvent(object sender, EventArgs e)
        {
            // TryEnter does not wait: a tick that finds the lock taken is dropped, not queued.
            if (!System.Threading.Monitor.TryEnter(timer_lock)) return;
            try { Upgrade_Process(); }
            finally { System.Threading.Monitor.Exit(timer_lock); }
        }
        //clear msg 
        private void Clear_Msg()
        {
            // Only the class and code bytes at [4] and [5], and the header before them, are
            // cleared, so a handled reply cannot be matched again.
            for (uint n = 0; n < 6; n++)
            {
                msg_rx[n] = 0;
            }
        }
        //msg pack
        private void Msg_ModBus_Tx(byte msg_class, byte msg_id, ushort length, uint address, byte[] data_buffer)
        {
            // Computed before the range check; for the DSP target the header carries the payload
            // length in 16-bit words, e.g. 48 bytes → 24.
            ushort dsp_length = (ushort)(length / 2);
            // 52 is the largest payload that fits between header byte 15 and the CRC at byte 67.
            if (length > 52) throw new Exception("Serial port sending buffer overflow");
            // Zeroing first makes unused payload bytes 0, which matters because the CRC always
            // covers all 67 bytes.
            Array.Clear(msg_tx, 0, msg_tx.Length);
            msg_tx[0] = 0x01;
            msg_tx[1] = 0x10;
            msg_tx[2] = 0xFE;
            msg_tx[3] = 0xDC;
            msg_tx[4] = 0X00;             //Src ,0x00
            msg_tx[5] = 30;
            msg_tx[6] = 60;
            msg_tx[7] = msg_class;
            msg_tx[8] = msg_id;
            // The length format is chosen from FlashUpdateType text, while program_flash_image
            // chooses the address step from IAP_Target.
            if (File_Process.FlashUpdateType == DSP_String)
            {
                msg_tx[9] = (byte)(dsp_length >> 8);
                msg_tx[10] = (byte)(dsp_length & 0xFF);
            }
            else
            {
                msg_tx[9] = (byte)(length >> 8);
                msg_tx[10] = (byte)(length & 0xFF);
            }
            // The address is written big-endian in bytes 11 to 14, e.g. 0x08004000 → 08 00 40 00.
            msg_tx[11] = (byte)(address >> 24);
            msg_tx[12] = (byte)((address >> 16) & 0xFF);
            msg_tx[13] = (byte)((address >> 8) & 0xFF);
            msg_tx[14] = (byte)((address) & 0xFF);
            // Frames without data (start, erase, complete, verify, restart) send an all-zero
            // payload area.
            if (data_buffer != null)
            {
                Array.Copy(data_buffer, 0, msg_tx, 15, length);
            }
            // Every upgrade frame is 69 bytes: 67 bytes covered by the CRC, then CRC low byte,
            // then high byte.
            ushort msg_crc = CRC16(0xFFFF, msg_tx, 67);
            msg_tx[67] = (byte)(msg_crc & 0xFF);
            msg_tx[68] = (byte)(msg_crc >> 8);
            // A closed port raises an exception instead of silently skipping the frame.
            if (port_485.IsOpen)
            {
                {
                    try
                    {
                        port_485.Write(msg_tx, 0, 69);
                    }
                    catch (Exception e1)
                    {
                        if (port_485 != null && port_485.IsOpen)
                            port_485.Close();
                        throw new Exception(e1.Message);  //串口意外关闭
                    }
                }
            }
            else
            {
                throw new Exception("The serial port is closed unexpectedly");  //串口意外关闭
            }
        }
        /// <summary>
        /// Uses integer division: offset 48 of a 100-byte image gives 48%; runs on the UI thread
        /// through the Dispatcher.
        /// </summary>
        private void Upgrade_Progress_Bar()
        {
            // Relies on file_data_len being non-zero.
            process_value = (upgradeVar.file_data_offset * 100) / upgradeVar.file_data_len;
            UART_UpgradeWindow.progress_bar_tab2.Value = process_value;
            UART_UpgradeWindow.progress_Value_tab2.Content = process_value.ToString() + "%";
        }
        /// <summary>
        /// One pass per timer tick: run the current stage once, stop on any failure, then refresh
        /// progress.
        /// </summary>
        private void Upgrade_Process()
        {
            Result temp_result;
            // The stage handler may change Upgrade_Step, so the next tick automatically runs the
            // next stage.
            temp_result = upgradeDelegates[(byte)upgradeVar.Upgrade_Step]();       //Upgrade_Step
            // NO_ERROR also covers "still waiting", so the run continues until a stage returns a
            // failure or stops itself.
            if (temp_result != Result.NO_ERROR)
            {
                switch (temp_result)
                {
                    case Result.UPGRADE_SEND_TIME_OUT: print("No response received for the transmitted data."); break;
                    case Result.ERROR_CODE: print("Received error code:" + upgradeVar.error_code.ToString("X2") + ":" + FailedCase_parse(upgradeVar.error_code)); break;
                    default: break;
                }
                Stop_Upgrade();
            }
            // Progress is refreshed even after a stop, so the bar shows where a failed run ended.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(Upgrade_Progress_Bar));
        }
        //Upgrade fail parse
        private string FailedCase_parse(byte id)
        {
            // Returns null for codes not listed; the caller's string concatenation then adds
            // nothing after the colon.
            string str = null;
            switch (id)
            {
                case Received_MsgID_Mismatch: str = "The inverter received the next frame that was not expected"; break;
                case FlashVerifyError: str = "An inverter verification error occurred. Procedure"; break;
                case FlashUnlockError: str = "The flash unlock of the inverter is incorrect. Procedure"; break;
                case CRC_Error: str = "The inverter received a frame with a wrong CRC"; break;
                case FatalErrorResendImage: str = "The inverter reported a fatal error, resend the image"; break;
                case FlashEraseError: str = "The flash erase error of the inverter. Procedure"; break;
                case FLashProgramError: str = "The flash programming of the inverter is incorrect. Procedure"; break;
                default: break;
            }
            return str;
        }



        /// <summary>
        /// Sends a standard 8-byte read-holding-registers request to device address 1: register and
        /// count big-endian, CRC low byte first.
        /// </summary>
        public void Modbus_Setting_read(ushort registAddr, ushort len)
        {
            // Overwrites the start of the shared msg_tx buffer, so it must not run while an
            // upgrade frame is being built.
            msg_tx[0] = 0x01;
            msg_tx[1] = 0x03;
            msg_tx[2] = (byte)(registAddr >> 8);
            msg_tx[3] = (byte)(registAddr & 0xff);
            msg_tx[4] = (byte)(len >> 8);
            msg_tx[5] = (byte)(len & 0xff);
            //计算校验码
            ushort msg_crc = CRC16(0xFFFF, msg_tx, 6);
            // Unlike the upgrade frames, the CRC covers only the 6 request bytes here.
            msg_tx[6] = (byte)(msg_crc & 0xFF);
            msg_tx[7] = (byte)(msg_crc >> 8);

            // If the port is closed nothing is sent, no error is raised, and nothing is printed.
            if (port_485.IsOpen)
            {
                port_485.Write(msg_tx, 0, 8);
                print(BitConverter.ToString(msg_tx, 0, 8));
            }
        }
        /// <summary>
        /// Builds a write-multiple-registers request; len is a byte count and is expected to be
        /// even, since the register count is len / 2.
        /// </summary>
        public void Modbus_Setting_write(ushort registAddr, byte[] bytes, ushort len)
        {
            msg_tx[0] = 0x01;
            msg_tx[1] = 0x10; //协议功能码
            msg_tx[2] = (byte)(registAddr >> 8);      //起始地址高位
            msg_tx[3] = (byte)(registAddr & 0xff);  //起始地址低位
            // Register count big-endian: len 4 gives 00 02.
            msg_tx[4] = (byte)(len / 2 >> 8);
            msg_tx[5] = (byte)(len / 2 & 0xff);
            // The byte count field holds only the low 8 bits of len.
            msg_tx[6] = (byte)(len & 0xff);
            // msg_tx has 70 bytes, so len can be at most 61 for the data and the 2 CRC bytes to
            // fit.
            Array.Copy(bytes, 0, msg_tx, 7, len);
            // CRC over the 7 header bytes plus the data; with len 4 that is 11 bytes, and the
            // request is 13 bytes long.
            ushort msg_crc = CRC16(0xFFFF, msg_tx, 7u + len);
            msg_tx[7 + len] = (byte)(msg_crc & 0xFF);
            msg_tx[8 + len] = (byte)(msg_crc >> 8);
            if (port_485.IsOpen)
            {
                // Total length is 7 header bytes + len data bytes + 2 CRC bytes; nothing is sent
                // if the port is closed.
                port_485.Write(msg_tx, 0, 9 + len);
            }
        }
    }
}
