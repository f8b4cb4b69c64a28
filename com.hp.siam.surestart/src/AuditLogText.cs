/*
 * Turns a Sure Start audit log entry's source ID and event ID into a readable message. A static
 * dictionary keyed by the byte pair holds the messages, and GetText looks a pair up. GetAuditLogs
 * in HP_SureStartAuditLogEntry calls GetText once per entry, with the SourceId and EventId read
 * from bytes 8 and 9 of each BIOS log record, and stores the result in the entry's Text. A pair
 * with no entry comes back as an empty string, not null, so callers can use the text without a
 * null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.hp.siam.surestart
{
    /// <summary>
    /// Static and stateless apart from the lookup table, so it needs no instance and no setup call.
    /// The table is built by the type initializer before the first GetText call runs, so every call
    /// sees the full table. Nothing here writes to the table after that.
    /// </summary>
    public static class AuditLogText
    {
        /// <summary>
        /// Keys are (source ID, event ID) pairs, and the message depends on both bytes. For
        /// example, (0x03, 0x1E) and (0x80, 0x1E) give different texts, and (0x03, 0x29) and (0x80,
        /// 0x29) differ only in capitalisation. The shown keys use first bytes 0x00, 0x03, 0x80,
        /// 0x82 and 0x83, and in each source group the event IDs start at 0x1E. A source byte
        /// outside that set, such as 0x01, has no text at all. Adding a key that is already present
        /// would make the collection initializer throw while the type initializes, so every later
        /// use of the class would fail.
        /// </summary>
        private static Dictionary<Tuple<byte, byte>, string> SourceEventToTextMap = new Dictionary<Tuple<byte, byte>, string>
        {
            { Tuple.Create((byte)0x00, (byte)0x1E), "Failure to load from EC runtime code from private flash" },
            { Tuple.Create((byte)0x03, (byte)0x1E), "Sure Start found the primary BIOS in shared flash memory is either corrupted or missing. Possible causes include but not limited to interrupted BIOS update or recent BIOS attack." },
            { Tuple.Create((byte)0x03, (byte)0x1F), "Sure Start found the backup BIOS is either corrupted or missing. Possible causes include but not limited to interrupted BIOS update." },
            { Tuple.Create((byte)0x03, (byte)0x20), "Sure Start found shared flash memory layout is different from original factory settings." },
            { Tuple.Create((byte)0x03, (byte)0x21), "GbE region different than EC backup detected" },
            { Tuple.Create((byte)0x03, (byte)0x22), "Sure Start has recovered the primary BIOS in shared flash memory." },
            { Tuple.Create((byte)0x03, (byte)0x23), "Sure Start has updated the backup copy of BIOS." },
            { Tuple.Create((byte)0x03, (byte)0x24), "Sure Start found shared flash memory layout is different from original factory settings and has repaired the shared flash layout." },
            { Tuple.Create((byte)0x03, (byte)0x25), "MAC address different than backup in EC Flash" },
            { Tuple.Create((byte)0x03, (byte)0x26), "Sure Start found that the primary BIOS in shared flash memory on resume from Sleep is different than what system originally booted with." },
            { Tuple.Create((byte)0x03, (byte)0x27), "SYS_BB is not the correct version per the 'BIOS Update Policy=Locked' setting" },
            { Tuple.Create((byte)0x03, (byte)0x28), "Sure Start found that the 'BIOS Update Policy' setting was set to Locked but was unable to honor policy as backup copy of BIOS may be corrupted or missing." },
            { Tuple.Create((byte)0x03, (byte)0x29), "Recovery on Hold - pending receipt of manual recovery command" },
            { Tuple.Create((byte)0x03, (byte)0x2A), "Sure Start received a command to perform a manual recovery." },
            { Tuple.Create((byte)0x03, (byte)0x2B), "Sure Start integrity checking on backup copy of critical factory configured parameters failed and is no longer being used." },
            { Tuple.Create((byte)0x03, (byte)0x2C), "Sure Start integrity checking on backup copy of critical network parameters data failed and is no longer being used." },
            { Tuple.Create((byte)0x03, (byte)0x2D), "Sure Start integrity checking on backup copy of shared flash memory layout description failed and is no longer being used." },
            { Tuple.Create((byte)0x03, (byte)0x2E), "Sure Start has found and repaired an integrity issue with saved audit logs; some logging data may have been lost." },
            { Tuple.Create((byte)0x03, (byte)0x2F), "Sure Start policy settings have been corrupted and reverted to factory defaults." },
            { Tuple.Create((byte)0x03, (byte)0x30), "System was placed in manufacturing programming mode." },
            { Tuple.Create((byte)0x03, (byte)0x31), "System was taken out of manufacturing programming mode." },
            { Tuple.Create((byte)0x03, (byte)0x32), "Sure Start found that backup and primary copy of BIOS do not match." },
            { Tuple.Create((byte)0x03, (byte)0x33), "Sure Start received a request to perform a self test." },
            { Tuple.Create((byte)0x03, (byte)0x34), "The permanent fuse in the HP Sure Start embedded controller has been modified to block the automated process that typically locks this platform to production firmware only. This should only occur on platforms that are used by HP for development purposes or exception manufacturing processes.  Permanently locking this device to use production firmware only will now require a manual process." },
            { Tuple.Create((byte)0x03, (byte)0x35), "The permanent fuse in the HP Sure Start embedded controller has been modified such that HP Sure Start will only accept HP production firmware." },
            { Tuple.Create((byte)0x80, (byte)0x1E), "MAC Address Repaired" },
            { Tuple.Create((byte)0x80, (byte)0x1F), "Sure Start repaired the onboard ethernet configuration data." },
            { Tuple.Create((byte)0x80, (byte)0x20), "Sure Start has recovered the primary BIOS in shared flash memory from a copy located on flash." },
            { Tuple.Create((byte)0x80, (byte)0x21), "Sure Start has recovered the primary BIOS in shared flash memory from a copy located on the HDD." },
            { Tuple.Create((byte)0x80, (byte)0x22), "Sure Start has recovered the primary BIOS in shared flash memory from a copy located on a USB key." },
            { Tuple.Create((byte)0x80, (byte)0x23), "Found Corrupted DXE in Flash" },
            { Tuple.Create((byte)0x80, (byte)0x24), "Unable to find DXR Recovery Image" },
            { Tuple.Create((byte)0x80, (byte)0x25), "BIOS Identified Corrupted Machine Unique Data(MUD)" },
            { Tuple.Create((byte)0x80, (byte)0x26), "Sure Start has repaired machine-specific data that was corrupted." },
            { Tuple.Create((byte)0x80, (byte)0x27), "BIOS Identified Corrupted or Missing BIOS Variables" },
            { Tuple.Create((byte)0x80, (byte)0x28), "Sure Start has determined that the BIOS settings policy store has been corrupted. Recovery of the BIOS settings policy store resulted in all BIOS settings reverting to factory defaults." },
            { Tuple.Create((byte)0x80, (byte)0x29), "Recovery on Hold - Pending Receipt of Manual Recovery Command" },
            { Tuple.Create((byte)0x80, (byte)0x2A), "The BIOS received a Manual Recovery command." },
            { Tuple.Create((byte)0x80, (byte)0x2B), "Sure Start detected corrupted security critical BIOS policy/data settings and recovered from the backup copy in the Sure Start private flash." },
            { Tuple.Create((byte)0x80, (byte)0x2C), "Sure Start detected a BIOS version rollback event." },
            { Tuple.Create((byte)0x80, (byte)0x2D), "Sure Start detected a problem with and corrected part of the data storage overhead related to BIOS settings. No BIOS settings were changed." },
            { Tuple.Create((byte)0x80, (byte)0x2E), "Sure Start has captured a backup copy of the boot drive partition sector (Master Boot Record or GUID Partition Table)" },
            { Tuple.Create((byte)0x80, (byte)0x2F), "Sure Start has recovered the boot drive partition sector (Master Boot Record or GUID Partition Table) from the Sure Start backup copy." },
            { Tuple.Create((byte)0x82, (byte)0x1E), "Sure Start 'HP Firmware Runtime Intrusion Detection' has detected an unauthorized attempt to modify HP runtime firmware or disable HP runtime firmware protection mechanisms. System may be unstable until restarted." },
            { Tuple.Create((byte)0x82, (byte)0x1F), "Sure Start 'HP Firmware Runtime Intrusion Detection' has detected an unauthorized attempt to modify HP runtime Firmware within main (DRAM) memory. System may be unstable until restarted." },
            { Tuple.Create((byte)0x82, (byte)0x20), "Sure Start 'HP Firmware Runtime Intrusion Detection' has detected an attempt to execute unauthorized code within the HP System Management Mode portion of main (DRAM) memory. System may be unstable until restarted." },
            { Tuple.Create((byte)0x82, (byte)0x21), "Sure Start 'HP Firmware Runtime Intrusion Detection' has detected an attempt to access unauthorized data outside of the HP System Management Mode portion of main (DRAM) memory. System may be unstable until restarted." },
            { Tuple.Create((byte)0x82, (byte)0x22), "Sure Start 'HP Firmware Runtime Intrusion Detection' has detected an attempt to execute unauthorized code outside of the HP System Management Mode portion of main (DRAM) memory. System may be unstable until restarted." },
            { Tuple.Create((byte)0x82, (byte)0x23), "Sure Start 'HP Firmware Runtime Intrusion Detection' test/demo more has been enabled." },
            { Tuple.Create((byte)0x82, (byte)0x24), "Sure Start 'HP Firmware Runtime Intrusion Detection' test/demo more has been disabled." },
            { Tuple.Create((byte)0x83, (byte)0x1E), "Sure Start 'HP Firmware Runtime Intrusion Detection' has detected an unauthorized change to HP runtime Firmware within main (DRAM) memory. System may be unstable until restarted." },
            { Tuple.Create((byte)0x83, (byte)0x1F), "Sure Start 'HP Firmware Runtime Intrusion Detection' has detected an unauthorized change to the System Management Mode Base Address (SMBASE) configuration of the CPU. System may be unstable until restarted." },
            { Tuple.Create((byte)0x83, (byte)0x20), "Sure Start 'HP Firmware Runtime Intrusion Detection' has detected an unauthorized change to critical Peripheral Component Interconnect (PCI) configuration settings within the core logic. System may be unstable until restarted." },
            { Tuple.Create((byte)0x83, (byte)0x21), "Sure Start 'HP Firmware Runtime Intrusion Detection' stopped receiving status messages from the monitoring application. System may be unstable until restarted." },
            { Tuple.Create((byte)0x83, (byte)0x22), "Sure Start 'HP Firmware Runtime Intrusion Detection' received an invalid manifest describing the memory space to be monitored during runtime. Runtime Intrusion Detection is disabled for this boot." },
            { Tuple.Create((byte)0x83, (byte)0x23), "Sure Start 'HP Firmware Runtime Intrusion Detection' has experienced a general failure of the monitoring application. System may be unstable until restarted." },
            { Tuple.Create((byte)0x83, (byte)0x24), "Sure Start 'HP Firmware Runtime Intrusion Detection' has detected an unauthorized change to critical Memory Mapped IO configuration settings within the core logic. System may be unstable until restarted." },
        };

        /// <summary>
        /// Builds a new key from the two bytes and looks it up. This works even though the key is a
        /// different object from the one stored, because Tuple&lt;byte, byte&gt; compares and
        /// hashes by its component values. For example, GetText(0x03, 0x22) finds the message about
        /// recovering the primary BIOS. GetText(0x01, 0x00) finds nothing and returns "".
        /// </summary>
        public static string GetText(byte bySourceID, byte byEventID)
        {
            // The empty-string start value does not survive a miss: TryGetValue always assigns its
            // out parameter, and on a miss it assigns null.
            string text = "";
            // The bool result is ignored on purpose; the code tells a hit from a miss by whether
            // text came back null.
            SourceEventToTextMap.TryGetValue(Tuple.Create(bySourceID, byEventID), out text);
            // Turns the null left by a missed lookup into "", so the WMI Text property is never
            // null.
            return text ?? "";
        }
    }
}
