/*
 * Declares shared enumerations: BIOS command codes, output data sizes in bytes (for example 0x80
 * is 128), and disk partition table types.
 */
namespace com.hp.siam.surestart
{
    public enum enBIOSCommands
    {
        Read = 0x1,
        Write = 0x2,
        SureStart = 0x20006
    }

    // Size of data 
    public enum enSizeOut : uint
    {
        eSIZE_0 = 0x0,
        eSIZE_4 = 0x4,
        eSIZE_128 = 0x80,
        eSIZE_1024 = 0x400,
        eSIZE_4096 = 0x1000
    }

    public enum PartitionType
    {
        UNKNOWN,
        MBR,
        GPT
    }
}
