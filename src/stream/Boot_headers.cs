using System;

namespace stream
{
    /// <summary>
    /// The 64-byte image trailer: flash start address, image length, marker and word sum.
    /// </summary>
    struct Boot_headers
    {
        public UInt32 image_addr;
        public UInt32 image_len;
        public UInt32 magic_number;
        public UInt32 rsvd1;
        public UInt32[] image_verify;
    }

    class Functions
    {
        /// <summary>
        /// Upgrade target codes sent to the boards, the same values as FlashUpgrade's
        /// STM32F103_* and TMS320F280049_* codes and UART_Upgrade's ARM_APP, DSP_APP and BAT_APP.
        /// </summary>
        public enum IAP_target : byte
        {
            IAP_TARGET_SOURCE_IAP_APP1_ARM = 0x12,
            IAP_TARGET_SOURCE_ARM = 0x13,
            IAP_TARGET_SOURCE_IAP_APP1_SOC = 0x14,
            IAP_TARGET_SOURCE_SOC = 0x15,
            IAP_TARGET_SOURCE_IAP_BATTERY = 0x16
        }
    }
}
