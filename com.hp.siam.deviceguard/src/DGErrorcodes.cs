/*
 * Defines integer result codes: zero marks success, and each nonzero member names a distinct
 * failure.
 */
namespace com.hp.siam.deviceguard
{
    public enum DGErrorcodes
    {
        /// <summary>
        /// 0
        /// </summary>
        DG_OPERATION_SUCCESS = 0,
        DG_ERROR_FAILED_ITEM_NOT_KNOWN = 1,
        DG_NOT_SUPPORTED_OS = 2,
        DG_ERROR_NOT_SUPPORTED_CPU = 3,
        DG_OUTDATED_GRAPHICS_DRIVER = 4,
        DG_ERROR_BIOS_CPU_VIRTUALISATION = 5,
        DG_ERROR_BIOS_TPM = 6,
        DG_ERROR_BIOS_USB_DEVICE_BOOT = 7,
        DG_ERROR_BIOS_PXE_BOOT = 8,
        DG_ERROR_BIOS_FLOPPY_BOOT = 9,
        DG_ERROR_BIOS_CDROM_BOOT = 10,
        DG_ERROR_BIOS_BOOT_MODE = 11,
        DG_ERROR_BIOS_SECURE_BOOT = 12,
        /// <summary>
        /// Without an initializer this takes 13, one past the prior member, so the following
        /// members run 14 to 17; inserting above shifts them.
        /// </summary>
        DG_ERROR_SETTING_HYPERV,
        DG_ERROR_SETTING_ISOLATED_USER_MODE,
        DG_ERROR_SETTING_REGISTRY,
        DG_ERROR_SETTING_WINDOWS_FEATURES,
        DG_ERROR_EXCEPTION_HANDLED
    }
}
