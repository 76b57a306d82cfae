/*
 * Runs the main window of a firmware upgrade and serial number tool that talks to a device over
 * either a USB CDC serial port or an RS-485 port. Every handler forwards to one of two helper
 * objects built when the grid loads: FlashUpgrade serves the USB tab and UART_Upgrade serves the
 * 485 tab, and each holds its own port and file objects. The SN read and write handlers try the
 * USB port first and fall back to 485 Modbus framing when it is not open. They close the port
 * after each exchange, and a custom send panel writes raw hex frames, with an optional CRC, to the
 * 485 port.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Windows.Interop;
using System.Threading;
using System.Windows.Threading;
using stream.flashupdate;
using Microsoft.Win32;

namespace Hybrid
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        private Timer timer;

        public readonly byte ARM_FU_APPLICATION = 3;
        /// <summary>
        /// Put at byte 0 of both the SN read frame (0xd1) and the SN write frame (0xd2) sent over
        /// the USB port.
        /// </summary>
        public readonly byte COMMAND_CLASS = 5;
        public readonly byte REBOOT_ARM_COMMAND = 90;
        public readonly byte READ_CAP_CMD = 176;
        public readonly byte WRITE_GRID_CAP = 250;
        public readonly byte WRITE_EPS_CAP = 251;

        private FlashUpgrade FlashUpdate = null;
        private UART_Upgrade UARTUpdate = null;



        /// <summary>
        /// If XAML loading throws, the message is shown and the constructor returns normally, so
        /// the window may open with named controls still null and later handlers would fail on
        /// them.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "xaml parse exception! ", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Both helpers get a back-reference to this window. Every handler below dereferences
            // FlashUpdate or UARTUpdate, so they work only after this Loaded event has run.
            FlashUpdate = new FlashUpgrade { FlashUpdateWindow = this };
            UARTUpdate = new UART_Upgrade { UART_UpgradeWindow = this };
        }

        private void ComList_DropDownOpened(object sender, EventArgs e)
        {
            FlashUpdate.DropDownOpened();
        }


        private void openFileBtn_Click(object sender, RoutedEventArgs e)
        {
            // A fresh FileProcess replaces any earlier one on each click. The path box is updated
            // only when Open returns 0; any other result leaves the previous text showing.
            FlashUpdate.ElfFile = new stream.FileProcess();
            try
            {
                int ret = FlashUpdate.ElfFile.Open();
                if (ret == 0)
                {
                    filePath.Text = FlashUpdate.ElfFile.ElfFilePath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "System Message", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void clearBtn_Click(object sender, RoutedEventArgs e)
        {
            FlashUpdate.CLear_StateShow();
        }

        private void rebootBtn_Click(object sender, RoutedEventArgs e)
        {
            rebootBtn.IsEnabled = false;
            // Restart starts a new instance of the process and Shutdown then ends this one, so the
            // button state changes around them only matter if shutdown does not take effect at
            // once.
            System.Windows.Forms.Application.Restart();

            Application.Current.Shutdown();
            rebootBtn.IsEnabled = true;
        }

        private void upgradeBtn_Click(object sender, RoutedEventArgs e)
        {
            string TimeStr = "Start Flash Update Now!    "+ DateTime.Now.ToString();
            showText.Text += TimeStr + "\n";
            try
            {
                // The port and target are read from the combo box text. If either call throws, the
                // catch re-enables the buttons; on success the open and upgrade buttons stay
                // disabled here.
                FlashUpdate.Start_FlashUpdate(portName.Text, upgradeObjTab1.Text);
                FlashUpdate.setLCD_Write_Interval(burnText.Text);
                openFileBtn.IsEnabled = false;
                upgradeBtn.IsEnabled = false;
            }
            catch (Exception ex)
            {
                openFileBtn.IsEnabled = true;
                upgradeBtn.IsEnabled = true;
                rebootBtn.IsEnabled = true;
                MessageBox.Show(ex.Message, "System Message", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void bootFilePathBtn_Click(object sender, RoutedEventArgs e)
        {
            FlashUpdate.Import_BootLoaderPath();
        }

        private void appFileOpenBtn_Click(object sender, RoutedEventArgs e)
        {
            FlashUpdate.Import_Hybrid_App_Path();
        }

        private void catFileBtn_Click(object sender, RoutedEventArgs e)
        {
            FlashUpdate.Start_Cat_File();
        }

        private void Load_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only the 485 port is closed on exit, and only when it exists and is open; the USB
            // port held by FlashUpdate is not touched here.
            if (UARTUpdate.port_485 != null)
            {
                if(UARTUpdate.port_485.IsOpen)
                {
                    UARTUpdate.port_485.Close();
                    UARTUpdate.port_485.Dispose();
                }
            }
            Application.Current.Shutdown();
        }

        private void upgradeObj_DropDownClosed(object sender, EventArgs e)
        {
            string str = upgradeObjTab1.Text;
            // The burn interval box feeds setLCD_Write_Interval in upgradeBtn_Click, so it is
            // shown only for the "Lcd" target. Hidden keeps the controls' layout space, unlike
            // Collapsed.
            if (str == "Lcd")
            {
                burnLabel.Visibility = Visibility.Visible;
                burnText.Visibility = Visibility.Visible;
                LcdHintLabel.Visibility = Visibility.Visible;
            }
            else
            {
                burnText.Visibility = Visibility.Hidden;
                burnLabel.Visibility= Visibility.Hidden;
                LcdHintLabel.Visibility= Visibility.Hidden;
            }

        }
        private void TabCtl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tabs 0 and 1 show the retry hint, tabs 2 to 4 clear the status bar, and any other
            // index leaves it unchanged.
            switch (TabCtl.SelectedIndex)
            {
                case 0:
                    statusBar.Text = "If the upgrade fails, try again or restart the machine";
                    break;
                case 1:
                    statusBar.Text = "If the upgrade fails, try again or restart the machine";
                    break;
                case 2:
                    statusBar.Text = "";
                    break;
                case 3:
                    statusBar.Text = "";
                    break;
                case 4:
                    statusBar.Text = "";
                    break;
                default:
                    break;
            }
        }
        private void open_file_tab2_Click(object sender, RoutedEventArgs e)
        {
            UARTUpdate.File_Process = new stream.FileProcess();
            try
            {
                int ret = UARTUpdate.File_Process.Open();
                if (ret == 0)
                {
                    file_path_tab2.Text = UARTUpdate.File_Process.ElfFilePath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Exception Message", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void upgrade_btn_tab2_Click(object sender, RoutedEventArgs e)
        {
            string TimeStr = "Start flash upgrade !      " + DateTime.Now.ToString();
            upgrade_print_tab2.Text += TimeStr + "\n";
            try
            {
                // The buttons are disabled before Start_Upgrade runs, so a second click cannot
                // start a parallel upgrade. They come back here only when the call throws.
                open_file_tab2.IsEnabled = false;
                upgrade_btn_tab2.IsEnabled = false;
                UARTUpdate.Start_Upgrade(port_Name_tab2.Text, upgradeObjTab2.Text);
            }
            catch (Exception ex)
            {
                open_file_tab2.IsEnabled = true;
                upgrade_btn_tab2.IsEnabled = true;
                MessageBox.Show(ex.Message, "System Message", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }

        private void clear_btn_tab2_Click(object sender, RoutedEventArgs e)
        {
            upgrade_print_tab2.Text = null;

        }


        private void port_Name_tab2_DropDownOpened(object sender, EventArgs e)
        {

            UARTUpdate.DropDownOpened();
        }

        /// <summary>
        /// Copies len bytes starting at offset and decodes them as ASCII; for example buffer[3..14]
        /// gives a 12-character string. Array.Copy throws if offset + len runs past the buffer.
        /// </summary>
        private string BytesToString(byte[] buffer, ushort offset, ushort len)
        {
            byte[] bytes = new byte[len];
            Array.Copy(buffer, offset, bytes, 0, len);
            return Encoding.ASCII.GetString(bytes);
        }

         /// <summary>
         /// Sends one user-typed hex frame on the 485 port. The port is created or opened on
         /// demand, and after the write it is closed and set to null, so every send starts from
         /// Open_Serial_Port again.
         /// </summary>
         private async void custom_send(string hexString)
        {

            try
            {
                // An empty port name only sets a status hint and sends nothing.
                if (port_Name_tab2.Text == "")
                {                  
                    statusBar.Text = "Please select 485 COM port";
                }
                else
                {
                    if (UARTUpdate.port_485== null)
                    { 
                        UARTUpdate.Open_Serial_Port(port_Name_tab2.Text);
                    }
                    if (!UARTUpdate.port_485.IsOpen)
                    {
                        try
                        {
                            UARTUpdate.port_485.Open();
                        }
                        catch
                        {
                            MessageBox.Show("Failed to open the serial port");
                            return;
                        }
                    }
                   
                    // Tokens are split on single spaces and empty ones dropped, so "01  03 00"
                    // gives {0x01,0x03,0x00}. A token that is not valid hex makes Convert.ToByte
                    // throw, and the outer catch shows its message.
                    byte[] hexBytes = hexString.Split(' ').Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToByte(x, 16)).ToArray();

                    if (validaCheckBox.IsChecked==true)
                    {
                        ushort checksum = 0;                   

                        // The CRC is computed over the whole typed frame with start value 0xffff.
                        checksum = UARTUpdate.CRC16(0xffff, hexBytes, (uint)(hexBytes.Length));

                        int size=hexBytes.Length;

                        byte CRC16_LO = (byte)(checksum & 0xff);
                        byte CRC16_HI = (byte)((checksum >> 8) & 0xff);
                        // The frame grows by two bytes and the CRC is appended low byte first. For
                        // a 6-byte frame, bytes 6 and 7 receive the low and high halves.
                        Array.Resize(ref hexBytes, size + 2);
                        hexBytes[size] = CRC16_LO;
                        hexBytes[size + 1] = CRC16_HI;
                    }

                    UARTUpdate.port_485.Write(hexBytes, 0, hexBytes.Length);

                    // The log shows the exact bytes written, including any appended CRC, as
                    // space-separated hex.
                    show_dataTxBlk.AppendText("send: " + BitConverter.ToString(hexBytes).Replace("-", " ")  + "\n");

                    if (UARTUpdate.port_485.IsOpen)
                    {
                        UARTUpdate.port_485.Close();
                        UARTUpdate.port_485 = null;
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void custom_sendBtn1_Click(object sender, RoutedEventArgs e)
        {
            custom_send(custom_Tbx1.Text);
        }

        private void custom_sendBtn2_Click(object sender, RoutedEventArgs e)
        {
            custom_send(custom_Tbx2.Text);
        }

        private void custom_sendBtn3_Click(object sender, RoutedEventArgs e)
        {
            custom_send(custom_Tbx3.Text);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            show_dataTxBlk.Text = "";
        }

        private async void Write_capBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Read_capBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        public static void Swap<T>(ref T x, ref T y)
        {
            T temp = x;
            x = y;
            y = temp;
        }
        /// <summary>
        /// Swaps each adjacent byte pair in the range, stepping by 2. For offset 8 and len 12,
        /// bytes 8↔9, 10↔11 … 18↔19 are exchanged, so "ABCD" becomes "BADC". An odd len makes the
        /// last pair reach one byte past the range.
        /// </summary>
        void SwapBytes(byte[] src, uint offset, uint len)
        { 
            for(uint i=0;i< len;i+=2)
            { 
                Swap(ref src[offset+i], ref src[offset + i+1]);
            } 
        }


        /// <summary>
        /// Reads the serial number and disables the button for the whole exchange. Any exception
        /// from the ports, the decode or the parsing lands in the final catch and the button is
        /// re-enabled after it.
        /// </summary>
        private async void Read_SNBtn_Click(object sender, RoutedEventArgs e)
        {
            Read_SNBtn.IsEnabled = false;

            byte[] msg_tx = new byte[30];

            try
            {
                // At least one of the two port boxes must hold a name. When only the 485 box is
                // set, the USB port stays null and the 485 branch runs below.
                if (portName.Text == ""&& port_Name_tab2.Text=="")
                {
                    MessageBox.Show("Read SN failed!");
                    statusBar.Text = "Please select COM port";
                }
                else
                {
                    // A USB port object that already exists is reopened instead of recreated,
                    // because the branch below only closes it and keeps the reference.
                    if (FlashUpdate.CDC_Port == null)
                    { 
                        if (portName.Text != "")
                        {
                            FlashUpdate.Open_Serial_Port(portName.Text);
                        }
                    }
                    else
                    {
                        if (!FlashUpdate.CDC_Port.IsOpen)
                        {
                            try
                            {
                                FlashUpdate.CDC_Port.Open();
                            }
                            catch
                            {
                                MessageBox.Show("Failed to open the serial port");
                            }
                        }
                    }

                    // The USB path is taken whenever that port ended up open; otherwise the code
                    // falls back to Modbus on the 485 port.
                    if (FlashUpdate.CDC_Port != null && FlashUpdate.CDC_Port.IsOpen)
                    {
                        // Byte 0 holds COMMAND_CLASS, and 0xd1 selects the read (0xd2 selects the
                        // write). Only the first 10 bytes of the buffer are sent.
                        msg_tx[0] = COMMAND_CLASS;
                        msg_tx[1] = 0xd1;
                        FlashUpdate.CDC_Port.Write(msg_tx, 0, 10);
                        FlashUpdate.CDC_Port.ReadTimeout = 1000;
                        // Read waits at most 1000 ms. On timeout it throws TimeoutException, which
                        // the outer catch reports as "Read SN failed!". The reply holds the SN at
                        // bytes 8 to 19, as the write frame does, so reads go on until 20 bytes
                        // are in.
                        int sn_read = 0;
                        while (sn_read < 20) sn_read += FlashUpdate.CDC_Port.Read(msg_tx, sn_read, 20 - sn_read);
                        // The device stores the SN with each byte pair swapped, so the same pair
                        // swap that Write_SNBtn_Click applies is undone here before decoding bytes
                        // 8 to 19.
                        SwapBytes(msg_tx, 8, 12);
                        SN_TextBlock.Text= Encoding.UTF8.GetString(msg_tx, 8, 12);
                        // A zero first byte means the reply carries no SN, so the field is cleared
                        // rather than showing control characters.
                        if (Encoding.ASCII.GetBytes(SN_TextBlock.Text)[0] == 0)
                        {
                            SN_TextBlock.Text = "";
                        }
                        if (FlashUpdate.CDC_Port.IsOpen)
                        {
                            FlashUpdate.CDC_Port.Close();
                        }
                        statusBar.Text = "USB is currently selected. SN cannot be read";
                    }
                    else
                    {
                        if (UARTUpdate.port_485 == null)
                        {
                            UARTUpdate.Open_Serial_Port(port_Name_tab2.Text);
                        }
                        if (!UARTUpdate.port_485.IsOpen)
                        {
                            try
                            {
                                UARTUpdate.port_485.Open();
                            }
                            catch
                            {
                                MessageBox.Show("Failed to open the serial port");
                            }
                        }

                        // Requests 6 registers (12 bytes) starting at register 0x1234 and then
                        // waits asynchronously for a reply or the timeout.
                        UARTUpdate.Modbus_Setting_read(0x1234, 6);
                        bool isDataReceived = await UARTUpdate.WaitForDataWithTimeoutAsync();

                        if (isDataReceived)
                        {
                            // In a Modbus RTU reply, byte 1 is the function code (0x03 for a
                            // register read) and byte 2 the byte count, so the 12 SN bytes start
                            // at index 3.
                            if (UARTUpdate.msg_rx[0x01] == 0x03)
                            {
                                SN_TextBlock.Text = BytesToString(UARTUpdate.msg_rx, 3, 12);
                                MessageBox.Show("Read SN scuessfully");

                            }
                            else
                            {
                                MessageBox.Show("Read response error!");
                            }
                        }
                        else
                        {
                            MessageBox.Show("Read no response");
                        }

                        // The 485 port is closed and dropped here, so the next click creates it
                        // again through Open_Serial_Port.
                        if (UARTUpdate.port_485.IsOpen)
                        {
                            UARTUpdate.port_485.Close();
                            UARTUpdate.port_485 = null;
                        }

                        statusBar.Text = "The serial port 485 is selected. SN read successfully";
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Read SN failed!");
            }
            Read_SNBtn.IsEnabled = true;
        }

        /// <summary>
        /// Writes the text in SN_TextBlock to the device. The port handling mirrors
        /// Read_SNBtn_Click: USB first, 485 Modbus as the fallback, and the button is disabled
        /// until the end.
        /// </summary>
        private async void Write_SNBtn_Click(object sender, RoutedEventArgs e)
        {
            Write_SNBtn.IsEnabled = false;

            byte[] msg_tx = new byte[30];

            try
            {
                if (portName.Text == "" && port_Name_tab2.Text == "")
                {
                    MessageBox.Show("write SN failed!");
                    statusBar.Text = "Please select COM port";
                }
                else
                {
                    if (FlashUpdate.CDC_Port == null)
                    {
                        if (portName.Text != "")
                        {
                            FlashUpdate.Open_Serial_Port(portName.Text);
                        }
                    }
                    else
                    {
                        if (!FlashUpdate.CDC_Port.IsOpen)
                        {
                            try
                            {
                                FlashUpdate.CDC_Port.Open();
                            }
                            catch
                            {
                                MessageBox.Show("Failed to open the serial port");
                            }
                        }
                    }

                    if (FlashUpdate.CDC_Port != null && FlashUpdate.CDC_Port.IsOpen)
                    {
                        msg_tx[0] = COMMAND_CLASS;
                        msg_tx[1] = 0xd2;
                        byte[] ByteArray = Encoding.ASCII.GetBytes(SN_TextBlock.Text);

                        // The USB frame has a fixed 12-byte SN slot, so any other length is
                        // refused. The port is still closed and the status bar shows the length.
                        if (ByteArray.Length!= 12)
                        {
                            MessageBox.Show("SN length:"+ ByteArray.Length+ "error!");
                        }
                        else
                        {
                            // Pairs are swapped before sending, so "ABCDEFGHIJKL" goes out as
                            // "BADCFEHGJILK" in bytes 8 to 19. Bytes 2 to 7 and 20 to 29 of the
                            // 30-byte frame stay zero.
                            SwapBytes(ByteArray, 0, (uint)(ByteArray.Length));
                            Array.Copy(ByteArray, 0, msg_tx, 8, 12);

                            FlashUpdate.CDC_Port.Write(msg_tx, 0, 30);

                            MessageBox.Show("Write SN scuessfully");
                        }

                        if (FlashUpdate.CDC_Port.IsOpen)
                        {
                            FlashUpdate.CDC_Port.Close();
                        }

                        statusBar.Text = "USB is currently selected.SN length:"+ByteArray.Length;
                    }
                    else
                    {
                        if (UARTUpdate.port_485 == null)
                        {
                            UARTUpdate.Open_Serial_Port(port_Name_tab2.Text);
                        }
                        if (!UARTUpdate.port_485.IsOpen)
                        {
                            try
                            {
                                UARTUpdate.port_485.Open();
                            }
                            catch
                            {
                                MessageBox.Show("Failed to open the serial port");
                            }
                        }
                        // This path has no length check. An SN shorter than 12 bytes makes the
                        // BitConverter call below throw, which ends in "Write SN failed!", and the
                        // bytes are sent unswapped.
                        byte[] sn_bytes = Encoding.ASCII.GetBytes(SN_TextBlock.Text);
                        UARTUpdate.Modbus_Setting_write(0x1234, sn_bytes, 12);

                        // The log line spells out a Modbus write-multiple-registers frame: slave
                        // 01, function 0x10, register 0x1234, 6 registers, 0x0C data bytes, then
                        // the SN, with CRC placeholders.
                        show_dataTxBlk.AppendText("SN:  01 10 12 34 00 06 0C "+BitConverter.ToString(sn_bytes, 0, 12).Replace("-", " ")+ " CRC_H CRC_L" + "\n");

                        bool isDataReceived = await UARTUpdate.WaitForDataWithTimeoutAsync();

                        if (isDataReceived)
                        {
                            // A matching Modbus reply echoes function code 0x10 in byte 1; any
                            // other value is reported as an error reply.
                            if (UARTUpdate.msg_rx[0x01] == 0x10)
                            {
                                MessageBox.Show("Write SN scuessfully");

                            }
                            else
                            {
                                MessageBox.Show("Write response error!");
                            }

                        }
                        else
                        {
                            MessageBox.Show("Write no response!");
                        }

                        // As in the read path, the 485 port is closed and set to null so the next
                        // operation opens it afresh.
                        if (UARTUpdate.port_485.IsOpen)
                        {
                            UARTUpdate.port_485.Close();
                            UARTUpdate.port_485 = null;
                        }

                        statusBar.Text = "The serial port 485 is selected.";
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Write SN failed!");
            }
            Write_SNBtn.IsEnabled = true;
        }
    }
}
